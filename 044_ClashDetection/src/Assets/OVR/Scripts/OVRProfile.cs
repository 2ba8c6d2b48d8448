/*
 * Plain data records for categorized messages. The base record holds a category and a message. One
 * variant adds a value with its allowed minimum and maximum. Another adds a fix delegate, the
 * object it acts on, button labels and a completion flag.
 */
using System;
using UnityEngine;

namespace Assets.OVR.Scripts
{   
    public class Record
    {
        public string category;
        public string message;
        public Record(string cat, string msg)
        {
            this.category = cat;
            this.message = msg;
        }
    }
    public class RangedRecord : Record
    {
        public float value;
        public float min;
        public float max;

        public RangedRecord(string cat, string msg, float val, float minVal, float maxVal) : base(cat, msg)
        {
            this.value = val;
            this.min = minVal;
            this.max = maxVal;
        }
    }

    public class FixRecord : Record
    {
        public FixMethodDelegate fixMethod;
        public UnityEngine.Object targetObject;
        public string[] buttonNames;
        /// <summary>
        /// The constructor sets this to false, and nothing in these classes sets it to true.
        /// </summary>
        public bool complete;

        public FixRecord(string cat,string msg, FixMethodDelegate fix, UnityEngine.Object target, string[] buttons) : base(cat, msg)
        {
            this.buttonNames = buttons;
            this.fixMethod = fix;
            this.targetObject = target;
            this.complete = false;
        }
    }
}
