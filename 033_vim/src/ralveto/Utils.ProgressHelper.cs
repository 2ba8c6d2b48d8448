// Written for the build: ralveto.Utils.ProgressHelper, the nested progress the Revit plug-in (037/045)
// hands down its sheet export. A root carries a callback (return false = cancelled) and a range
// [start, start + scale]; Child(scale, message) takes the next part of its parent's range.
using System;

namespace ralveto
{
    public static partial class Utils
    {
        public class ProgressHelper
        {
            readonly Func<ProgressHelper, bool> _callback;
            readonly ProgressHelper _parent;
            readonly float _start, _scale;
            float _local;

            /// <summary>Main message of this step.</summary>
            public string Message { get; set; }
            /// <summary>Extra message shown with Message (the item now in work).</summary>
            public string ExMessage { get; set; }
            /// <summary>Overall value: the local value (0..1) mapped into this helper's range.</summary>
            public float Value => _start + _scale * Math.Max(0f, Math.Min(1f, _local));

            public ProgressHelper(Func<ProgressHelper, bool> callback, string message, float start, float scale)
            {
                _callback = callback;
                Message = message;
                _start = start;
                _scale = scale;
            }

            /// <summary>A message only, passed to SetValue/Inc to show with the value.</summary>
            public ProgressHelper(string message)
            {
                Message = message;
            }

            ProgressHelper(ProgressHelper parent, float start, float scale, string message)
            {
                _parent = parent;
                _start = start;
                _scale = scale;
                Message = message;
            }

            /// <summary>The next part (scale of this helper's range) from the current value.</summary>
            public ProgressHelper Child(float scale, string message = null)
            {
                return new ProgressHelper(this, Value, _scale * scale, message ?? Message);
            }

            /// <summary>Sets the local value; info's message (or ExMessage) is reported with it. False when cancelled.</summary>
            public bool SetValue(float value, ProgressHelper info = null)
            {
                _local = value;
                return Notify(info);
            }

            public bool Inc(float delta, ProgressHelper info = null)
            {
                return SetValue(_local + delta, info);
            }

            public bool ForceUpdateUI()
            {
                return Notify(null);
            }

            bool Notify(ProgressHelper info)
            {
                var root = this;
                while (root._parent != null)
                    root = root._parent;
                if (root._callback == null)
                    return true;
                string ex = info == null ? ExMessage : info == this ? ExMessage : info.ExMessage ?? info.Message;
                return root._callback(new ProgressHelper(null, Value, 0f, Message) { ExMessage = ex });
            }
        }
    }
}
