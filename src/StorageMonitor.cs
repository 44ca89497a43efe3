using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

sealed class DataDevice {
    internal string Id;
    internal string Path;
    internal string Label;
    internal bool Internal;
    internal bool Portable;
    internal bool CanOffer;
    internal bool PromptHandled;
    internal bool DeepRequested;
    internal volatile bool Removed;
}

// Mappa dei volumi Windows: lettere logiche, etichette correnti e chiavi
// volume stabili (anche senza lettera).
static class StorageVolumes {
    const string Kernel = "kernel32.dll";
    static readonly object TrustLock = new object();
    static HashSet<string> trusted;

    [DllImport(Kernel, SetLastError = true, CharSet = CharSet.Unicode)]
    static extern IntPtr FindFirstVolume(StringBuilder name, uint size);
    [DllImport(Kernel, SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool FindNextVolume(IntPtr find, StringBuilder name, uint size);
    [DllImport(Kernel)] static extern bool FindVolumeClose(IntPtr find);
    [DllImport(Kernel, SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool GetVolumePathNamesForVolumeName(string volume, [Out] char[] paths,
        uint size, out uint required);
    [DllImport(Kernel, CharSet = CharSet.Unicode)]
    static extern bool GetVolumeNameForVolumeMountPoint(string path, StringBuilder name,
        uint size);
    [DllImport(Kernel, CharSet = CharSet.Unicode)]
    static extern bool GetVolumePathName(string path, StringBuilder root, uint size);
    [DllImport(Kernel, CharSet = CharSet.Unicode)]
    static extern uint GetDriveType(string root);
    [DllImport(Kernel, SetLastError = true)]
    static extern uint GetLogicalDrives();
    [DllImport(Kernel, SetLastError = true, CharSet = CharSet.Unicode)]
    static extern SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security,
        uint disposition, uint flags, IntPtr template);
    [DllImport(Kernel, SetLastError = true)]
    static extern bool DeviceIoControl(SafeFileHandle h, uint control, byte[] input,
        int inSize, [Out] byte[] output, int outSize, out uint written, IntPtr overlapped);

    internal static bool IsWindows { get { return Environment.OSVersion.Platform == PlatformID.Win32NT; } }
    internal static string Identity(string root) {
        if (String.IsNullOrEmpty(root)) return "";
        var b = new StringBuilder(128);
        return GetVolumeNameForVolumeMountPoint(root, b, (uint)b.Capacity) ? b.ToString() : "";
    }
    static string MountOf(string path) {
        var root = new StringBuilder(32768);
        return GetVolumePathName(path, root, (uint)root.Capacity) ? root.ToString() : "";
    }
    static bool IsSystem(string id) {
        return id.Length > 0 && String.Equals(id, Identity(
            Path.GetPathRoot(Environment.SystemDirectory)), StringComparison.OrdinalIgnoreCase);
    }
    // Disco interno: fisso, non rimovibile né hotplug, su bus SCSI, ATA, RAID,
    // SAS, SATA, Spaces o NVMe.
    internal static bool InternalDescriptor(uint type, int bus, bool removable, bool hotplug) {
        if (type != 3 || removable || hotplug) return false;
        switch (bus) {
            case 0x01: case 0x03: case 0x08: case 0x0A: case 0x0B: case 0x10: return true;
            default: return bus == 0x11;
        }
    }
    static bool InternalDisk(string volume, uint type) {
        if (type != 3) return false;
        if (IsSystem(volume)) return true;
        using (var h = CreateFile(volume.TrimEnd('\\'), 0, 0x7, IntPtr.Zero, 3, 0, IntPtr.Zero)) {
            if (h.IsInvalid) return false;
            var query = new byte[12]; var desc = new byte[1024]; var seek = new byte[8]; uint n;
            if (!DeviceIoControl(h, 0x002D1400, query, query.Length, desc, desc.Length,
                out n, IntPtr.Zero) || n < 32) return false;
            if (!DeviceIoControl(h, 0x002D0C14, null, 0, seek, seek.Length, out n, IntPtr.Zero) || n < 8)
                return false;
            bool removable = desc[10] != 0 || seek[4] != 0;
            bool hotplug = seek[5] != 0 || seek[6] != 0;
            return InternalDescriptor(type, BitConverter.ToInt32(desc, 28), removable, hotplug);
        }
    }
    // Restano attendibili solo i dischi interni presenti in ogni misura.
    internal static void ObserveForMonitor(IEnumerable<DataDevice> drives) {
        var observed = new HashSet<string>(drives.Where(x => x.Internal).Select(x => x.Id),
            StringComparer.OrdinalIgnoreCase);
        lock (TrustLock) {
            if (trusted == null) trusted = observed;
            else trusted.IntersectWith(observed);
        }
    }
    internal static bool Trusted(string id) { lock (TrustLock) return trusted != null && trusted.Contains(id); }
    // Percorso riportato alla chiave del volume, solo su volumi attendibili;
    // i percorsi di rete restano esclusi.
    internal static string MonitorPath(string path) {
        if (!IsWindows) return path;
        if (String.IsNullOrEmpty(path) || path.StartsWith(@"\\", StringComparison.Ordinal)) return null;
        string mount = MountOf(path), id = Identity(mount);
        if (id.Length == 0 || !Trusted(id) || !path.StartsWith(mount, StringComparison.OrdinalIgnoreCase))
            return null;
        return id + path.Substring(mount.Length);
    }
    internal static bool CanMonitor(string path) { return MonitorPath(path) != null; }
    static string[] Paths(string volume) {
        var names = new char[512]; uint required;
        if (!GetVolumePathNamesForVolumeName(volume, names, (uint)names.Length, out required)) {
            if (required <= names.Length || required > 65536) return new string[0];
            names = new char[required];
            if (!GetVolumePathNamesForVolumeName(volume, names, (uint)names.Length, out required))
                return new string[0];
        }
        return new string(names).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
    }
    internal static List<DataDevice> Snapshot() {
        var result = new List<DataDevice>();
        if (!IsWindows) return result;
        uint logical = GetLogicalDrives();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < 26; i++) {
            if ((logical & (1u << i)) == 0) continue;
            var root = String.Format("{0}:\\", (char)('A' + i));
            uint type = GetDriveType(root);
            if (type != 2 && type != 3 && type != 5) continue;
            var id = Identity(root);
            if (id.Length > 0 && seen.Add(id))
                result.Add(new DataDevice { Id = id, Path = root, Label = "Unità " + root,
                    Internal = InternalDisk(id, type) });
        }
        var name = new StringBuilder(128);
        var find = FindFirstVolume(name, (uint)name.Capacity);
        if (find == new IntPtr(-1)) {
            if (logical == 0) throw new Win32Exception();
            return result;
        }
        try {
            do {
                string id = name.ToString();
                if (seen.Contains(id)) continue;
                string chosen = Paths(id).OrderBy(p => p.Length).FirstOrDefault();
                if (chosen == null) continue;
                uint type = GetDriveType(chosen);
                if (type != 2 && type != 3 && type != 5) continue;
                result.Add(new DataDevice { Id = id, Path = chosen, Label = "Unità " + chosen,
                    Internal = InternalDisk(id, type) });
            } while (FindNextVolume(find, name, (uint)name.Capacity));
        }
        finally { FindVolumeClose(find); }
        return result;
    }
}
