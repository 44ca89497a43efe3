// Stand-in for the MediaDevices library (Ralf Beckers; MTP phones and cameras through Windows Portable Devices):
// only the members PortableStorage calls. Each sub-folder of the folder named by the environment variable
// RENVERIO_MTP_DEVICES is one connected device (absent or empty: no devices); paths on a device are in the
// library's form, backslash-separated from the device root ("\Interna\DCIM\x.jpg").
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MediaDevices
{
    public sealed class MediaDevice
    {
        readonly string folder;
        bool connected;

        MediaDevice(string folder)
        {
            this.folder = folder;
        }

        public static IEnumerable<MediaDevice> GetDevices()
        {
            string root = Environment.GetEnvironmentVariable("RENVERIO_MTP_DEVICES");
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return new List<MediaDevice>();
            return Directory.GetDirectories(root).Select(d => new MediaDevice(d)).ToList();
        }

        public string DeviceId { get { return folder; } }
        public string FriendlyName { get { return Path.GetFileName(folder); } }

        public void Connect()
        {
            if (!Directory.Exists(folder)) throw new IOException("Device not found.");
            connected = true;
        }

        public void Disconnect()
        {
            connected = false;
        }

        public MediaDirectoryInfo GetRootDirectory()
        {
            return new MediaDirectoryInfo(this, "\\");
        }

        public void DownloadFile(string path, Stream stream)
        {
            using (FileStream source = File.OpenRead(Local(path))) source.CopyTo(stream);
        }

        internal string Local(string path)
        {
            if (!connected) throw new InvalidOperationException("Not connected");
            return folder + path.TrimEnd('\\').Replace('\\', Path.DirectorySeparatorChar);
        }
    }

    public abstract class MediaFileSystemInfo
    {
        internal readonly MediaDevice Device;

        internal MediaFileSystemInfo(MediaDevice device, string fullName)
        {
            Device = device;
            FullName = fullName;
        }

        public string FullName { get; private set; }
        public string Name { get { return FullName.Substring(FullName.LastIndexOf('\\') + 1); } }
        public ulong Length { get { return this is MediaFileInfo ? (ulong)new FileInfo(Device.Local(FullName)).Length : 0; } }
    }

    public sealed class MediaFileInfo : MediaFileSystemInfo
    {
        internal MediaFileInfo(MediaDevice device, string fullName) : base(device, fullName) { }
    }

    public sealed class MediaDirectoryInfo : MediaFileSystemInfo
    {
        internal MediaDirectoryInfo(MediaDevice device, string fullName) : base(device, fullName) { }

        public IEnumerable<MediaFileSystemInfo> EnumerateFileSystemInfos()
        {
            string prefix = FullName.TrimEnd('\\') + "\\";
            foreach (FileSystemInfo entry in new DirectoryInfo(Device.Local(FullName)).EnumerateFileSystemInfos())
            {
                if (entry is DirectoryInfo) yield return new MediaDirectoryInfo(Device, prefix + entry.Name);
                else yield return new MediaFileInfo(Device, prefix + entry.Name);
            }
        }
    }
}
