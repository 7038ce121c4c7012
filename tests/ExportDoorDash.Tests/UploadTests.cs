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
        static readonly string Sshd = Path.Combine(Path.GetTempPath(), "ExportDoorDash-sshd");

        static readonly string Today = string.Format("{0:yyyyMMdd}", DateTime.Now);

        static Job Sftp(string ftpDir)
        {
            return new Job()
                .Set("FtpHost", "localhost")
                .Set("FtpUser", Environment.UserName)
                .Set("PrivateKeyPath", Path.Combine(Sshd, "client_key"))
                .Set("SshHostKeyFingerprint", File.ReadAllText(Path.Combine(Sshd, "fingerprint")).Trim())
                .Set("FtpDir", ftpDir);
        }

        static string[] Files(string dir)
        {
            return Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(f => f).ToArray();
        }

        [Fact]
        public void FilesArriveAndLeaveTheExportDir()
        {
            var ftpDir = Directory.CreateTempSubdirectory("ExportDoorDash-ftp").FullName;
            using (var job = Sftp(ftpDir).Set("Stores", "1,2").Set("ExportSalesFile", "Y"))
            {
                Assert.Equal(0, job.Run());
                var archive = Path.Combine(job.Dir, "archive", string.Format("{0:yyyy}", DateTime.Today), string.Format("{0:MM}-{0:MMM}", DateTime.Today));
                var written = new[] { "pricing_1_", "pricing_2_", "sales_1_", "sales_2_" }.Select(f => f + Today + ".csv").ToArray();
                Assert.Equal(written, Files(ftpDir));
                Assert.Equal(written, Files(archive));
                foreach (var file in written)
                    Assert.Equal(File.ReadAllText(Path.Combine(archive, file)), File.ReadAllText(Path.Combine(ftpDir, file)));
                Assert.Empty(Files(Path.Combine(job.Dir, "export")));
            }

            Directory.Delete(ftpDir, true);
        }

        [Fact]
        public void NoFingerprintSkipsTheUpload()
        {
            using (var job = Sftp("/").Set("SshHostKeyFingerprint", "").Set("Stores", "1").Set("ExportSalesFile", "N"))
            {
                Assert.Equal(0, job.Run());
                Assert.Contains("skipping upload: SshHostKeyFingerprint not set", job.Output);
                Assert.Equal(new[] { "pricing_1_" + Today + ".csv" }, Files(Path.Combine(job.Dir, "export")));
            }
        }

        [Fact]
        public void FailedFilesAreLoggedAndTheRunGoesOn()
        {
            var missing = Path.Combine(Path.GetTempPath(), "ExportDoorDash-missing-" + Guid.NewGuid().ToString("N"));
            using (var job = Sftp(missing).Set("Stores", "1,2").Set("ExportSalesFile", "N"))
            {
                Assert.Equal(0, job.Run());
                Assert.Contains("error uploading export/pricing_1_" + Today + ".csv", job.Output);
                Assert.Contains("error uploading export/pricing_2_" + Today + ".csv", job.Output);
                Assert.Contains("No such file", job.Output);
                Assert.Equal(new[] { "pricing_1_" + Today + ".csv", "pricing_2_" + Today + ".csv" }, Files(Path.Combine(job.Dir, "export")));
            }
        }

        [Fact]
        public void WrongHostKeyIsRefused()
        {
            var ftpDir = Directory.CreateTempSubdirectory("ExportDoorDash-ftp").FullName;
            using (var job = Sftp(ftpDir).Set("SshHostKeyFingerprint", "ssh-ed25519 255 " + Convert.ToBase64String(new byte[32]).TrimEnd('=')).Set("Stores", "1"))
            {
                Assert.Equal(255, job.Run());
                Assert.Contains("FTL", job.Output);
                Assert.Empty(Files(ftpDir));
            }

            Directory.Delete(ftpDir, true);
        }
    }
}
