/*
 * Exports per-store pricing CSV files, and sales CSV files when enabled, from the application
 * database and its data warehouse, archives a copy of each, and uploads them over SFTP. Main
 * checks the install type and settings and fills the two static connection-string builders. DoWork
 * then opens one connection, resolves the store list and hands it to Export. For each store,
 * Export writes the price file and the optional sales file, archives them and uploads them before
 * moving to the next store. Both export methods splice database names from the static builders
 * into their SQL, so Main must set those builders before any export runs.
 */
using CTS;
using CTS.Data;
using Dapper;
using Serilog;
using CydeRex.Biz.Poco;
using CydeRex.Settings;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using WinSCP;

namespace CydeRex
{
    /// <summary>
    /// Keeps all run state in static members; the connection-string builders are assigned once in
    /// Main and read by every export query afterwards.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Application database; its connection string opens the shared connection in DoWork, and
        /// its InitialCatalog replaces {{appdb}} in the export SQL.
        /// </summary>
        static SqlConnectionStringBuilder _appDb = null;
        /// <summary>
        /// Warehouse database; only its InitialCatalog is used, to replace {{dwdb}}, so the
        /// warehouse tables are reached through three-part names on the application connection and
        /// must be on the same SQL Server.
        /// </summary>
        static SqlConnectionStringBuilder _dwDb = null;

        /// <summary>
        /// Raw ExcludeDepartments setting; it stays empty when unset, and both export methods then
        /// add no department filter.
        /// </summary>
        static string _excludeDepartments = "";
        /// <summary>
        /// Returns -1 when the mutex cannot be acquired, when the install is a SuperStoreSlave, or
        /// on any exception; otherwise it returns DoWork's result. Missing upload settings only log
        /// warnings here, because Upload itself skips the transfer when the host or user is blank.
        /// </summary>
        static int Main(string[] args)
        {
            using (var consoleApp = new ConsoleApp(args, false))
            {
                try
				{
                    // A false result ends the run with -1 before any setting is read; the return
                    // sits inside the using block, so the ConsoleApp is still disposed.
                    if (!consoleApp.AcquireMutex())
                        return -1;

                    // Only the SS and HQ install types may export, so a SuperStoreSlave exits
                    // before any work is done.
                    if (Licensing.StoreType == StoreType.SuperStoreSlave)
                    {
                        Log.Warning("ExportDoorDash only works for InstallType 'SS' or 'HQ'");
                        return -1;
                    }

                    // Used only to name the config file in the warnings below.
                    var configPath = consoleApp.Assembly.ManifestModule.Name + ".config";

                    if (string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["FtpHost"]))
                        Log.Warning("'FtpHost' not set in {0}, upload will not work", configPath);

                    if (string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["FtpUser"]))
                        Log.Warning("'FtpUser' not set in {0}, upload will not work", configPath);

                    if (string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["PrivateKeyPath"]))
                        Log.Warning("'PrivateKeyPath' not set in {0}, upload will not work", configPath);

                    // Stored as raw text; GetExcludedDepartments parses it each time an export
                    // query is built.
                    var excludeDepts = ConfigurationManager.AppSettings["ExcludeDepartments"];
                    if (!string.IsNullOrWhiteSpace(excludeDepts))
                    {
                        _excludeDepartments = excludeDepts;
                        Log.Debug("departments excluded: {0}", _excludeDepartments);
                    }
                    else
                        Log.Debug("'ExcludeDepartments' not set in " + configPath);

                    // Both builders are filled before DoWork because every export query reads
                    // their InitialCatalog values.
                    _appDb = new SqlConnectionStringBuilder
                    {
                        PersistSecurityInfo = true,
                        ConnectionString = DataController.ConnectionProfile.Connections[DataController.DefaultConnection.Name].ConnectString
                    };

                    _dwDb = new SqlConnectionStringBuilder
                    {
                        PersistSecurityInfo = true,
                        ConnectionString = DataController.ConnectionProfile.Connections["Dw"].ConnectString
                    };

