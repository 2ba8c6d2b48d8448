/*
 * Stashes text per marker in memory and up to two attachment lists serialized into project prefs,
 * so a marker's content can be put aside with Save and taken back once with Load, which removes
 * what it returns. MarkersStash passes attachments to PacksContainer, whose fixed slots each hold
 * a PackedAttachments that writes its list through DataStream under a key built from the slot
 * index. Nested calls share one change batch through a lock counter, and OnStashedAttahmentChanged
 * fires once per distinct marker GUID when the outermost batch ends. Project unload and project
 * load both clear all stashed data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Pool;
using ralveto;
using vim;

public class MarkersStash 
{
    public static MarkersStash Instance => aux.LSingleton<MarkersStash>.Instance;

    public MarkersStash()
    {
        LoadedProject.OnProjectWillUnloaded += (_,_) => ClearData();
        ProjectOpener.Instance.AfterLoad += (_, _) => ClearData();
        // packs has not been created yet at this point, so this clear only empties the text map.
        if(LoadedProject.Instance != null)
        {
            ClearData();
        }
        
        packs = new PacksContainer();
        // Slot fills, evictions and removals report their GUIDs into whichever change batch is
        // open.
        packs.OnChanged += AddChangedMarker;
    }

    private PacksContainer packs;
    /// <summary>
    /// Text per marker GUID; Load takes the entry out, so each saved text is returned once.
    /// </summary>
    private Dictionary<Guid, string> markerId2Data = new Dictionary<Guid, string>();

    public event Action<Guid> OnStashedAttahmentChanged;

    /// <summary>
    /// Null while no batch is open.
    /// </summary>
    private ChangeEvent changeEventData;

    /// <summary>
    /// Batches nest: Save opens one, SaveAttachments opens a second, packs.Add reports GUIDs into
    /// it, and the events only fire after the outer EndCollectChanges, once per GUID because
    /// Changed is a set.
    /// </summary>
    public void Save(vim.Marker m, string text, List<Attach> attaches)
    {
        StartCollectChanges();
        markerId2Data[m.GUID] = text;
        SaveAttachments(m, attaches);
        AddChangedMarker(m.GUID);
        EndCollectChanges();
    }

    /// <summary>
    /// Text comes back null when none was saved, and Attaches comes back null when no pack exists;
    /// both stores are emptied for this marker.
    /// </summary>
    public Data Load(vim.Marker m)
    {
        StartCollectChanges();
        if (markerId2Data.TryGetValue(m.GUID, out string text))
        {
            markerId2Data.Remove(m.GUID);
        }
        var attaches = LoadAttachments(m);
        AddChangedMarker(m.GUID);
        EndCollectChanges();
        return new Data(text, attaches);
    }

    /// <summary>
    /// Drops only the text; any attachment pack for the marker stays in its slot.
    /// </summary>
    public void ClearSavedData(vim.Marker m)
    {
        markerId2Data.Remove(m.GUID);
    }

    public bool HasAttachment(Guid markerGUID)
    {
        if (packs.Get(markerGUID) != null)
            return true;

        return markerId2Data.TryGetValue(markerGUID, out string text) && !string.IsNullOrEmpty(text);
    }
    private void SaveAttachments(vim.Marker m, List<Attach> attaches)
    {
        // A null or empty list creates no pack, so an earlier pack for the same marker is left as
        // it was.
        if(attaches?.Count > 0)
        {
            StartCollectChanges();
            packs.Add(m.GUID, attaches);
            EndCollectChanges();
        }
    }
    private List<Attach> LoadAttachments(vim.Marker m)
    {
        var g = m.GUID;
        var pack = packs.Get(g);
        if (pack == null)
        {
            return null;
        }
        StartCollectChanges();
        var res = pack.LoadAttaches();
        // Remove also deletes the prefs key, so the attachments are handed out only once.
        packs.Remove(g);
        EndCollectChanges();
        return res;
    }
    /// <summary>
    /// Each call must be paired with EndCollectChanges; Lockers counts the open nesting levels.
    /// </summary>
    private void StartCollectChanges()
    {
        if (changeEventData == null)
        {
            changeEventData = new ChangeEvent();
        }
        changeEventData.Lockers++;
    }

    private void AddChangedMarker(Guid guid)
    {
        // When no batch is open, this opens one that is only flushed by a later EndCollectChanges.
        if (changeEventData == null)
        {
            StartCollectChanges();
        }
        changeEventData.Changed.Add(guid);
    }

    private void EndCollectChanges()
    {
        if (changeEventData == null)
        {
            return;
        }
        changeEventData.Lockers--;
        // With Lockers at 2, the first End leaves 1 and fires nothing; the second leaves 0 and
        // fires an event for each GUID that was collected.
        if (changeEventData.Lockers <= 0)
        {
            foreach(var g in changeEventData.Changed)
            {
                OnStashedAttahmentChanged?.Invoke(g);
            }
            // Returns the pooled set, so Changed must not be used after this.
            changeEventData.Dispose();
            changeEventData = null;
        }
    }

    private void ClearData()
    {
        // The null check covers the call from the constructor, which runs before packs is
        // assigned.
        packs?.Clear();
        markerId2Data.Clear();
    }
    public class PackedAttachments
    {
        private const string SaveKeyPrefix = "ChatAttachments_Temp";

        public Guid MarkerGUID;
        public DateTime CreatedAt;
        
        /// <summary>
        /// The key depends on the slot index, not the marker, so a new pack in the same slot
        /// overwrites the previous bytes.
        /// </summary>
        private string SaveKey;

        public PackedAttachments(Guid markerGuid, List<Attach> attaches, int index)
        {
            SaveKey = GetSaveKey(index);
            MarkerGUID = markerGuid;
            // PacksContainer.Add evicts the pack with the oldest CreatedAt when every slot is
            // taken.
            CreatedAt = DateTime.Now;
            SaveAttachments(attaches);
        }
        
        public void ClearData()
        {
            LoadedProject.Instance.DeletePrefsKey(SaveKey);
        }
        public List<Attach> LoadAttaches()
        {
            var res = new List<Attach>();
            // Missing prefs bytes make HasDataToRead false and yield an empty list; attachments
            // that unpack to null are skipped.
            var stream = DataStream.CreateToRead(LoadedProject.Instance.GetPrefsBytes(SaveKey));
            while (stream.HasDataToRead)
            {
                var a = Attach.Unpack(stream);
                if(a != null)
                {
                    res.Add(a);
                }
            }
            return res;
        }
        private void SaveAttachments(List<Attach> attaches)
        {
            // Packed attachments are concatenated with no count, so the reader loops until the
            // bytes run out.
            var stream = DataStream.CreateToWrite();
            foreach (var a in attaches)
            {
                a.Pack(stream);
            }
            LoadedProject.Instance.SetPrefsBytes(SaveKey, stream.GetBytesToWrite());
        }
        public static string GetSaveKey(int index)
        {
            return $"{SaveKeyPrefix}_{index}";
        }
        public static void ClearData(int index)
        {
            LoadedProject.Instance.DeletePrefsKey(GetSaveKey(index));
        }
    }

    /// <summary>
    /// An instance is either for writing or for reading, depending on which factory created it;
    /// writes on a reader log an error and do nothing.
    /// </summary>
    public class DataStream
    {
        private List<byte> bytesToWrite;
        private byte[] bytesToRead;
        private int readIndex;


        public bool HasDataToRead => bytesToRead != null && readIndex < bytesToRead.Length;


        public byte[] GetBytesToWrite()
        {
            return bytesToWrite.ToArray();
        }
        public void Write(byte b)
        {
            if (!CanWrite())
                return;
            bytesToWrite.Add(b);
        }
        public void Write(int value)
        {
            if (!CanWrite())
                return;
            // Four bytes in BitConverter's platform byte order, which ReadInt reverses.
            bytesToWrite.AddRange(BitConverter.GetBytes(value));
        }
        public void Write(string value)
        {
            if (!CanWrite())
                return;
            var bytes = Encoding.UTF8.GetBytes(value);
            // A length prefix counts bytes, not characters: "héllo" writes 6 and then six bytes,
            // because é takes two bytes in UTF-8.
            Write(bytes.Length);
            bytesToWrite.AddRange(bytes);
        }
        public void Write(Stream stream)
        {
            if (!CanWrite())
                return;
            // Copies the whole stream from position 0 with no length prefix, so the reader has to
            // know the byte count from elsewhere.
            var bytes = new byte[stream.Length];
            stream.Position = 0;
            stream.Read(bytes, 0, bytes.Length);
            bytesToWrite.AddRange(bytes);
        }
        public void Write(bool value)
        {
            if (!CanWrite())
                return;
            bytesToWrite.Add(value ? (byte)1 : (byte)0);
        }
        private bool CanWrite()
        {
            var res = this.bytesToWrite != null;
            if (!res)
            {
                Debug.LogError("Can't write to stream");
            }
            return res;
        }

        private Attach ReadAttach()
        {
            return Attach.Unpack(this);
        }
        public int ReadInt()
        {
            // With fewer than four bytes left, this returns 0 and the read position does not move.
            var bytes = GetBytes(4);
            if (bytes == null)
            {
                return 0;
            }
            return BitConverter.ToInt32(bytes, 0);
        }
        public string ReadStr()
        {
            var count = ReadInt();
            // A zero length maps back to an empty string, matching what Write stores for "".
            if (count == 0)
            {
                return string.Empty;
            }
            var bytes = GetBytes(count);
            return Encoding.UTF8.GetString(bytes);
        }
        public byte ReadByte()
        {
            // There is no bounds check here; callers check HasDataToRead first.
            return bytesToRead[readIndex++];
        }
        public bool ReadBool()
        {
            return ReadByte() == 1;
        }
        public byte[] GetBytes(int count)
        {
            // With 10 bytes and readIndex 8, a request for 4 gives 12 > 10, so it returns null and
            // the read position does not move.
            if (readIndex + count > bytesToRead.Length)
                return null;

            var bytes = new byte[count];
            for (int b = readIndex, index = 0; b < readIndex + count; b++, index++)
            {
                bytes[index] = bytesToRead[b];
            }
            readIndex += count;
            return bytes;
        }
        public static DataStream CreateToWrite()
        {
            return new DataStream() { bytesToWrite = new List<byte>() };
        }
        public static DataStream CreateToRead(byte[] bytes)
        {
            return new DataStream() { bytesToRead = bytes };
        }
    }
    public struct Data 
    {
        public string Text;
        public List<Attach> Attaches;

        public Data(string text, List<Attach> attaches)
        {
            Text = text;
            Attaches = attaches;
        }
    }

    private class ChangeEvent : IDisposable
    {
        public HashSet<Guid> Changed;
        public int Lockers;

        private IDisposable changedDisposer;

        public ChangeEvent()
        {
            // CollectionPool hands out a reused set, and the returned handle gives it back on
            // Dispose.
            changedDisposer = CollectionPool<HashSet<Guid>, Guid>.Get(out Changed);
        }

        public void Dispose()
        {
            changedDisposer?.Dispose();
        }
    }

    public class PacksContainer
    {
        /// <summary>
        /// Only two attachment packs exist at once; a third marker evicts the oldest.
        /// </summary>
        private const int maxCapacity = 2;

        private PackedAttachments[] packs;

        public event Action<Guid> OnChanged;

        public PacksContainer()
        {
            packs = new PackedAttachments[maxCapacity];
        }

        public PackedAttachments Get(Guid markerGUID)
        {
            for (int i = 0; i < packs.Length; i++)
            {
                if (packs[i] != null && packs[i].MarkerGUID == markerGUID) return packs[i];
            }
            return null;
        }

        public void Add(Guid markerGUID, List<Attach> attaches)
        {
            int freeIndex = -1;
            int leastRecentlyUse = -1;
            // Starting at the current time makes any pack created before this call a candidate for
            // eviction.
            var leastRecentTime = DateTime.Now;
            for (int i = 0; i < packs.Length; i++)
            {
                var p = packs[i];
                if (p == null)
                {
                    if (freeIndex == -1)
                        freeIndex = i;
                }
                else if (p.CreatedAt < leastRecentTime)
                {
                    leastRecentlyUse = i;
                    leastRecentTime = p.CreatedAt;
                }
                // The same marker reuses its slot and key without raising OnChanged; Save reports
                // the GUID itself.
                if (p != null && p.MarkerGUID == markerGUID)
                {
                    packs[i] = new PackedAttachments(markerGUID, attaches, i);
                    return;
                }
            }

            if (freeIndex > -1)
            {
                packs[freeIndex] = new PackedAttachments(markerGUID, attaches, freeIndex);
                OnChanged?.Invoke(markerGUID);
                return;
            }
            // The new pack takes the evicted slot's index and so overwrites its prefs key, and
            // both GUIDs are reported.
            if(leastRecentlyUse > -1)
            {
                var prevMarkGuid = packs[leastRecentlyUse].MarkerGUID;
                packs[leastRecentlyUse] = new PackedAttachments(markerGUID, attaches, leastRecentlyUse);
                OnChanged?.Invoke(prevMarkGuid);
                OnChanged?.Invoke(markerGUID);
                return;
            }
            // Reached only when all slots are full and no pack's CreatedAt is earlier than the
            // current time.
            Debug.LogError("Can't get index to save");
        }
        

        public void Remove(Guid markerGUID)
        {
            for (int i = 0; i < packs.Length; i++)
            {
                var p = packs[i];
                if (p != null && p.MarkerGUID == markerGUID)
                {
                    p.ClearData();
                    packs[i] = null;
                    OnChanged?.Invoke(markerGUID);
                    return;
                }
            }
        }

        /// <summary>
        /// Deletes the prefs key for every index, including empty slots, and raises no OnChanged.
        /// </summary>
        public void Clear()
        {
            for (int i = 0; i < packs.Length; i++)
            {
                packs[i] = null;
                PackedAttachments.ClearData(i);
            }
        }
    }
}
