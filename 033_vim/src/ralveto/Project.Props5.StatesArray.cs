/*
 * Keeps a fixed-size set of bits packed into 64-bit words, used to mark which entity ids match. A
 * bit index selects word index >> 6. C# masks the shift count of a long to its low six bits, so 1L
 * << indx picks the bit within that word. Range methods use half-open spans [from, to) and either
 * clamp or reject a to above Count. Whole-array methods combine two arrays word by word. Callers
 * bump Revision after changes, which drives the cached count; IsSetBuffer and the proto converters
 * let other code test and transfer the bits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using vim;

namespace ralveto
{
  public partial class Project
  {
    public partial class Props5
    {
      #region base states
      /// <summary>
      /// Массив битов
      /// </summary>
      public class ArrayStates
      {
        /// <summary>
        /// Номер ревизии,
        /// Ревизия должна быть увеличена при любом изменении какого то бита или размера
        /// </summary>
        public int Revision;

        /// <summary>
        /// The Revision at which cacheCountSetted was computed. IncRevision and DecRevision set it
        /// one behind the new Revision, so the next CachedCountSetted read recomputes.
        /// </summary>
        int countSettedRevision = -1;

        public void IncRevision()
        {
          int r = Revision + 1;
          // If Revision + 1 wraps past int.MaxValue to a negative value, the counter restarts at
          // 0.
          if (r < 0)
            r = 0;
          Revision = r;

          countSettedRevision = Revision - 1;
        }

        public void DecRevision()
        {
          int r = Revision - 1;
          Revision = r;

          countSettedRevision = Revision - 1;
        }

        /// <summary>
        /// Сколько бит установлено
        /// </summary>
        public int CountSetted
        {
          // Counts the range [1, Count), so bit 0 is never included.
          get { return GetCountSetted(1, Count); }
        }

        int cacheCountSetted;

        public int CachedCountSetted
        {
          get
          {
            // The bit setters do not change Revision. The cached count is therefore current only
            // if IncRevision was called after each change.
            if (countSettedRevision == Revision)
              return cacheCountSetted;

            countSettedRevision = Revision;
            cacheCountSetted = CountSetted;

            return cacheCountSetted;
          }
        }

        /// <summary>
        /// Word i holds bits 64*i to 64*i+63, lowest bit first.
        /// </summary>
        long[] bits;

        /// <summary>
        /// Сколько бит
        /// </summary>
        public int Count { get; private set; }

        public void Set(int indx) => Set(indx, true);

        public void Set(int indx, bool value)
        {
          // Indexes at or past Count are ignored; indx must not be negative.
          if (indx >= Count)
            return;

          int countIndx = indx / 64;
          // The shift count of a long is taken modulo 64. For indx 70 this is bit 6 of word 1.
          long mask = (1L << indx);

          if (value)
          {
            bits[countIndx] |= mask;
          }
          else
          {
            bits[countIndx] &= ~mask;
          }
        }

        public void Set(int from, int to)
        {
          // Half-open range [from, to), with to clamped to Count.
          if (to > Count)
            to = Count;

          if (to <= from)
            return;

          if (from + 1 == to)
          {
            uint indx = unchecked((uint) (from >> 6));
            long mask = (1L << from);

            bits[indx] |= mask;

            return;
          }

          uint firstWord = unchecked((uint) (from >> 6));
          uint lastWord = unchecked((uint) (to >> 6));

          if (firstWord == lastWord)
          {
            // Example: from 3 and to 10 in word 0. -1L << 3 keeps bits 3 and up, (1L << 10) - 1
            // keeps bits 0 to 9, and their AND sets bits 3 to 9.
            bits[lastWord] |= (-1L << from) & ((1L << to) - 1);
            return;
          }

          bits[firstWord] |= (-1L << from);
          // When to is a multiple of 64, (1L << to) - 1 is 0 and lastWord is left unchanged. The
          // extra word from the constructor keeps this index in range when to equals Count.
          bits[lastWord] |= ((1L << to) - 1);

          for (int i = (int) (firstWord + 1); i < lastWord; i++)
          {
            bits[i] = -1;
          }
        }

        public void Clear(int from, int to)
        {
          if (to > Count)
            to = Count;

          if (to <= from)
            return;

          if (from + 1 == to)
          {
            uint indx = unchecked((uint) (from >> 6));
            long mask = (1L << from);

            bits[indx] &= ~mask;

            return;
          }

          uint firstWord = unchecked((uint) (from >> 6));
          uint lastWord = unchecked((uint) (to >> 6));

          if (firstWord == lastWord)
          {
            // Keeps the bits below from and the bits at or above to.
            bits[lastWord] &= ((1L << from) - 1) | (-1L << to);
            return;
          }

          bits[firstWord] &= ((1L << from) - 1);
          bits[lastWord] &= (-1L << to);

          for (int i = (int) (firstWord + 1); i < lastWord; i++)
          {
            bits[i] = 0;
          }
        }

        public void Set(int from, int to, bool value)
        {
          if (value)
            Set(from, to);
          else
            Clear(from, to);
        }

        public bool IsSet(int indx)
        {
          if (indx >= Count)
            return false;

          int countIndx = indx / 64;
          long mask = (1L << indx);

          return (bits[countIndx] & mask) != 0;
        }

        public int NextSetBit(int from)
        {
          // Scans upward one bit at a time. When the mask shifts out of the top of a word it
          // becomes 0, and the scan moves to the next word at bit 0.
          int i = from >> 6;

          long mask = (1L << from);

          int bl = bits.Length;

          while (i < bl)
          {
            long word = bits[i];

            do
            {
              if ((word & mask) != 0)
              {
                // Done
                if (from < Count)
                  return from;

                // A set bit at or past Count, such as one flipped by Invert, ends the search with
                // -1.
                return -1;
              }

              mask <<= 1;
              from++;
            } while (mask != 0);

            mask = 1L;
            i++;
          }

          return -1;
        }

        public int PreviousSetBit(int from)
        {
          int i = from >> 6;

          // A start beyond the last word returns -1 instead of clamping.
          if (i >= bits.Length)
            return -1;

          while (i >= 0)
          {
            // Unsigned, so the mask shifts right without sign extension. After bit 0 the mask
            // becomes 0 and from has dropped by 64, so the next lower word starts at bit 63
            // because the shift count wraps.
            ulong word = (ulong) bits[i];

            ulong mask = (1UL << from);

            do
            {
              if ((word & mask) != 0)
              {
                // Done
                if (from < Count)
                  return from;

                return -1;
              }

              mask >>= 1;
              from--;
            } while (mask != 0);

            i--;
          }

          return -1;
        }

        public bool IsAnySet(int from, int to)
        {
          if (to <= from)
            return false;

          // Unlike Set, a to past Count makes the result false instead of being clamped.
          if (to > Count)
            return false;

          uint firstWord = unchecked((uint) (from >> 6));
          uint lastWord = unchecked((uint) (to >> 6));

          if (firstWord == lastWord)
            return ((bits[lastWord] & (-1L << from) & ((1L << to) - 1)) != 0);

          long t0 = bits[firstWord] & (-1L << from);
          long t1 = bits[lastWord] & ((1L << to) - 1);
          long t2 = t0 | t1;

          if (t2 != 0)
            return true;

          for (int i = (int) (firstWord + 1); i < lastWord; i++)
            if (bits[i] != 0)
              return true;

          return false;
        }

        public bool AllAreSet(int from, int to)
        {
          // An empty range counts as not all set.
          if (to <= from)
            return false;

          if (to > Count)
            return false;

          uint firstWord = unchecked((uint) (from >> 6));
          uint lastWord = unchecked((uint) (to >> 6));

          long mask;
          if (firstWord == lastWord)
          {
            mask = (-1L << from) & ((1L << to) - 1);
            return ((bits[lastWord] & mask) == mask);
          }

          mask = (-1L << from);
          if ((bits[firstWord] & mask) != mask)
            return false;

          mask = ((1L << to) - 1);
          if ((bits[lastWord] & mask) != mask)
            return false;

          for (int i = (int) (firstWord + 1); i < lastWord; i++)
            if (bits[i] != -1)
              return false;

          return true;
        }

        /// <summary>
        /// True when every bit set here in [from, to) is also set in other. An empty or
        /// out-of-range span returns true.
        /// </summary>
        public bool IsAllSettedAreOther(ArrayStates other, int from, int to)
        {
          if (to <= from)
            return true;

          if (to > Count)
            return true;

          uint firstWord = (uint) (from >> 6);
          uint lastWord = (uint) (to >> 6);

          long mask1, mask;
          if (firstWord == lastWord)
          {
            mask1 = (-1L << from) & ((1L << to) - 1);
            return ((bits[lastWord] & other.bits[lastWord] & mask1) == (bits[lastWord] & mask1));
          }

          mask1 = (-1L << from);
          if ((bits[firstWord] & other.bits[firstWord] & mask1) != (bits[firstWord] & mask1))
            return false;

          mask = ((1L << to) - 1);
          if ((bits[lastWord] & other.bits[lastWord] & mask) != (bits[lastWord] & mask))
            return false;

          for (int i = (int) (firstWord + 1); i < lastWord; i++)
            if ((bits[i] & other.bits[i]) != bits[i])
              return false;

          return true;
        }

        /// <summary>
        /// Counts the set bits of one word by summing in 2-bit fields, then 4-bit fields, then
        /// folding the two 32-bit halves together, then summing bytes. For example, 0b1011 gives 3.
        /// </summary>
        int countSetted(long a)
        {
          if (a == 0)
            return 0;

          // Shortcuts for an empty word and a full word.
          if (a == -1)
            return 64;

          // Magic numbers
          a -= (a >> 1) & 0x5555555555555555L;
          a = (a & 0x3333333333333333L) + ((a >> 2) & 0x3333333333333333L);

          uint aa = (unchecked((uint) (a >> 32))) + unchecked((uint) a);
          // magic again
          aa = (aa & 0x0f0f0f0fu) + ((aa >> 4) & 0x0f0f0f0fu);
          aa += aa >> 8;
          aa += aa >> 16;

          return (int) (aa & 0x7f);
        }

        public int GetCountSetted(int from, int to)
        {
          if (to > Count)
            to = Count;

          if (to <= from)
            return 0;

          uint firstWord = unchecked((uint) (from >> 6));
          uint lastWord = unchecked((uint) (to >> 6));

          if (firstWord == lastWord)
            return countSetted(bits[lastWord] & (-1L << from) & ((1L << to) - 1));

          int c = countSetted(bits[firstWord] & (-1L << from));
          c += countSetted(bits[lastWord] & ((1L << to) - 1));

          for (int i = (int) (firstWord + 1); i < lastWord; i++)
            c += countSetted(bits[i]);

          return c;
        }

        /// <summary>
        /// Flips every word, including the bits past Count in the last word. The Count checks in
        /// IsSet and the clamp in GetCountSetted keep those bits out of results.
        /// </summary>
        public void Invert()
        {
          int l = bits.Length;
          for (int i = 0; i < l; i++)
            bits[i] = ~bits[i];
        }

        public void Reset()
        {
          int l = bits.Length;
          for (int i = 0; i < l; i++)
            bits[i] = 0;
        }

        public void Set()
        {
          int l = bits.Length;
          for (int i = 0; i < l; i++)
            bits[i] = -1L;
        }

        /// <summary>
        /// These word-by-word methods run over this array's length, so other must have at least as
        /// many words.
        /// </summary>
        public void XOR(ArrayStates other)
        {
          int l = bits.Length;
          for (int i = 0; i < l; i++)
            bits[i] ^= other.bits[i];
        }

        public void OR(ArrayStates other)
        {
          int l = bits.Length;
          for (int i = 0; i < l; i++)
            bits[i] |= other.bits[i];
        }

        public void AND(ArrayStates other)
        {
          int l = bits.Length;
          for (int i = 0; i < l; i++)
            bits[i] &= other.bits[i];
        }

        /// <summary>
        /// Clears each bit that is also set in other, leaving this AND NOT other. For words 0b1100
        /// and 0b1010 the result is 0b0100.
        /// </summary>
        public void AND_XOR(ArrayStates other)
        {
          int l = bits.Length;
          for (int i = 0; i < l; i++)
          {
            long a = bits[i];
            bits[i] ^= a & other.bits[i];
          }
        }

        /// <summary>
        /// Copies the words only; Count and Revision stay as they were.
        /// </summary>
        public void Set(ArrayStates other)
        {
          int l = bits.Length;
          for (int i = 0; i < l; i++)
            bits[i] = other.bits[i];
        }

        public ArrayStates(int count)
        {
          // A count below 1 becomes 1.
          if (count < 1)
            count = 1;

          Count = count;

          uint indx = (uint) (count >> 6);

          // Allocates one word more than count / 64. Count 64 gives 2 words, so index to >> 6 with
          // to equal to Count is always valid.
          bits = new long[indx + 1];
        }

        public ArrayStates(ArrayStates states)
        {
          Count = states.Count;
          // Revision is copied, but countSettedRevision starts at -1, so the copy computes its own
          // cached count.
          Revision = states.Revision;

          bits = new long[states.bits.Length];
          states.bits.CopyTo(bits, 0);
        }

        public static vim.ArrayStates ConvertToProto(ArrayStates states, int idInFactory = 0)
        {
          if (states != null)
          {
            return new vim.ArrayStates()
            {
              Count = states.Count,
              Bits = new System.Collections.Generic.List<long>(states.bits),
              IdInFactory = idInFactory,
            };
          }

          // A null array becomes a proto with Count 0 and no bits.
          return new vim.ArrayStates()
          {
            Count = 0,
          };
        }

        public static Project.Props5.ArrayStates ConvertFromProto(vim.ArrayStates proto)
        {
          if (proto == null) return null;

          return new Project.Props5.ArrayStates(proto);
        }

        ArrayStates(vim.ArrayStates proto)
        {
          // Revision stays 0, and the word count comes from the proto's Bits rather than from
          // Count.
          Count = proto.Count;
          bits = new long[proto.Bits.Count];
          proto.Bits.CopyTo(bits, 0);
        }

        /// <summary>
        /// Used in a search "foreach" loop
        /// </summary>
        public struct IsSetBuffer
        {
          /// <summary>
          /// Hold the word index and bit mask of the last index passed to IsSet(int), so
          /// IsSet(ArrayStates) can test that same position in another array without recomputing
          /// them.
          /// </summary>
          int i;
          long mask;
          bool enable;

          ArrayStates states;

          /// <summary>
          /// Used in a search "foreach" loop
          /// </summary>
          public bool IsSet(int indx)
          {
            if (indx >= states.Count)
            {
              // With enable false, the following IsSet(other) returns false for an index past
              // Count.
              enable = false;
              return false;
            }

            enable = true;
            i = indx / 64;
            mask = (1L << indx);

            return (states.bits[i] & mask) != 0;
          }

          /// <summary>
          /// Used in a search "foreach" loop
          /// </summary>
          public bool IsSet(ArrayStates other)
          {
            if (!enable)
              return false;

            // other needs at least i + 1 words, which holds for arrays built by the int
            // constructor with the same count.
            return (other.bits[i] & mask) != 0;
          }

          public IsSetBuffer(ArrayStates states)
          {
            i = 0;
            mask = 0;
            enable = false;

            this.states = states;
          }
        }
      }
      #endregion
    }
  }

}
