using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

internal static class RestartSessions
{
    private static string StateFile
    {
        get
        {
            return Path.Combine(App.Profile, "interfaccia-prima-aggiornamento-" +
                System.Diagnostics.Process.GetCurrentProcess().SessionId + ".txt");
        }
    }

    internal static void Remember(bool visible)
    {
        App.Save(StateFile, visible ? "visibile" : "tray");
    }

    internal static bool StartHidden()
    {
        string state = App.Read(StateFile, "visibile").Trim();
        if (File.Exists(StateFile)) File.Delete(StateFile);
        return state == "tray";
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Session { internal int Id; internal IntPtr Station; internal int State; }

    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool WTSEnumerateSessions(IntPtr server, uint reserved, uint version, out IntPtr rows, out int count);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);

    private static List<int> Active()
    {
        IntPtr rows;
        int count;
        if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out rows, out count)) throw new Win32Exception();
        var result = new List<int>();
        int size = Marshal.SizeOf(typeof(Session));
        try
        {
            for (int i = 0; i < count; i++)
            {
                Session row = (Session)Marshal.PtrToStructure(IntPtr.Add(rows, i * size), typeof(Session));
                if (row.Id != 0 && row.State == 0) result.Add(row.Id);
            }
        }
        finally { WTSFreeMemory(rows); }
        return result;
    }

    private static object Call(object com, string name, params object[] args)
    {
        return com.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null, com, args);
    }

    internal static void Launch(string taskName)
    {
        object service = null, folder = null, task = null;
        try
        {
            List<int> sessions = Active();
            if (sessions.Count == 0) return;
            Type type = Type.GetTypeFromProgID("Schedule.Service", true);
            service = Activator.CreateInstance(type);
            Call(service, "Connect", Type.Missing, Type.Missing, Type.Missing, Type.Missing);
            folder = Call(service, "GetFolder", "\\");
            task = Call(folder, "GetTask", taskName);
            foreach (int id in sessions)
            {
                object running = Call(task, "RunEx", null, 4, id, null);
                if (running != null) Marshal.FinalReleaseComObject(running);
            }
        }
        finally
        {
            if (task != null) Marshal.FinalReleaseComObject(task);
            if (folder != null) Marshal.FinalReleaseComObject(folder);
            if (service != null) Marshal.FinalReleaseComObject(service);
        }
    }
}
