// Stand-in for the WinSCP .NET assembly, which only drives WinSCP's Windows program: the members
// that ExportDoorDash calls, uploading over SFTP through SSH.NET.
using Renci.SshNet;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WinSCP
{
    public enum Protocol
    {
        Sftp
    }

    public class SessionOptions
    {
        public string HostName { get; set; }

        public string UserName { get; set; }

        public Protocol Protocol { get; set; }

        /// <summary>
        /// As WinSCP writes it: key type, bits, then the key's SHA-256 in base64,
        /// e.g. "ssh-ed25519 255 Ab3...".
        /// </summary>
        public string SshHostKeyFingerprint { get; set; }

        public string SshPrivateKeyPath { get; set; }
    }

    public class TransferOptions
    {
        public bool PreserveTimestamp { get; set; }
    }

    public class TransferOperationResult
    {
        public List<Exception> Failures { get; } = new List<Exception>();

        public bool IsSuccess => Failures.Count == 0;
    }

    public class Session : IDisposable
    {
        private SftpClient _client = null;

        public void Open(SessionOptions options)
        {
            var fingerprint = options.SshHostKeyFingerprint.Split(' ').Last().TrimEnd('=');

            // The port is always 22 and Protocol is ignored, unlike WinSCP, which reads PortNumber
            // and Protocol.
            _client = new SftpClient(options.HostName, 22, options.UserName, new PrivateKeyFile(options.SshPrivateKeyPath));
            _client.HostKeyReceived += (sender, e) => e.CanTrust = e.FingerPrintSHA256 == fingerprint;
            _client.Connect();
        }

        /// <summary>
        /// The options are ignored, so PreserveTimestamp keeps no file times, unlike WinSCP.
        /// localPath is taken as one file, not a wildcard.
        /// </summary>
        public TransferOperationResult PutFiles(string localPath, string remotePath, bool remove, TransferOptions options)
        {
            var result = new TransferOperationResult();
            try
            {
                using (var stream = File.OpenRead(localPath))
                    _client.UploadFile(stream, remotePath);
            }
            catch (Exception ex)
            {
                result.Failures.Add(ex);
            }

            if (remove && result.IsSuccess)
                File.Delete(localPath);

            return result;
        }

        public void Dispose()
        {
            _client?.Dispose();
        }
    }
}
