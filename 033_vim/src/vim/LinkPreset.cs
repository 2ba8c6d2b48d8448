/*
 * Holds the hand-written part of a link preset: creating its identity, copying name and storage,
 * and decoding the storage blob into identifiers of linked parts.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using Microsoft.IO;
using SilentOrbit.ProtocolBuffers;
using static ralveto.Project;

namespace vim
{
    public partial class LinkPreset
    {
        public Guid GUID { get; internal set; }

        public object Cache { get; set; }

        /// <summary>
        /// Keeps guid in step with the new GUID, so the next serialization carries it.
        /// </summary>
        internal void AssignNewGuid()
        {
            GUID = Guid.NewGuid();
            update_guid();
        }

        public LinkPreset(string name)
        {
            GUID = Guid.NewGuid();
            update_guid();
            Name = name;
        }

        /// <summary>
        /// Copies content only: GUID stays, and storage is shared by reference with other, not
        /// cloned.
        /// </summary>
        internal void set(LinkPreset other)
        {
            Name = other.Name;
            storage = other.storage;
        }


        internal LinkPreset() { }

        public unsafe List<string> GetLinksExternalUuids()
        {
            List<string> links = null;
            if (storage != null)
            {
                var savedHeads = SavedHeadsLoaded.Deserialize(storage);
                // The result stays null unless storage is present, format is 0, all is false and
                // the inner storage is set.
                if (savedHeads.format == 0)
                {
                    if (!savedHeads.all && savedHeads.storage != null)
                    {
                        // Integer division ignores trailing bytes that don't fill a whole struct.
                        // fixed pins the array so the pointer cast stays valid while reading.
                        var count = savedHeads.storage.Length / sizeof(PermanentInstanceCadPartId);
                        links = new List<string>(count);
                        fixed (byte* data = savedHeads.storage)
                        {
                            for (int i = 0; i < count; i++)
                            {
                                PermanentInstanceCadPartId h = ((PermanentInstanceCadPartId*)data)[i];
                                links.Add(h.sceneBindUniqueId.ToString());
                            }
                        }
                    }
                }
            }
            return links;
        }
    }
}
