using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Xunit;

// The program holds one machine-wide mutex, so its runs must not overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExportDoorDash.Tests
{
    /// <summary>
    /// A copy of the built program in a folder of its own, with its .config changed for the case.
    /// </summary>
    public class Job : IDisposable
    {
        public string Dir { get; } = Path.Combine(Path.GetTempPath(), "ExportDoorDash-" + Guid.NewGuid().ToString("N"));

        public string Output { get; private set; }

        /// <summary>
        /// The exit code -1, as the process reports it.
        /// </summary>
        public const int Failed = 255;

        /// <summary>
        /// The date stamp of today's file names.
        /// </summary>
        public static readonly string Today = string.Format("{0:yyyyMMdd}", DateTime.Now);

        public string Export => Path.Combine(Dir, "export");

        /// <summary>
        /// Today's folder of the archive.
        /// </summary>
        public string Archive => Path.Combine(Dir, "archive", string.Format("{0:yyyy}", DateTime.Today), string.Format("{0:MM}-{0:MMM}", DateTime.Today));

        private readonly string _config;

        public Job()
        {
            var programDir = typeof(Job).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "ProgramDir").Value;
            foreach (var file in Directory.GetFiles(programDir, "*", SearchOption.AllDirectories))
            {
                var dest = Path.Combine(Dir, Path.GetRelativePath(programDir, file));
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                File.Copy(file, dest);
            }

            _config = Path.Combine(Dir, "ExportDoorDash.dll.config");
        }

        /// <summary>
        /// Sets an appSetting; null removes it.
        /// </summary>
        public Job Set(string key, string value)
        {
            var doc = XDocument.Load(_config);
            var settings = doc.Root.Element("appSettings");
            settings.Elements("add").Where(e => (string)e.Attribute("key") == key).Remove();
            if (value != null)
                settings.Add(new XElement("add", new XAttribute("key", key), new XAttribute("value", value)));
            doc.Save(_config);
            return this;
        }

        /// <summary>
        /// Runs the program in its folder and returns its exit code; what it printed is in Output.
        /// </summary>
        public int Run()
        {
            var psi = new ProcessStartInfo("dotnet", "ExportDoorDash.dll")
            {
                WorkingDirectory = Dir,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var process = Process.Start(psi))
            {
                var stderr = process.StandardError.ReadToEndAsync();
                Output = process.StandardOutput.ReadToEnd() + stderr.Result;
                Assert.True(process.WaitForExit(120000), "the program did not end");
                return process.ExitCode;
            }
        }

        /// <summary>
        /// The names of the files in a folder, in order.
        /// </summary>
        public static string[] Files(string dir)
        {
            return Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal).ToArray();
        }

        public void Dispose()
        {
            Directory.Delete(Dir, true);
        }
    }
}
