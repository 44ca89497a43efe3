using System;
using System.Collections.Generic;
using System.Linq;

// Confronto puro, senza Windows né stato processo globale. Al primo scan i
// dischi interni già presenti non vengono offerti; le unità nuove o spostate
// su un altro percorso entrano in coda una sola volta. Le identità svanite
// sono segnate come rimosse.
sealed class AttachmentList {
    readonly Dictionary<string, DataDevice> present = new Dictionary<string, DataDevice>(
        StringComparer.OrdinalIgnoreCase);
    readonly Queue<DataDevice> waiting = new Queue<DataDevice>();
    bool initialized;

    internal IEnumerable<DataDevice> Available { get { return present.Values.Where(d => d.CanOffer && !d.Removed); } }

    internal void Update(IEnumerable<DataDevice> items) {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in items) {
            if (!seen.Add(item.Id)) continue;
            DataDevice old;
            if (present.TryGetValue(item.Id, out old)) {
                if (String.Equals(old.Path, item.Path, StringComparison.OrdinalIgnoreCase)) continue;
                old.Removed = true;
            }
            present[item.Id] = item;
            item.CanOffer = initialized || !item.Internal;
            if (item.CanOffer) waiting.Enqueue(item);
        }
        foreach (string id in present.Keys.Where(k => !seen.Contains(k)).ToArray()) {
            present[id].Removed = true; present.Remove(id);
        }
        initialized = true;
    }
    internal void Unplug(int mask) {
        foreach (var item in present.Values.ToArray()) {
            if (String.IsNullOrEmpty(item.Path) || item.Path.Length != 3) continue;
            int index = Char.ToUpperInvariant(item.Path[0]) - 'A';
            if (index >= 0 && index < 26 && (mask & (1 << index)) != 0) {
                item.Removed = true; present.Remove(item.Id);
            }
        }
    }
    internal DataDevice Next() {
        while (waiting.Count > 0) {
            var item = waiting.Dequeue();
            if (item.Removed || item.PromptHandled) continue;
            item.PromptHandled = true; return item;
        }
        return null;
    }
}
