/*
 * Runs the built program through Job with chosen appSettings, then checks its exit code, its
 * output and the CSV files it writes to its export and archive folders. Expected dates are
 * computed from today with Day because the test rows hold dates relative to the run. Rows keeps a
 * file's header line first and sorts the remaining lines ordinally, so the checks do not depend on
 * the order in which the program writes rows.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ExportDoorDash.Tests
{
    /// <summary>
    /// Runs against the SqlServer stand-in with the rows of stubs/SqlServer/databases.sql.
    /// </summary>
    public class ExportTests
    {
        static string Day(int days)
        {
            // Day(-5) gives the date five days before today as yyyy-MM-dd, the form the
            // Sale_start_at and Date columns are compared in.
            return string.Format("{0:yyyy-MM-dd}", DateTime.Today.AddDays(days));
        }

        static string[] Rows(Job job, string file)
        {
            var lines = File.ReadAllLines(Path.Combine(job.Export, file));
            // Take(1) keeps the header in place even when it would sort after the data lines. An
            // empty file gives an empty array.
            return lines.Take(1).Concat(lines.Skip(1).OrderBy(l => l, StringComparer.Ordinal)).ToArray();
        }

        [Fact]
        public void PricingFileOfAStore()
        {
            using (var job = new Job().Set("Stores", "1").Set("ExportSalesFile", "y"))
            {
                Assert.Equal(0, job.Run());
                Assert.Equal(new[]
                {
                    "Store_ID,Store_Name,UPC/PLU/SKU,Item_Name,Department,Sub_Department,Unit_Price,UOM,Price_Quantity,Tax_Rate,Sale_price,Sale_price_quantity,Sale_start_at,Sale_end_at,TPR,TPR_price_quantity,TPR_start_at,TPR_end_at,Bottle_deposit",
                    "1,Main Street,1230000011,\"Acme Cola 2 LTR\",Grocery,Beverages,349,0,1,7.250%,299,1," + Day(-5) + "," + Day(5) + ",,,,,5",
                    "1,Main Street,1230000022,\"Acme Chips 10 OZ\",Grocery,Pantry,500,0,2,,,,,,,,,,",
                    "1,Main Street,1230000033,\"Acme Soup 15 OZ\",Grocery,Pantry,129,0,1,0.500%,,,,,,,,,",
                    "1,Main Street,1230000055,\"Acme Pumpkin Pie 1 EA\",Grocery,Pantry,499,0,1,,,,,,,,,,",
                    "1,Main Street,1230000066,\"Acme Candles 4 CT\",Grocery,Pantry,650,0,1,6.250%,,,,,,,,,",
                    "1,Main Street,20110000000,\"Fresh Farms Bananas 1 LB\",Fresh,Produce,69,1,1,,,,,,,,,,",
                }, Rows(job, "pricing_1_" + Job.Today + ".csv"));
                // only exactly "Y" exports sales
                Assert.False(File.Exists(Path.Combine(job.Export, "sales_1_" + Job.Today + ".csv")));
            }
        }

        [Fact]
        public void SalesFileOfAStore()
        {
            using (var job = new Job().Set("Stores", "1").Set("ExportSalesFile", "Y"))
            {
                Assert.Equal(0, job.Run());
                Assert.Equal(new[]
                {
                    "Store_ID,Store_Name,Date,UPC/PLU/SKU,Item_Name,Quantity_Sold,UOM,Department",
                    "1,Main Street," + Day(-30) + ",1230000066,\"Acme Candles 4 CT\",1.00,0,Grocery",
                    "1,Main Street," + Day(-20) + ",1230000055,\"Acme Pumpkin Pie 1 EA\",2.00,0,Grocery",
                    "1,Main Street," + Day(-10) + ",1230000011,\"Acme Cola 2 LTR\",3.00,0,Grocery",
                }, Rows(job, "sales_1_" + Job.Today + ".csv"));
            }
        }

        [Fact]
        public void WithoutStoresEveryStoreButHqIsExported()
        {
            // Removing Stores entirely makes the program pick its stores itself. DoorDashStoreId-2
            // then makes store 2's file name and Store_ID column carry 2002 instead of 2.
            using (var job = new Job().Set("Stores", null).Set("ExportSalesFile", "N").Set("DoorDashStoreId-2", "2002"))
            {
                Assert.Equal(0, job.Run());
                Assert.Equal(new[] { "pricing_1_" + Job.Today + ".csv", "pricing_2002_" + Job.Today + ".csv" },
                    Job.Files(job.Export));
                Assert.StartsWith("2002,Hill Road,1230000011,", Rows(job, "pricing_2002_" + Job.Today + ".csv")[1]);
            }
        }

        [Fact]
        public void ArchiveKeepsEachRunOfTheDay()
        {
            using (var job = new Job().Set("Stores", "1").Set("ExportSalesFile", "N"))
            {
                // Archive is today's year and month folder under the job's archive directory.
                var archived = Path.Combine(job.Archive, "pricing_1_" + Job.Today + ".csv");

                Assert.Equal(0, job.Run());
                Assert.Equal(File.ReadAllText(Path.Combine(job.Export, "pricing_1_" + Job.Today + ".csv")), File.ReadAllText(archived));

                // Overwriting the archived copy marks it, so the second run's handling of it can
                // be seen. The earlier content is expected under the same name with "^A" appended,
                // and the plain name holds the new export.
                File.WriteAllText(archived, "first run");
                Assert.Equal(0, job.Run());
                Assert.Equal("first run", File.ReadAllText(archived + "^A"));
                Assert.Equal(File.ReadAllText(Path.Combine(job.Export, "pricing_1_" + Job.Today + ".csv")), File.ReadAllText(archived));
            }
        }

        [Fact]
        public void NonNumericStoreEndsTheRun()
        {
            using (var job = new Job().Set("Stores", "1,Main"))
            {
                // Failed is 255, the form -1 takes as a process exit code. FTL is the tag
                // Serilog's console sink prints for a Fatal event. A missing export folder shows
                // the run stopped before writing any file.
                Assert.Equal(Job.Failed, job.Run());
                Assert.Contains("FTL", job.Output);
                Assert.False(Directory.Exists(job.Export));
            }
        }
    }
}
