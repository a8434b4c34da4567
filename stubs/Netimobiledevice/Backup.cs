// Stand-in for the Netimobiledevice backup service (see Device.cs): a backup copies the simulated
// device's folder into the target folder. It encrypts nothing; the copied Manifest.plist says
// whether the copy is encrypted.
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Netimobiledevice.Lockdown;

namespace Netimobiledevice.Backup
{
    public class BackupFile
    {
        public BackupFile(string devicePath) => DevicePath = devicePath;
        public string DevicePath { get; }
    }

    public class BackupFileEventArgs : EventArgs
    {
        public BackupFileEventArgs(BackupFile file) => File = file;
        public BackupFile File { get; }
    }

    public class Mobilebackup2Service : IDisposable
    {
        private readonly UsbmuxLockdownClient _lockdown;

        public Mobilebackup2Service(UsbmuxLockdownClient lockdown) => _lockdown = lockdown;

        public event EventHandler? Started;
        public event EventHandler<ProgressChangedEventArgs>? Progress;
        public event EventHandler<BackupFileEventArgs>? FileReceived;
        public event EventHandler? Completed;
        public event EventHandler<ErrorEventArgs>? Error;

        /// <summary>
        /// Turns backup encryption on; refused while a backup password already exists.
        /// </summary>
        public Task<bool> SetBackupPassword(string password, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (StandInDevice.GetPassword(_lockdown.Folder) != null)
            {
                throw new InvalidOperationException("A backup password already exists on the device");
            }
            StandInDevice.SetPassword(_lockdown.Folder, password);
            return Task.FromResult(true);
        }

        public Task RemoveBackupPassword(string password)
        {
            CheckPassword(password);
            StandInDevice.SetPassword(_lockdown.Folder, null);
            return Task.CompletedTask;
        }

        public Task ChangeBackupPassword(string oldPassword, string newPassword)
        {
            CheckPassword(oldPassword);
            StandInDevice.SetPassword(_lockdown.Folder, newPassword);
            return Task.CompletedTask;
        }

        private void CheckPassword(string password)
        {
            if (StandInDevice.GetPassword(_lockdown.Folder) != password)
            {
                throw new UnauthorizedAccessException("The backup password is not correct");
            }
        }

        /// <summary>
        /// Copies every file of the device's folder into targetFolder, keeping subfolders.
        /// </summary>
        public Task Backup(bool fullBackup, bool notifySpringBoard, string targetFolder, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                try
                {
                    Started?.Invoke(this, EventArgs.Empty);
                    var files = Directory.GetFiles(_lockdown.Folder, "*", SearchOption.AllDirectories);
                    for (int i = 0; i < files.Length; i++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var relativePath = Path.GetRelativePath(_lockdown.Folder, files[i]);
                        var destination = Path.Combine(targetFolder, relativePath);
                        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                        File.Copy(files[i], destination, true);
                        FileReceived?.Invoke(this, new BackupFileEventArgs(new BackupFile(relativePath)));
                        Progress?.Invoke(this, new ProgressChangedEventArgs((i + 1) * 100 / files.Length, null));
                    }
                    Completed?.Invoke(this, EventArgs.Empty);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Error?.Invoke(this, new ErrorEventArgs(ex));
                    throw;
                }
            }, cancellationToken);
        }

        public void Dispose()
        {
        }
    }
}
