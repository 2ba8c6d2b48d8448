/*
 * A sqlite-net row that stores a grid system name plus grid and level collections, with the
 * collections persisted as byte blobs in columns "grids" and "levels". The object-valued
 * properties are marked Ignore, and the blob properties convert on access: reading a blob
 * serializes the current collection, and writing one deserializes into it. A null collection is
 * stored as a null blob.
 */
using SQLite;
using vim;

namespace ralveto.db
{
    public class LevelGridData
    {
        public string grid_system_name { get; set; }
        [SerializedToBytes(typeof(LevelGridData), nameof(SerializeGridsProperty),
                           nameof(DeserializeGridsProperty))]
        [Ignore] public GridDefCollection grids { get; set; }
        // The served sqlite-net has no SerializedToBytes: these blob columns run the converters.
        [Column("grids")] public byte[] grids_blob { get => SerializeGridsProperty(this); set => DeserializeGridsProperty(this, value); }

        [SerializedToBytes(typeof(LevelGridData), nameof(SerializeLevelsProperty),
                           nameof(DeserializeLevelProperty))]
        [Ignore] public LevelDefCollection levels { get; set; }
        [Column("levels")] public byte[] levels_blob { get => SerializeLevelsProperty(this); set => DeserializeLevelProperty(this, value); }

        static byte[] SerializeGridsProperty(LevelGridData data)
        {
            if (data.grids != null)
            {
                return GridDefCollection.SerializeToBytes(data.grids);
            }

            return null;
        }

        /// <summary>
        /// A null blob leaves whatever grids already held in place rather than clearing it.
        /// </summary>
        static void DeserializeGridsProperty(LevelGridData data, byte[] bytesData)
        {
            if (bytesData != null)
            {
                data.grids = GridDefCollection.Deserialize(bytesData);
            }
        }

        static byte[] SerializeLevelsProperty(LevelGridData data)
        {
            if (data.levels != null)
            {
                return LevelDefCollection.SerializeToBytes(data.levels);
            }

            return null;
        }

        static void DeserializeLevelProperty(LevelGridData data, byte[] bytesData)
        {
            if (bytesData != null)
            {
                data.levels = LevelDefCollection.Deserialize(bytesData);
            }
        }
    }
}
