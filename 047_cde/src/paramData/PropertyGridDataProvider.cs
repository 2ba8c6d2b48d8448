/*
 * Defines the entry types shown on a property grid; each pairs a key, an order number and a
 * display string. Name, size, dimension and resolution use fixed keys and order numbers 0, 1, 7
 * and 8, while string, date-time and user-name entries take both from the caller.
 */
using System;
using aux;

namespace paramData
{
    /** Represents a set of param data composing an item's entries on the property grid. */
    public class ParamDataName : IParamData
    {
        public ParamDataName(string name) { Value = name; }
        
        public string Value {get;set;}
        
        public string Key => UserText.Name;
        public string ToDisplayableString() { return Value; }
        public int OrderNumber => 0;
    }

    public class ParamDataString : IParamData
    {
        public ParamDataString(string key, string value, int order)
        {
            Key = key;
            Value = value;
            OrderNumber = order;
        }

        public string Value { get; set; }
        public string Key { get; set; }
        public int OrderNumber { get; private set; }

        public string ToDisplayableString() { return Value; }
    }

    public class ParamDataSize : IParamData
    {
        public ParamDataSize(long size) { Value = size; }
        public long Value {get;set;}
        
        public string Key => UserText.Size;
        public int OrderNumber => 1;
        /// <summary>
        /// The byte count is formatted by the shared size helper with 1 as its second argument.
        /// </summary>
        public string ToDisplayableString() { return TypeHelperShared.size2string(Value, 1); }
    }

    public class ParamDataDateTime : IParamData
    {
        public ParamDataDateTime(string key, DateTime dateTime, int order)
        {
            Key = key;
            // Stored as local time once; by DateTime.ToLocalTime, values of unspecified kind are
            // treated as UTC and local values are kept.
            Value = dateTime.ToLocalTime();
            OrderNumber = order;
        }
        public DateTime Value { get; set; }
        public string Key { get; private set; }
        public int OrderNumber { get; private set; }

        public string ToDisplayableString()
        {
            return cde.util.CDEDateTimeFormatter.ToCDEDateTimeString(Value);
        }
    }

    public class ParamDataUserName : IParamData
    {
        private readonly string name;
        /// <summary>
        /// Optional; used both as the lookup key for a full name and as a fallback display value.
        /// </summary>
        private readonly string email;

        public string Key { get; private set; }
        public int OrderNumber { get; private set; }

        public ParamDataUserName(string key, string name, int order, string email = null)
        {
            this.name = name;
            this.email = email;
            
            Key = key;
            OrderNumber = order;
        }

        /// <summary>
        /// Order: full name resolved from the email, then the stored name, then the email, then
        /// "-". Example: no name and an email the account controller cannot resolve shows the
        /// email.
        /// </summary>
        public string ToDisplayableString()
        {
            string fullName;
            if (Singleton<services.AccountController>.Instance.TryResolveUserName(email, out fullName))
            {
                return fullName;
            }
            
            return name ?? email ?? "-";
        }
    }

    public class ParamDataDimension : IParamData
    {
        public ParamDataDimension (int width, int height) { Value = new UnityEngine.Vector2Int(width, height); }

        public UnityEngine.Vector2Int Value { get; set; }
        
        public string Key { get {return UserText.Dimension;} }
        public int OrderNumber => 7;

        public string ToDisplayableString()
        {
            // Example: width 1920 and height 1080 display as "1920x1080".
            return String.Format("{0}x{1}", Value.x, Value.y);
        }
    }

    public class ParamDataResolution : IParamData
    {
        public ParamDataResolution(int width, int height) { Value = new UnityEngine.Vector2Int(width, height); }
        
        public UnityEngine.Vector2Int Value {get;set;}
        
        public string Key { get {return UserText.Resolution;} }
        public int OrderNumber => 8;

        public string ToDisplayableString()
        {
            // Same format as ParamDataDimension; only the key and order number differ.
            return String.Format("{0}x{1}", Value.x, Value.y);
        }
    }
}
