using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

internal static class QuickMedia
{
    private static readonly HashSet<string> active = Extensions(".ps1 .psm1 .bat .cmd .js .jse .vbs .vbe .wsf .wsh .hta .lnk .url .scf .reg .pif");
    private static readonly HashSet<string> programs = Extensions(".exe .dll .com .scr .msi .msp .sys .drv .efi .cpl .jar .apk .docm .xlsm .pptm .xlam .dotm");
    private static readonly HashSet<string> small = Extensions(".txt .inf .ini .htm .html .rtf .pdf .xml");
    internal const int MaxFiles = 128;
    internal const int MaxEntries = 2048;
    internal const int MaxFolders = 32;
    internal const int MaxDepth = 2;
    internal const long MaxFileBytes = 16777216L;
    internal const long MaxBytes = 67108864L;
    internal const string Scope = "Controllo mirato della radice e dei primi due livelli di cartelle. Priorità ad avvio automatico, script, collegamenti ed eseguibili. Archivi e file oltre 16 MiB sono riservati all’approfondita.";

    private static HashSet<string> Extensions(string values)
    {
        return new HashSet<string>(values.Split(' '), StringComparer.OrdinalIgnoreCase);
    }

    private static int Priority(string name)
    {
        if (String.Equals(name, "autorun.inf", StringComparison.OrdinalIgnoreCase)) return 0;
        string ext = Path.GetExtension(name);
        if (active.Contains(ext)) return 1;
        if (programs.Contains(ext)) return 2;
        if (!small.Contains(ext)) return -1;
        return 3;
    }

    internal static bool ReadError(Exception ex)
    {
        return ex is IOException || ex is UnauthorizedAccessException || ex is COMException;
    }

    internal static List<T> Select<T>(T root, Func<T, IEnumerable<T>> children,
        Func<T, bool> isFolder, Func<T, string> nameOf, Func<T, long> sizeOf,
        Func<T, bool> skip, Func<bool> cancel, out int errors)
    {
        errors = 0;
        var queue = new Queue<KeyValuePair<T, int>>();
        queue.Enqueue(new KeyValuePair<T, int>(root, 0));
        var candidates = new List<Tuple<T, int, long>>();
        int folders = 1, inspected = 0;
        while (queue.Count > 0 && inspected < MaxEntries)
        {
            if (cancel()) throw new OperationCanceledException();
            var folder = queue.Dequeue();
            try
            {
                foreach (T entry in children(folder.Key))
                {
                    if (cancel()) throw new OperationCanceledException();
                    if (++inspected > MaxEntries) break;
                    try
                    {
                        if (skip(entry)) continue;
                        if (isFolder(entry))
                        {
                            if (folder.Value < MaxDepth && folders < MaxFolders)
                            {
                                queue.Enqueue(new KeyValuePair<T, int>(entry, folder.Value + 1));
                                folders++;
                            }
                            continue;
                        }
                        int priority = Priority(nameOf(entry));
                        if (priority < 0) continue;
                        long size = sizeOf(entry);
                        if (size < 0) continue;
                        if (size <= (priority == 3 ? 65536L : MaxFileBytes))
                            candidates.Add(Tuple.Create(entry, priority, size));
                    }
                    catch (Exception ex) when (ReadError(ex)) { errors++; }
                }
            }
            catch (Exception ex) when (ReadError(ex)) { errors++; }
        }

        var selected = new List<T>();
        long remaining = MaxBytes;
        foreach (var item in candidates.OrderBy(c => c.Item2))
        {
            if (item.Item3 > remaining) continue;
            remaining -= item.Item3;
            selected.Add(item.Item1);
            if (selected.Count == MaxFiles) break;
        }
        return selected;
    }
}
