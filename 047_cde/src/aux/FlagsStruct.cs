/*
 * Holds fixed-size sets of boolean flags set by index and reduced to one evented boolean. The
 * Flags subclasses keep a list and compute AND, OR or none-true on each read, caching the result
 * only to detect changes in Set; FlagsAllTrueStruct packs up to 32 flags into the bits of an int.
 * PredicateProp turns an evented property into a boolean through a predicate.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace aux
{
    public abstract class  Flags : IGetEventedProperty<bool>
    {
        private readonly List<bool> internalFlags;
        private bool cachedValue;

        public IReadOnlyList<bool> flags => internalFlags;
        /// <summary>
        /// Recomputed by the subclass on each read, not taken from cachedValue.
        /// </summary>
        public abstract bool Value { get; }

        public event Action<bool> OnChanged;

        /// <summary>
        /// cachedValue is initialised from Value once every flag is set to false.
        /// </summary>
        protected Flags(int count)
        {
            internalFlags = new List<bool>(count);
            for (int i = 0; i < count; i++)
            {
                internalFlags.Add(false);
            }
            // The subclass's Value runs here during base construction; it only reads
            // internalFlags, which is already filled.
            cachedValue = Value;
        }
        
        protected Flags(params bool[] list)
        {
            internalFlags = new List<bool>(list);
            cachedValue = Value;
        }

        /// <summary>
        /// Out-of-range indexes are logged and ignored. A silent call still updates cachedValue, so
        /// a later Set compares against the silently set state and never reports it.
        /// </summary>
        public void Set(int flagIndex, bool flag, bool silent = false)
        {
            if (flagIndex >= 0 && flagIndex < internalFlags.Count)
            {
                bool prevState = cachedValue;
                internalFlags[flagIndex] = flag;
                cachedValue = Value;
                
                if(!silent && prevState != cachedValue)
                    OnChanged?.Invoke(cachedValue);
                
            }
            else
            {
                Debug.LogError("flag out of range " + flagIndex + " " + internalFlags.Count);
            }
        }
    
        public bool Get(int flagNum)
        {
            if (flagNum >= 0 && flagNum < internalFlags.Count)
            {
                return internalFlags[flagNum];
            }
            else
            {
                Debug.LogError("flag out of range " + flagNum + " " + internalFlags.Count);
                return false;
            }
        }
    }
    
    public class FlagsAllTrue : Flags
    {
        public FlagsAllTrue(int count) : base(count) { }
        public FlagsAllTrue(params bool[] list) : base(list) { }

        public override bool Value
        {
            get
            {
                for (int i = 0, count = flags.Count; i < count; i++)
                {
                    if (!flags[i])
                        return false;
                }
    
                return true;
            }
        }
    }
    
    public class FlagsAnyTrue : Flags
    {
        public FlagsAnyTrue(int count) : base(count) { }
        public FlagsAnyTrue(params bool[] list): base(list) { }
        public override bool Value
        {
            get
            {
                for (int i = 0, count = flags.Count; i < count; i++)
                {
                    if (flags[i])
                        return true;
                }

                return false;
            }
        }
    }

    public class FlagsAllFalse : Flags
    {
        public FlagsAllFalse(int count) : base(count) { }
        public FlagsAllFalse(params bool[] list) : base(list) { }

        /// <summary>
        /// True when no flag is set, including when there are no flags.
        /// </summary>
        public override bool Value
        {
            get
            {
                for (int i = 0, count = flags.Count; i < count; i++)
                {
                    if (flags[i])
                        return false;
                }

                return true;
            }
        }
    }

    public struct FlagsAllTrueStruct
    {
        public const int MAX_SIZE = 32; 

        /// <summary>
        /// True when the bits of all count flags are set; with count 0 both values are 0, so it is
        /// true.
        /// </summary>
        public bool Value => internalFlags == allTrue;

        private readonly int count;
        private readonly int allTrue;
        private int internalFlags;

        public event Action<bool> OnChanged;
        public FlagsAllTrueStruct(int count, bool defaultFlagsValue = false)
        { 
            if (count > MAX_SIZE)
                throw new ArgumentException($"{nameof(count)} is exceed {nameof(MAX_SIZE)}({MAX_SIZE})");
            
            this.count = count;
            // Mask with the low count bits set: the shift is by 31 - count, so count 3 gives
            // int.MaxValue >> 28 = 7 (binary 111) and count 31 gives int.MaxValue; count 32 needs
            // the sign bit too and uses ~0, all 32 bits.
            allTrue = count < MAX_SIZE ? int.MaxValue >> 31 - count : ~0; 
            internalFlags = defaultFlagsValue ? allTrue : 0;
            // A struct constructor must assign every field, including the event's backing field.
            OnChanged = null;
        }

        public void Set(int index, bool flag, bool silent = false)
        {
            if (index < 0 || index >= count)
            {
                Debug.LogError($"flag out of range {index} {count}");
                return;
            }
            
            var oldValue = Value;
            // Flag index equals bit index; index 31 exists only with count 32 and maps to the sign
            // bit.
            int bitMask = 1 << index;
            
            if(flag) internalFlags |= bitMask;
            else internalFlags &= ~bitMask;

            if (!silent && oldValue != Value)
                OnChanged?.Invoke(Value);
        }
    
        public bool Get(int index)
        {
            if (index >= 0 && index < count)
            {
                int bitMask = 1 << index;
                return (internalFlags & bitMask) == bitMask;
            }
            
            Debug.LogError($"flag out of range {index} {count}");
            return false;
        }
    }

    public class PredicateProp<T> : EventedPropertyGet<bool>
    {
        private IGetEventedProperty<T> sourceProp;
        private Func<T, bool> predicateFunc;

        public PredicateProp(Func<T, bool> predicateFunc, IGetEventedProperty<T> sourceProp) : base()
        {
            this.predicateFunc = predicateFunc;
            this.sourceProp = sourceProp;
            
            // The base value starts false, so this first call raises OnChanged only when the
            // predicate gives true, before any handler can be attached.
            RefreshValue();
            // The lambda ignores the payload and reads sourceProp.Value again.
            sourceProp.OnChanged += v => RefreshValue();
        }

        private void RefreshValue()
        {
            Value = predicateFunc(sourceProp.Value);
        }
    }
}
