/*
 * Runs the export against a local SSH server and checks what the upload step does to the export,
 * archive and FTP directories. Sftp builds a job from the key and fingerprint files in the sshd
 * directory, and each test overrides settings to cover success, a skipped upload, per-file
 * failures that don't stop the run, and a refused host key.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ExportDoorDash.Tests
{
    /// <summary>
    /// Uploads to the sshd that tests/sshd.sh starts on 127.0.0.1:22, through the WinSCP stand-in.
    /// </summary>
    public class UploadTests
    {
        /// <summary>
        /// Must hold client_key and fingerprint before Sftp is called, or File.ReadAllText throws.
        /// </summary>
        static readonly string Sshd = Path.Combine(Path.GetTempPath(), "ExportDoorDash-sshd");

        static Job Sftp(string ftpDir)
        {
            return new Job()
                .Set("FtpHost", "localhost")
                .Set("FtpUser", Environment.UserName)
                .Set("PrivateKeyPath", Path.Combine(Sshd, "client_key"))
                .Set("SshHostKeyFingerprint", File.ReadAllText(Path.Combine(Sshd, "fingerprint")).Trim())
                .Set("FtpDir", ftpDir);
        }

        [Fact]
        public void FilesArriveAndLeaveTheExportDir()
        {
            var ftpDir = Directory.CreateTempSubdirectory("ExportDoorDash-ftp").FullName;
            using (var job = Sftp(ftpDir).Set("Stores", "1,2").Set("ExportSalesFile", "Y"))
            {
                Assert.Equal(0, job.Run());
                // Two stores with the sales file on give four names, pricing then sales, each
                // ending in today's date and .csv.
                var written = new[] { "pricing_1_", "pricing_2_", "sales_1_", "sales_2_" }.Select(f => f + Job.Today + ".csv").ToArray();
                Assert.Equal(written, Job.Files(ftpDir));
                Assert.Equal(written, Job.Files(job.Archive));
                foreach (var file in written)
                    Assert.Equal(File.ReadAllText(Path.Combine(job.Archive, file)), File.ReadAllText(Path.Combine(ftpDir, file)));
                Assert.Empty(Job.Files(job.Export));
            }

            Directory.Delete(ftpDir, true);
        }

        [Fact]
        public void NoFingerprintSkipsTheUpload()
        {
            // An empty fingerprint still lets the run succeed, and the single pricing file stays
            // in the export directory.
            using (var job = Sftp("/").Set("SshHostKeyFingerprint", "").Set("Stores", "1").Set("ExportSalesFile", "N"))
            {
                Assert.Equal(0, job.Run());
                Assert.Contains("skipping upload: SshHostKeyFingerprint not set", job.Output);
                Assert.Equal(new[] { "pricing_1_" + Job.Today + ".csv" }, Job.Files(job.Export));
            }
        }

        [Fact]
        public void FailedFilesAreLoggedAndTheRunGoesOn()
        {
            // A random path that is never created, so each file's upload fails.
            var missing = Path.Combine(Path.GetTempPath(), "ExportDoorDash-missing-" + Guid.NewGuid().ToString("N"));
            using (var job = Sftp(missing).Set("Stores", "1,2").Set("ExportSalesFile", "N"))
            {
                Assert.Equal(0, job.Run());
                Assert.Contains("error uploading export/pricing_1_" + Job.Today + ".csv", job.Output);
                Assert.Contains("error uploading export/pricing_2_" + Job.Today + ".csv", job.Output);
                Assert.Contains("No such file", job.Output);
                Assert.Equal(new[] { "pricing_1_" + Job.Today + ".csv", "pricing_2_" + Job.Today + ".csv" }, Job.Files(job.Export));
            }
        }

        [Fact]
        public void WrongHostKeyIsRefused()
        {
            var ftpDir = Directory.CreateTempSubdirectory("ExportDoorDash-ftp").FullName;
            // The fingerprint is built in code rather than read from the fingerprint file, so the
            // run must fail and nothing may reach the FTP directory.
            using (var job = Sftp(ftpDir).Set("SshHostKeyFingerprint", "ssh-ed25519 255 " + Convert.ToBase64String(new byte[32]).TrimEnd('=')).Set("Stores", "1"))
            {
                Assert.Equal(Job.Failed, job.Run());
                Assert.Contains("FTL", job.Output);
                Assert.Empty(Job.Files(ftpDir));
            }

            Directory.Delete(ftpDir, true);
        }
    }
}