                    return DoWork();
                }
                catch (Exception ex)
                {
                    // Exceptions from setup and from the whole export loop both land here, so a
                    // failure in one store also stops every store after it.
                    consoleApp.ExitFatal(ex);
                    return -1;
                }
            }
        }

        /// <summary>
        /// Copies an exported file into ArchiveDir, under a four-digit year folder and a month
        /// folder, and creates each folder level as needed. If a file of the same name is already
        /// archived, that older copy is renamed first, so repeated runs on the same day keep every
        /// version.
        /// </summary>
        static void CopyToArchive(string file)
        {
            var archiveDir = ConfigurationManager.AppSettings["ArchiveDir"];
            if (!Directory.Exists(archiveDir))
            {
                Directory.CreateDirectory(archiveDir);
                Log.Debug("  created {0}", archiveDir);
            }

            // create a timestamped subfolder
            var dt = DateTime.Today;
            // The {0:0000} format pads the year to four digits.
            var year = string.Format("{0:0000}", dt.Year);
            archiveDir = Path.Combine(archiveDir, year);
            if (!Directory.Exists(archiveDir))
            {
                Directory.CreateDirectory(archiveDir);
                Log.Debug("  created {0}", archiveDir);
            }

            // The month folder joins the two-digit month number and the abbreviated month name, so
            // folders sort in calendar order; the name part follows the current culture.
            var month = string.Format("{0:MM}-{0:MMM}", dt);
            archiveDir = Path.Combine(archiveDir, month);
            if (!Directory.Exists(archiveDir))
            {
                Directory.CreateDirectory(archiveDir);
                Log.Debug("  created {0}", archiveDir);
            }

            FileInfo fi = new FileInfo(file);
            var destFile = Path.Combine(archiveDir, fi.Name);

            // The earlier archive is moved aside to name^A, or ^B and onward, using the first
            // suffix not yet taken, so the new copy can take the plain name.
            if (File.Exists(destFile))
            {
                var newPath = "";
                var suffix = 65; // ASCII Decimal for 'A'
                do
                {
                    newPath = destFile + "^" + (char)suffix;

                    suffix++;
                } while (File.Exists(newPath));

                File.Move(destFile, newPath);
            }

            // This copies rather than moves, because the export file must stay in ExportDir for
            // Upload to send it afterwards.
            File.Copy(fi.FullName, destFile);
            Log.Debug("  copied {0} -> {1}", fi.FullName, destFile);
        }

        /// <summary>
        /// One connection serves the store lookup and every query for every store; the using block
        /// closes it even when an export throws. Returns 0 only after all stores have finished.
        /// </summary>
        static int DoWork()
        {
            using (SqlConnection cn = new SqlConnection(_appDb.ConnectionString))
            {
                cn.Open();

                List<int> storeIds = GetStoreIds(cn);

                Export(storeIds, cn);
            }

            return 0;
        }

        /// <summary>
        /// Files are named pricing_ or sales_ plus the DoorDash id and a yyyyMMdd stamp, so a
        /// second run on the same day targets the same names. Each store's files are uploaded
        /// before the next store is exported.
        /// </summary>
        static void Export(List<int> storeIds, SqlConnection cn)
        {
            var exportPath = ConfigurationManager.AppSettings["ExportDir"];
            if (!Directory.Exists(exportPath))
            {
                Directory.CreateDirectory(exportPath);
                Log.Debug("created {0}", exportPath);
            }

            int i = 0;
            // Taken once, so every store in one run shares the same date stamp even if the run
            // passes midnight.
            string timestamp = string.Format("{0:yyyyMMdd}", DateTime.Now);

            foreach (int storeId in storeIds)
            {
                i++;

                // see if there's a rename for this store
                var key = string.Format("DoorDashStoreId-{0}", storeId);
                // A DoorDashStoreId-<id> setting replaces the internal id in the file names and in
                // the Store_ID column; e.g. store 12 with DoorDashStoreId-12 set to ABC writes
                // pricing_ABC_<stamp>.csv.
                var doorDashStoreId = ConfigurationManager.AppSettings[key];
                if (string.IsNullOrWhiteSpace(doorDashStoreId))
                    doorDashStoreId = string.Format("{0:g0}", storeId);

                // price file
                var priceFile = GetOutputFilePath(exportPath, "pricing_" + doorDashStoreId, timestamp);
                // Both export methods open their StreamWriter in append mode, so an earlier file
                // from the same day must be deleted, or the new rows would follow the old ones.
                if (File.Exists(priceFile))
                {
                    Log.Warning("delete existing {0}", priceFile);
                    File.Delete(priceFile);
                }
                Log.Debug("  exporting pricing for store {0} ({1}/{2}), to {3}", storeId, i, storeIds.Count, priceFile);
                ExportPriceFile(storeId, doorDashStoreId, priceFile, cn);
                // Archived before upload because Upload removes the local file once it has been
                // sent.
                CopyToArchive(priceFile);

                // sales file
                var salesFile = GetOutputFilePath(exportPath, "sales_" + doorDashStoreId, timestamp);
                // This is an exact, case-sensitive match on 'Y'; any other value, including 'y' or
                // blank, skips the sales file.
                if (ConfigurationManager.AppSettings["ExportSalesFile"] == "Y")
                {
                    if (File.Exists(salesFile))
                    {
                        Log.Warning("delete existing {0}", salesFile);
                        File.Delete(salesFile);
                    }

                    Log.Debug("  exporting sales for store {0} ({1}/{2}), to {3}", storeId, i, storeIds.Count, salesFile);
                    ExportSalesFile(storeId, doorDashStoreId, salesFile, cn);
                    CopyToArchive(salesFile);
                }
                else
                {
                    Log.Debug("movement file export is disabled in config file");
                }

                List<string> filesToUpload = new List<string>();

                // upload price file
                filesToUpload.Add(priceFile);

                // Repeats the same test so the sales file is queued only when this run wrote it.
                if (ConfigurationManager.AppSettings["ExportSalesFile"] == "Y")
                    filesToUpload.Add(salesFile);

                // upload the files
                Upload(filesToUpload);
            }
        }

        /// <summary>
        /// Writes one CSV row per product sold at the store within the movement window. Values are
        /// read from each row by position, so the column order of the final SELECT must match the
        /// order of the Write calls below.
        /// </summary>
        static void ExportSalesFile(int storeId, string doorDashStoreId, string path, SqlConnection cn)
        {
            // cteLastSold finds each product's latest trans_date_key at or after @minDateKey, and
            // cteMovement takes the sales_quantity and calendar date of that fact row, so
            // Quantity_Sold is that day's quantity, not a sum over the window. The inner join to
            // cteMovement drops products with no sale in the window. Status '2' products appear
            // only with an active tag in the seasonal group, and status '3' products only when
            // ExcludeDiscontinued is 'N'.
            var sql = @"declare @days int = @movementDays 
declare @today DATE = getdate()
declare @minDateKey int = {{dwdb}}.dbo.fn_DateToDateKey(dateadd(dd, @days, @today))
declare @storeKey int = {{storeId}}

;with cteLastSold as (
	select 
		dsf.store_key
		,dsf.product_key
		,max(dsf.trans_date_key) as trans_date_key
	from
		{{dwdb}}..daily_sales_fact dsf
	where
		dsf.trans_date_key >= @minDateKey
		and dsf.store_key = @storeKey
	group by
		dsf.store_key
		,dsf.product_key
)
,cteMovement as (
	select 
		dsf.store_key
		,p.Upc
		,dsf.sales_quantity as tot_sales_quantity
		,da.calendar_date as last_sold_date
	from
		{{dwdb}}..daily_sales_fact dsf
	inner join cteLastSold ls on
		ls.store_key = dsf.store_key
		and ls.product_key = dsf.product_key
		and ls.trans_date_key = dsf.trans_date_key
	inner join {{dwdb}}..product_dim p on
		p.product_key = dsf.product_key
	inner join {{dwdb}}..date_dim da on
		da.date_key = dsf.trans_date_key
)
,cteSeasonalGroups as (
	select
		Upc
		,COUNT(t.TagId) as ActiveSeasonalGroupCount
	from 
		{{appdb}}..ProductTag pt 
	inner join {{appdb}}..Tag t on
		t.TagId = pt.TagId
		and t.IsActive = 1
	where
		t.TagGroup = @seasonalGroupType
	group by
		pt.Upc
)
,cteBrand as (
			select
				BrandId
				,case
					when charindex('/', BrandName) = 0 then BrandName
					else left(BrandName, charindex('/', BrandName) - 1) 
				end as BrandName
			from
				{{appdb}}..Brand b
)
,cteDeposit as (
	select 
		cast(right(p.upc,4) as smallint) as UserData2
		,ppdep.Price as DepositAmt
	from
		Product p
	inner join ProductPrice ppdep on
		p.upc = ppdep.UPC
		and ppdep.PriceType = 'N'
		and ppdep.StoreId = {{storeId}}
	where
		p.ProductType = '1'
		and cast(p.Upc as bigint) <= 9999
)
select
	RTRIM(LTRIM(sc.StoreName)) as StoreName
	,cteMovement.last_sold_date
	,p.Upc
	,RTRIM(LTRIM(b.BrandName)) + ' ' + RTRIM(LTRIM(p.BrandItemDescription)) as BrandAndDescription
	,p.ProductSize
	,p.ProductUom
	,cteMovement.tot_sales_quantity
	,case when reg.WeightPriceRequired = 1 then 1 else 0 end as WeightPriceRequired
	,md.MajorDepartmentName
from
	{{appdb}}..Product p
cross join 
	{{appdb}}..StoreConfig sc
inner join cteBrand b on
	b.BrandId = p.BrandId
inner join {{appdb}}..ProductPrice ppn ON
	ppn.StoreId = sc.StoreId
	and ppn.Upc = p.Upc
	and ppn.PriceType = 'N'
	and ppn.PriceMethod in ('A', 'B')
inner join {{appdb}}..ProductStore ps on
	ps.Upc = p.Upc
	and ps.StoreId = sc.StoreId
	and ps.POSValid = 1
inner join {{appdb}}..Register4680 reg on
	reg.StoreID = sc.StoreId
	and reg.UPC = p.Upc
inner join {{appdb}}..Department d on
	d.DepartmentId = p.DepartmentId
inner join {{appdb}}..MajorDepartment md on
	md.MajorDepartmentId = d.MajorDepartmentId
inner join cteMovement on
	cteMovement.store_key = sc.StoreId
	and cteMovement.upc = p.Upc
left outer join cteSeasonalGroups on
	cteSeasonalGroups.UPC = p.Upc
where
	(p.ProductStatus <> '2' OR (p.ProductStatus = '2' AND cteSeasonalGroups.ActiveSeasonalGroupCount > 0))
	and (p.ProductStatus <> '3' OR (p.ProductStatus = '3' AND 'N' = @excludeDiscontinued))
	and sc.StoreId = {{storeId}}
	and (ps.TaxF=2 OR (ps.TaxF=1 and cteMovement.tot_sales_quantity > 0))
";

            // The database names and the store id are inserted as text; all other inputs travel as
            // Dapper parameters.
            sql = sql.Replace("{{appdb}}", QuoteName(_appDb.InitialCatalog));
            sql = sql.Replace("{{dwdb}}", QuoteName(_dwDb.InitialCatalog));
            sql = sql.Replace("{{storeId}}", string.Format("{0:g0}", storeId));

            string seasonalGroupType = ConfigurationManager.AppSettings["SeasonalGroupType"];

            string excludeDiscontinued = ConfigurationManager.AppSettings["ExcludeDiscontinued"];

            // Dapper expands a list parameter used after 'in' into one parameter per element; the
            // clause is added only when the setting is non-blank.
            if (!string.IsNullOrWhiteSpace(_excludeDepartments))
                sql += @"
	and p.DepartmentId not in @excludeDepartments";

            // A null SeasonalGroupType or ExcludeDiscontinued becomes an empty string, so no tag
            // group matches and discontinued items are left out, because '' is not 'N'.
            var parameters = new
            {
                movementDays = GetMovementDays(),
                seasonalGroupType = seasonalGroupType ?? "",
                excludeDiscontinued = excludeDiscontinued ?? "",
                excludeDepartments = GetExcludedDepartments()
            };

            // Append mode relies on Export having deleted any earlier file with this name.
            using (var sw = new StreamWriter(path, true))
            {
                // The header is written with WriteLine, while data rows end with an explicit CRLF.
                sw.WriteLine("Store_ID{0}Store_Name{0}Date{0}UPC/PLU/SKU{0}Item_Name{0}Quantity_Sold{0}UOM{0}Department", ',');

                // A commandTimeout of 0 lets the query run without a time limit.
                var results = cn.Query(sql, parameters, commandTimeout: 0);

                int totalLines = 0;
                foreach (var item in results)
                {
                    // Dapper's dynamic rows can be viewed as dictionaries whose entries follow the
                    // SELECT column order, which the ElementAt calls depend on.
                    var dd = (IDictionary<string, object>)item;

                    int i = 0;

                    // DoorDash Store_ID
                    sw.Write(string.Format("{0}{1}", doorDashStoreId, ','));

                    // Store_Name
                    sw.Write(string.Format("{0}{1}", dd.ElementAt(i++).Value, ','));

                    // Date
                    sw.Write(string.Format("{0:yyyy-MM-dd}{1}", dd.ElementAt(i++).Value, ','));

                    // UPC/PLU/SKU
                    var upc = string.Format("{0}", dd.ElementAt(i++).Value);
                    // Reparsing the UPC as a number drops leading zeros, so '0001234' is written
                    // as 1234; the original string is kept for the weight test below.
                    sw.Write(string.Format("{0:g0}{1}", Convert.ToInt64(upc), ','));

                    // Item_Name
                    var brand = dd.ElementAt(i++).Value;
                    var qty = Convert.ToDecimal(dd.ElementAt(i++).Value);
                    var uom = string.Format("{0}", dd.ElementAt(i++).Value);
                    // Item_Name is quoted and combines brand-and-description, size and unit; the
                    // size format drops trailing zeros, e.g. 12.000 prints as 12 and 0.500 as 0.5.
                    sw.Write(string.Format("\"{0} {1:#0.###} {2}\"{3}", brand, qty, uom, ','));

                    // Quantity_Sold
                    sw.Write(string.Format("{0:f2}{1}", dd.ElementAt(i++).Value, ','));

                    // UOM
                    bool wpr = Convert.ToBoolean(dd.ElementAt(i++).Value);
                    // An item counts as sold by weight when WeightPriceRequired is set, or when
                    // its UPC starts with 002, ends with 00000, its unit is LB and its size is
                    // exactly 1.
                    var isWeightItem = "";
                    if (wpr)
                        isWeightItem = "1";
                    else if (upc.StartsWith("002") &&
                        upc.EndsWith("00000") &&
                        uom.ToUpper() == "LB" &&
                        qty == 1)
                        isWeightItem = "1";
                    else
                        isWeightItem = "0";
                    sw.Write(string.Format("{0}{1}", isWeightItem, ','));

                    if (isWeightItem == "1")
                        Log.Warning("{upc} is pounds", upc);

                    // Department
                    sw.Write(string.Format("{0}", dd.ElementAt(i++).Value));

                    sw.Write("\r\n");

                    totalLines++;
                }

                Log.Debug("    {0:n0} movement lines written for store {1}", totalLines, storeId);
            }
        }

        /// <summary>
        /// Loads the cheapest active batch price per UPC first, then writes one row per eligible
        /// product. Each row carries the regular price, tax rate, the batch sale when it beats the
        /// regular unit price, and any bottle deposit. As in the sales export, fields are read by
        /// position, so the final SELECT's column order is part of the file layout.
        /// </summary>
        static void ExportPriceFile(int storeId, string doorDashStoreId, string path, SqlConnection cn)
        {
            // load up batch prices
            var sql = @"declare @today as date = getdate()

;with cte as (
	select
		pbh.BatchId
		,REPLACE(pbh.Description, '|', '~') AS Description
		,LEFT(CONVERT(VARCHAR(100), pbh.StartDate, 120), 10) AS StartDate
		,LEFT(CONVERT(VARCHAR(100), pbh.EndDate, 120), 10) AS EndDate
		,pbd.UPC
		,pbd.BatchPriceMethod
		,CASE
			WHEN pbd.BatchDealQty = 0 THEN 1
			ELSE pbd.BatchDealQty
		END AS PriceMult
		,CASE
			WHEN ppcoup.Price IS NOT NULL THEN pbd.BatchSpecialPrice - ppcoup.Price
			ELSE pbd.BatchSpecialPrice
		END AS PriceAmt
		,CASE
			WHEN ISNULL(pbd.BatchMultiPriceGroup,0) = 0 THEN '         '
			ELSE CAST(pbd.BatchMultiPriceGroup AS VARCHAR(10))
		END AS MixMatchCode
		,ppcoup.UPC as CoupUpc
		,ppCoup.PriceMethod as CoupPm
	from
		ProductBatchHeader pbh
	inner join ProductBatchDetail pbd on
		pbd.BatchId = pbh.BatchId
	left outer join ProductPrice ppcoup ON
		ppcoup.UPC = pbd.CouponUPC
		AND ppcoup.StoreId = {{storeId}}
		AND ppcoup.PriceType = 'N'	
	where
		pbh.StartDate <= @today
		and pbh.EndDate >= @today
		and pbd.BatchPriceMethod IN ('A', 'B')
		and (ppcoup.PriceMethod IS NULL OR ppcoup.PriceMethod IN ('A'))
		and (ppcoup.DealQty IS NULL OR RIGHT(CAST(ppcoup.DealQty AS VARCHAR(2)),1) = '1')
)
,cte2 as (
	select
		cte.*
		,cast(PriceAmt / PriceMult as decimal(18,3)) as UnitPrice
	from
		cte
)
,cte3 as (
	select
		cte2.*
		,RANK() OVER (PARTITION BY Upc ORDER BY UnitPrice ASC) AS Rank  
	from
		cte2
)
select 
	* 
from 
	cte3 
where 
	Rank = 1
order by
	Upc
";
            sql = sql.Replace("{{storeId}}", string.Format("{0:g0}", storeId));
            // Keeps batches with method A or B whose start and end dates include today. It treats
            // a deal quantity of 0 as 1, subtracts a linked coupon's price, then ranks rows per
            // UPC by PriceAmt / PriceMult and returns only rank 1. E.g. 5.00 for 2 (2.50 each)
            // beats 3.00 for 1; ties at the same unit price can return more than one row for a
            // UPC.
            var lps = cn.Query<LowBatchPrice>(sql, commandTimeout: 0);

            // Unlike the sales query, cteMovement here sums the window's quantities and is
            // left-joined, so unsold products still appear unless the TaxF=1 rule applies, since
            // that rule needs a positive total. cteDeposit maps product-type '1' UPCs up to 9999
            // to their price, keyed by the last four digits and matched on the register's
            // UserData2, which yields DepositAmt or 0.
            sql = @"declare @days int = @movementDays
declare @today DATE = getdate()
declare @minDateKey int = {{dwdb}}.dbo.fn_DateToDateKey(dateadd(dd, @days, @today))
declare @storeKey int = {{storeId}}

;with cteMovement as (
	select
		dsf.store_key
		,p.Upc
		,sum(dsf.sales_quantity) as tot_sales_quantity
		,max(da.calendar_date) as last_sold_date
	from
		{{dwdb}}..daily_sales_fact dsf
	inner join {{dwdb}}..product_dim p on
		p.product_key = dsf.product_key
	inner join {{dwdb}}..date_dim da on
		da.date_key = dsf.trans_date_key
	where
		dsf.store_key = @storeKey
		and dsf.trans_date_key >= @minDateKey
	group by
		dsf.store_key
		,p.upc
)
,cteSeasonalGroups as (
	select
		Upc
		,COUNT(t.TagId) as ActiveSeasonalGroupCount
	from 
		{{appdb}}..ProductTag pt 
	inner join {{appdb}}..Tag t on
		t.TagId = pt.TagId
		and t.IsActive = 1
	where
		t.TagGroup = @seasonalGroupType
	group by
		pt.Upc
)
,cteBrand as (
			select
				BrandId
				,case
					when charindex('/', BrandName) = 0 then BrandName
					else left(BrandName, charindex('/', BrandName) - 1) 
				end as BrandName
			from
				{{appdb}}..Brand b
)
,cteDeposit as (
	select 
		cast(right(p.upc,4) as smallint) as UserData2
		,ppdep.Price as DepositAmt
	from
		Product p
	inner join ProductPrice ppdep on
		p.upc = ppdep.UPC
		and ppdep.PriceType = 'N'
		and ppdep.StoreId = {{storeId}}
	where
		p.ProductType = '1'
		and cast(p.Upc as bigint) <= 9999
)
select
	-- DoorDash Store_ID
	RTRIM(LTRIM(sc.StoreName)) as StoreName
	,p.Upc
	,RTRIM(LTRIM(b.BrandName)) + ' ' + RTRIM(LTRIM(p.BrandItemDescription)) as BrandAndDescription
	,p.ProductSize
	,p.ProductUom 
	,md.MajorDepartmentName
	,d.DepartmentName
	,ppn.Price
	,case when reg.WeightPriceRequired = 1 then 1 else 0 end as WeightPriceRequired
	,ppn.DealQty

	-- not exported but use to fill out Tax_Rate
	,ps.TaxA
	,ps.TaxB
	,ps.TaxC
	
	-- Sale_price
	-- Sale_price_quantity
	-- Sale_start_at
	-- Sale_end_at

	-- TPR
	-- TPR_price_quantity
	-- TPR_start_at
	-- TPR_end_at

	,ISNULL(cteDeposit.DepositAmt, 0.00) as DepositAmt
from
	{{appdb}}..Product p
cross join 
	{{appdb}}..StoreConfig sc
inner join cteBrand b on
	b.BrandId = p.BrandId
inner join {{appdb}}..ProductPrice ppn ON
	ppn.StoreId = sc.StoreId
	and ppn.Upc = p.Upc
	and ppn.PriceType = 'N'
	and ppn.PriceMethod in ('A', 'B')
inner join {{appdb}}..ProductStore ps on
	ps.Upc = p.Upc
	and ps.StoreId = sc.StoreId
	and ps.POSValid = 1
inner join {{appdb}}..Register4680 reg on
	reg.StoreID = sc.StoreId
	and reg.UPC = p.Upc
inner join {{appdb}}..Department d on
	d.DepartmentId = p.DepartmentId
inner join {{appdb}}..MajorDepartment md on
	md.MajorDepartmentId = d.MajorDepartmentId
left outer join cteMovement on
	cteMovement.store_key = sc.StoreId
	and cteMovement.upc = p.Upc
left outer join cteSeasonalGroups on
	cteSeasonalGroups.UPC = p.Upc
left outer join cteDeposit on
	cteDeposit.UserData2 = reg.UserData2
where
	(p.ProductStatus <> '2' OR (p.ProductStatus = '2' AND cteSeasonalGroups.ActiveSeasonalGroupCount > 0))
	and (p.ProductStatus <> '3' OR (p.ProductStatus = '3' AND 'N' = @excludeDiscontinued))
	and sc.StoreId = {{storeId}}
	and (ps.TaxF=2 OR (ps.TaxF=1 and cteMovement.tot_sales_quantity > 0))";

            sql = sql.Replace("{{appdb}}", QuoteName(_appDb.InitialCatalog));
            sql = sql.Replace("{{dwdb}}", QuoteName(_dwDb.InitialCatalog));
            sql = sql.Replace("{{storeId}}", string.Format("{0:g0}", storeId));

            string seasonalGroupType = ConfigurationManager.AppSettings["SeasonalGroupType"];

            string excludeDiscontinued = ConfigurationManager.AppSettings["ExcludeDiscontinued"];

            if (!string.IsNullOrWhiteSpace(_excludeDepartments))
                sql += @"
	and p.DepartmentId not in @excludeDepartments";

            var parameters = new
            {
                movementDays = GetMovementDays(),
                seasonalGroupType = seasonalGroupType ?? "",
                excludeDiscontinued = excludeDiscontinued ?? "",
                excludeDepartments = GetExcludedDepartments()
            };

            using (var sw = new StreamWriter(path, true))
            {
                // The header has nineteen columns, and every row writes eighteen separators in the
                // same order so the fields line up with it.
                sw.WriteLine("Store_ID{0}Store_Name{0}UPC/PLU/SKU{0}Item_Name{0}Department{0}Sub_Department{0}Unit_Price{0}UOM{0}Price_Quantity{0}Tax_Rate{0}Sale_price{0}Sale_price_quantity{0}Sale_start_at{0}Sale_end_at{0}TPR{0}TPR_price_quantity{0}TPR_start_at{0}TPR_end_at{0}Bottle_deposit", ',');

                var results = cn.Query(sql, parameters, commandTimeout: 0);

                int totalLines = 0;
                foreach (var item in results.ToList())
                {
                    var dd = (IDictionary<string, object>)item;

                    int i = 0;

                    // DoorDash Store_ID
                    sw.Write(string.Format("{0}{1}", doorDashStoreId, ','));

                    // Store_Name
                    sw.Write(string.Format("{0}{1}", dd.ElementAt(i++).Value, ','));

                    // UPC/PLU/SKU
                    var upc = string.Format("{0}", dd.ElementAt(i++).Value);
                    sw.Write(string.Format("{0:g0}{1}", Convert.ToInt64(upc), ','));

                    // Item_Name
                    var brand = dd.ElementAt(i++).Value;
                    var qty = Convert.ToDecimal(dd.ElementAt(i++).Value);
                    var uom = string.Format("{0}", dd.ElementAt(i++).Value);
                    sw.Write(string.Format("\"{0} {1:#0.###} {2}\"{3}", brand, qty, uom, ','));

                    // Department
                    sw.Write(string.Format("{0}{1}", dd.ElementAt(i++).Value, ','));

                    // Sub_Department
                    sw.Write(string.Format("{0}{1}", dd.ElementAt(i++).Value, ','));

                    // Unit_Price
                    var unitPrice = Convert.ToDecimal(dd.ElementAt(i++).Value);
                    // Unit_Price is written in cents, e.g. 2.49 becomes 249.
                    sw.Write(string.Format("{0:g0}{1}", unitPrice * 100, ','));

                    // UOM
                    bool wpr = Convert.ToBoolean(dd.ElementAt(i++).Value);
                    // Uses the same weight rule as the sales export.
                    var isWeightItem = "";
                    if (wpr)
                        isWeightItem = "1";
                    else if (upc.StartsWith("002") &&
                        upc.EndsWith("00000") &&
                        uom.ToUpper() == "LB" &&
                        qty == 1)
                        isWeightItem = "1";
                    else
                        isWeightItem = "0";
                    sw.Write(string.Format("{0}{1}", isWeightItem, ','));

                    if (isWeightItem == "1")
                        Log.Warning("{upc} is pounds", upc);

                    // Price_Quantity
                    var dealQty = Convert.ToInt32(dd.ElementAt(i++).Value);
                    // This guard also protects the division by dealQty in the sale comparison
                    // below.
                    if (dealQty == 0)
                    {
                        // a zero price quantity is not accepted, so override it with 1
                        dealQty = 1;

                        Log.Warning("{0} price mult is zero, overriding with 1", upc);
                    }
                    sw.Write(string.Format("{0}{1}", dealQty, ','));

                    // Tax_Rate
                    float taxRate = 0;
                    // The three tax flags are cast straight to bool, so the query must return
                    // non-null values for them.
                    var taxA = (bool)dd.ElementAtOrDefault(i++).Value;
                    var taxB = (bool)dd.ElementAtOrDefault(i++).Value;
                    var taxC = (bool)dd.ElementAtOrDefault(i++).Value;
                    // The rates of all set flags are added together; e.g. A and C at 6 and 1.5
                    // give 7.500%, and with no flags set the column is left empty.
                    if (taxA)
                        taxRate += Shared.TaxARate;
                    if (taxB)
                        taxRate += Shared.TaxBRate;
                    if (taxC)
                        taxRate += Shared.TaxCRate;

                    if (taxRate > 0.0f)
                        sw.Write(string.Format("{0:f3}%{1}", taxRate, ','));
                    else
                        sw.Write("{0}", ',');

                    // Sale_price
                    var lp = lps.Where(p => p.Upc == upc).FirstOrDefault();

                    // These defaults give newUnitPrice 0, which fails the test below, so products
                    // without a positive batch price get empty sale columns.
                    decimal priceAmt = 0;
                    decimal priceMult = 1;

                    if (lp != null && lp.PriceAmt > 0)
                    {
                        priceAmt = lp.PriceAmt;

                        // A PriceMult of 1 or less keeps the divisor at 1; the batch query has
                        // already turned 0 into 1.
                        if (lp.PriceMult > 1)
                            priceMult = lp.PriceMult;
                    }

                    var newUnitPrice = priceAmt / priceMult;

                    // DoorDash doesn't like it when Unit_Price == Sale_price
                    var useNewPrice = newUnitPrice > 0 && newUnitPrice < unitPrice / dealQty;
                    // A sale is written only when its unit price is strictly below the regular
                    // per-unit price; e.g. a regular 3.00 for 1 against a batch 5.00 for 2 gives
                    // 2.50 < 3.00, so Sale_price 500, quantity 2 and the batch dates are written.
                    if (useNewPrice)
                    {
                        sw.Write(string.Format("{0:g0}{1}", priceAmt * 100, ','));

                        // Sale_price_quantity
                        sw.Write(string.Format("{0:g0}{1}", priceMult, ','));

                        // Sale_start_at
                        sw.Write(string.Format("{0:yyyy-MM-dd}{1}", lp.StartDate, ','));

                        // Sale_end_at
                        sw.Write(string.Format("{0:yyyy-MM-dd}{1}", lp.EndDate, ','));
                    }
                    else
                    {
                        // Four empty fields keep the column count when no sale applies, just as
                        // the TPR columns below are always left empty.
                        sw.Write("{0}{0}{0}{0}", ',');
                    }

                    // TPR
                    sw.Write("{0}{0}{0}{0}", ',');

                    // Bottle_deposit
                    var bd = Convert.ToDecimal(dd.ElementAt(i).Value) * 100;
                    // Bottle_deposit is the last column, so it reads at i without advancing and
                    // writes no separator; a zero deposit leaves the field blank.
                    if (bd > 0)
                        sw.Write(string.Format("{0:g0}", bd));

                    sw.Write("\r\n");

                    totalLines++;
                }

                Log.Debug("    {0:n0} price lines exported for store {1}", totalLines, storeId);
            }
        }

        /// <summary>
        /// Wraps a name in brackets and doubles any closing bracket, as T-SQL QUOTENAME does; e.g.
        /// my]db becomes [my]]db]. A null or empty name is returned unchanged.
        /// </summary>
        static string QuoteName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return name;

            return "[" + name.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Splits the setting on commas, strips spaces and single quotes, and drops empty entries;
        /// e.g. "'10', 20,,'30'" gives 10, 20 and 30 for the 'in' list.
        /// </summary>
        static List<string> GetExcludedDepartments()
        {
            return (_excludeDepartments ?? "")
                .Split(',')
                .Select(d => d.Trim().Trim('\'').Trim())
                .Where(d => d.Length > 0)
                .ToList();
        }

        /// <summary>
        /// Returns a negative day count as text for dateadd in the SQL; a blank or missing
        /// MovementDays gives -365, and '30' becomes '-30'.
        /// </summary>
        static string GetMovementDays()
        {
            string days = "-365"; // 1 year
            if (!string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["MovementDays"]))
                days = "-" + ConfigurationManager.AppSettings["MovementDays"];

            // in case they typed '-365' and the minus sign is already there,
            // there'll be a double minus sign in there, just replace it
            days = days.Replace("--", "-");

            return days;
        }

        static string GetOutputFilePath(string dir, string name, string timestamp)
        {
            var fileName = string.Format("{0}_{1}.csv", name, timestamp);
            return Path.Combine(dir, fileName);
        }

        /// <summary>
        /// A Stores setting such as '1,2,,5' gives 1, 2 and 5, with blanks skipped; a non-numeric
        /// entry throws and ends the run through Main's catch. Without the setting, every
        /// StoreConfig row whose SoftwareVersion is not 'HQ' is exported, in StoreId order.
        /// </summary>
        static List<int> GetStoreIds(SqlConnection cn)
        {
            var storeIds = new List<int>();

            if (!string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["Stores"]))
            {
                var stores = ConfigurationManager.AppSettings["Stores"].Split(',');
                foreach (var store in stores)
                {
                    if (string.IsNullOrWhiteSpace(store))
                        continue;

                    storeIds.Add(Convert.ToInt32(store));
                }
            }
            else
            {
                var storeConfigs = cn.Query<StoreConfigPoco>("SELECT * FROM StoreConfig WHERE SoftwareVersion<>'HQ' ORDER BY StoreId").ToList();

                foreach (var sc in storeConfigs)
                    storeIds.Add(sc.StoreId);
            }

            return storeIds;
        }

        /// <summary>
        /// Moves a price to a retail ending by its second decimal digit: 0 to 4 become 5 and 6 to 8
        /// become 9, while 5 and 9 are kept; e.g. 1.23 becomes 1.25 and 1.27 becomes 1.29. The
        /// amount is first formatted to two decimals, so any further decimals are rounded away
        /// before the test.
        /// </summary>
        static decimal Round(decimal priceAmt)
        {
            var ps = string.Format("{0:n2}", priceAmt);

            // get the last character
            var lastChar = Convert.ToInt32(ps.Substring(ps.Length - 1, 1));

            int newLastChar = 0;
            if (lastChar >= 0 && lastChar <= 4)
                newLastChar = 5;
            else if (lastChar >= 6 && lastChar <= 8)
                newLastChar = 9;

            decimal newPrice = priceAmt;

            if (newLastChar > 0)
                newPrice = decimal.Parse(string.Format("{0}{1}", ps.Substring(0, ps.Length - 1), newLastChar));

            return newPrice;
        }

        /// <summary>
        /// Opens one SFTP session per call, logs in with a private key and sends each file into
        /// FtpDir, or as a bare file name when FtpDir is blank. A blank host, user or host-key
        /// fingerprint skips the upload with an error, and the exported files then stay in
        /// ExportDir.
        /// </summary>
        static void Upload(List<string> files)
        {
            // Setup session options
            SessionOptions so = new SessionOptions
            {
                HostName = ConfigurationManager.AppSettings["FtpHost"],
                UserName = ConfigurationManager.AppSettings["FtpUser"],
                Protocol = Protocol.Sftp,
            };

            if (so.Protocol == Protocol.Sftp)
            {
                var hostKeyFingerprint = ConfigurationManager.AppSettings["SshHostKeyFingerprint"];
                if (!string.IsNullOrWhiteSpace(hostKeyFingerprint))
                    so.SshHostKeyFingerprint = hostKeyFingerprint;
            }

            // PrivateKeyPath is not checked here; Main only warns when it is blank.
            so.SshPrivateKeyPath = ConfigurationManager.AppSettings["PrivateKeyPath"];

            if (string.IsNullOrWhiteSpace(so.HostName))
            {
                Log.Error("skipping upload: FtpHost not set in config file");
            }
            else if (string.IsNullOrWhiteSpace(so.UserName))
            {
                Log.Error("skipping upload: Ftpuser not set in config file");
            }
            else if (so.Protocol == Protocol.Sftp && string.IsNullOrWhiteSpace(so.SshHostKeyFingerprint))
            {
                Log.Error("skipping upload: SshHostKeyFingerprint not set in config file, the server's host key cannot be verified");
            }
            else
            {
                using (Session session = new Session())
                {
                    Log.Debug("connecting with protocol '{0}' to host '{1}' as user '{2}'", so.Protocol, so.HostName, so.UserName);

                    // Connect
                    session.Open(so);

                    foreach (var file in files)
                    {
                        FileInfo localInfo = new FileInfo(file);

                        // e.g. an FtpDir of 'in' and a file named pricing_12_x.csv give
                        // 'in/pricing_12_x.csv'; a trailing slash already present is not doubled.
                        var remotePath = ConfigurationManager.AppSettings["FtpDir"];

                        // append a slash if necessary
                        if (!string.IsNullOrWhiteSpace(remotePath) && remotePath.Substring(remotePath.Length - 1, 1) != "/")
                            remotePath += "/";

                        // append the filename
                        remotePath += localInfo.Name;

                        Log.Debug("upload  local path {0} to remote path {1}", localInfo.FullName, remotePath);

                        var options = new TransferOptions();
                        options.PreserveTimestamp = false;

                        // The true argument tells WinSCP to delete the local file after a
                        // successful transfer, which is why Export archives a copy first.
                        TransferOperationResult tr = session.PutFiles(file, remotePath, true, options);

                        // A failed transfer is only logged, and the loop still attempts the next
                        // file.
                        if (tr.IsSuccess)
                            Log.Debug("\tSUCCESS");
                        else
                        {
                            Log.Error("error uploading {0} to {1}", file, remotePath);
                            for (int i = 0; i < tr.Failures.Count; i++)
                                Log.Error("{0}", tr.Failures[i].Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Receives the rank-1 rows of the batch query, with Dapper filling the properties by
        /// matching column names; ExportPriceFile reads Upc, PriceAmt, PriceMult and the two dates.
        /// </summary>
        private class LowBatchPrice
        {
            public int BatchId { get; set; }

            public string Description { get; set; }

            public DateTime StartDate { get; set; }

            public DateTime EndDate { get; set; }

            public string Upc { get; set; }

            public string BatchPriceMethod { get; set; }

            public int PriceMult { get; set; }

            public decimal PriceAmt { get; set; }

            public string MixMatchCode { get; set; }

            public string CoupUpc { get; set; }

            public string CoupPm { get; set; }

            public decimal SalePrice { get; set; }

            public decimal UnitPrice { get; set; }

            public int Rank { get; set; }
        }

    }
}
