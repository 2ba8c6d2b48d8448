/*
 * Pools bit arrays for reuse and defines the identifiers used for entities. PoolArrayStates hands
 * out arrays of its fixed bit count, reusing arrays returned with Put after clearing them.
 * EntityID pairs a factory id with an id inside that factory, with Empty and Invalid as sentinels.
 * EntityIdNamed adds a name, so the empty id and the all-models entry differ only by that name.
 */
using amazon.lib;
using SQLite;
using System;
using System.Collections.Generic;

using ralveto.db;

namespace ralveto
{
  public partial class Project : IDisposable
  {
    public partial class Props5
    {
      public class PoolArrayStates
      {
        int count;

        public int BitsCount
        {
          get
          {
            return count;
          }
        }

        List<ArrayStates> list = new List<ArrayStates>();

        public ArrayStates Get()
        {
          int l = list.Count;
          if (l > 0)
          {
            // Takes the most recently returned array and clears its bits before reuse; its
            // Revision is left as it was.
            var r = list[l - 1];
            list.RemoveAt(l - 1);
            r.Reset();
            return r;
          }

          return new ArrayStates(count);
        }

        public void Put(ArrayStates array)
        {
          // There is no size check, so an array of another size stored here would later come back
          // from Get.
          list.Add(array);
        }

        public void Reset()
        {
          // Drops the pooled arrays; arrays already handed out are unaffected.
          list.Clear();
        }

        public int Size
        {
          get
          {
            return list.Count;
          }
        }

        public PoolArrayStates(int count)
        {
          this.count = count;
        }
      }

      public struct EntityID : IEquatable<EntityID>
      {
        int factory_id;
        int id_in_factory;

        public int FactoryId
        {
          get
          {
            return factory_id;
          }
        }

        public int IdInFactory
        {
          get
          {
            return id_in_factory;
          }
        }

        public bool IsEmpty
        {
          get
          {
            // Empty is the pair (0, 0).
            return factory_id == 0 && id_in_factory == 0;
          }
        }

        public bool IsValid
        {
          get
          {
            // Empty counts as valid; Invalid, the pair (-1, -1), does not.
            return factory_id >= 0 && id_in_factory >= 0;
          }
        }

        public bool Equals(EntityID other)
        {
          return other.factory_id == factory_id && other.id_in_factory == id_in_factory;
        }

        public override int GetHashCode()
        {
          unchecked
          {
            // FNV-1 style mixing: start from the FNV offset basis 2166136261 read as a signed int,
            // then for each field multiply by the FNV prime and XOR the field in.
            int hash = -2128831035;
            hash = (hash * 16777619) ^ factory_id;
            hash = (hash * 16777619) ^ id_in_factory;
            return hash;
          }
        }

        public EntityID(int factory_id, int id_in_factory, int dbg_right = 0)
        {
          this.factory_id = factory_id;
          this.id_in_factory = id_in_factory;
        }

        public override string ToString()
        {
          return string.Format("{0}:{1}", factory_id, id_in_factory);
        }

        public static readonly EntityID Empty = new EntityID(0, 0);
        public static readonly EntityID Invalid = new EntityID(-1, -1);
      }

      public struct EntityIdNamed : IEquatable<EntityIdNamed>
      {
        const string All_MODELS_TITLE = "All models";

        public EntityID EntityId { get; private set; }

        public string Name { get; private set; }

        public EntityIdNamed(EntityID EntityId, string Name)
          : this()
        {
          this.EntityId = EntityId;
          this.Name = Name;
        }

        public bool Equals(EntityIdNamed other)
        {
          // Name takes part in equality, so Empty and AllModels, which share EntityID.Empty,
          // compare unequal.
          return other.EntityId.Equals(EntityId) && string.Equals(other.Name, Name);
        }

        public bool IsEmpty
        {
          get
          {
            return Equals(Empty);
          }
        }

        public bool IsAllModels
        {
          get
          {
            return Equals(AllModels);
          }
        }

        // One linked model is chosen: neither none nor all models.
        public bool IsLinkedModelConfigured() => !IsEmpty && !IsAllModels;

        public static readonly EntityIdNamed Empty = new EntityIdNamed(EntityID.Empty, null);
        /// <summary>
        /// Differs from Empty only by its name, so IsAllModels and IsEmpty never both hold.
        /// </summary>
        public static readonly EntityIdNamed AllModels = new EntityIdNamed(EntityID.Empty, All_MODELS_TITLE);
      }
    }
  }
}
