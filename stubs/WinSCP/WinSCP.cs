// Stand-in for the WinSCP .NET assembly, which no registry here serves. It holds only the members
// that FirmwareUpdaterUI calls, and uploads over SCP with SSH.NET's ScpClient.
using System;
using System.Collections.Generic;
using System.IO;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace WinSCP
{
    public enum Protocol
    {
        Scp
    }

    public enum TransferMode
    {
        Binary
    }

    public class SessionOptions
    {
        public Protocol Protocol { get; set; }
        public string HostName { get; set; } = "";
        public string UserName { get; set; } = "";
        public string Password { get; set; } = "";
        public bool GiveUpSecurityAndAcceptAnySshHostKey { get; set; }
    }

    public class TransferOptions
    {
        /// <summary>
        /// SCP copies the bytes as they are, which is what Binary asks for.
        /// </summary>
        public TransferMode TransferMode { get; set; }
    }

    public class TransferEventArgs
    {
        public string FileName { get; set; } = "";
        public string Destination { get; set; } = "";
    }

    public class SessionRemoteException : Exception
    {
        public SessionRemoteException(string message, Exception? innerException = null)
            : base(message, innerException)
        {
        }
    }

    public class TransferOperationResult
    {
        public List<TransferEventArgs> Transfers { get; } = new List<TransferEventArgs>();
        internal Exception? Failure { get; set; }
        public bool IsSuccess => Failure == null;

        /// <summary>
        /// Throws when the upload failed.
        /// </summary>
        public void Check()
        {
            if (Failure != null)
            {
                throw new SessionRemoteException(Failure.Message, Failure);
            }
        }
    }

    public class Session : IDisposable
    {
        private ScpClient? _client;

        /// <summary>
        /// Connects and logs in. A refused login throws SessionRemoteException with "Access denied"
        /// in its message, and the session may then be opened again with other credentials.
        /// </summary>
        public void Open(SessionOptions sessionOptions)
        {
            var client = new ScpClient(sessionOptions.HostName, sessionOptions.UserName, sessionOptions.Password);
            // No host key fingerprint can be given, so a key is trusted only when the options give
            // up checking it.
            client.HostKeyReceived += (sender, e) => e.CanTrust = sessionOptions.GiveUpSecurityAndAcceptAnySshHostKey;
            try
            {
                client.Connect();
            }
            catch (SshAuthenticationException ex)
            {
                client.Dispose();
                throw new SessionRemoteException("Access denied. " + ex.Message, ex);
            }
            catch (Exception ex)
            {
                client.Dispose();
                throw new SessionRemoteException(ex.Message, ex);
            }
            _client = client;
        }

        /// <summary>
        /// Uploads one local file to the remote file path remotePath. With remove true the local
        /// file is deleted after a good upload.
        /// </summary>
        public TransferOperationResult PutFiles(string localPath, string remotePath, bool remove, TransferOptions options)
        {
            var result = new TransferOperationResult();
            try
            {
                _client!.Upload(new FileInfo(localPath), remotePath);
                result.Transfers.Add(new TransferEventArgs { FileName = localPath, Destination = remotePath });
                if (remove)
                {
                    File.Delete(localPath);
                }
            }
            catch (Exception ex)
            {
                result.Failure = ex;
            }
            return result;
        }

        public void Dispose()
        {
            _client?.Dispose();
            _client = null;
        }
    }
}
