// Stand-in for Bentley.ECObjects.Instance and Bentley.DgnPlatformNET.DgnEC (MicroStation CONNECT .NET API):
// EC instances with typed property values, and the EC manager that reads an element's or a file's instances.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Bentley.DgnPlatformNET.Elements;

namespace Bentley.ECObjects.Schema
{
    public class ECType { public string Name { get; } public ECType(string name) { Name = name; } }
    public class ECProperty
    {
        public string Name { get; }
        public string DisplayLabel { get; set; }
        public ECType Type { get; }
        public ECProperty(string name, string typeName) { Name = name; Type = new ECType(typeName); }
    }
    public class ECClass
    {
        public string Name { get; }
        public string DisplayLabel { get; set; }
        public ECClass(string name) { Name = name; }
    }
}

namespace Bentley.ECObjects.Instance
{
    using Bentley.ECObjects.Schema;

    public interface IECInstance : IEnumerable<IECPropertyValue>
    {
        ECClass ClassDefinition { get; }
        bool ContainsValues { get; }
        IECPropertyValue FindPropertyValue(string accessString, bool includeNulls, bool includeArrays, bool includeStructs);
    }

    public interface IECPropertyValue
    {
        string AccessString { get; }
        IECInstance Instance { get; }
        ECProperty Property { get; }
        bool IsNull { get; }
        bool IsArray { get; }
        object NativeValue { get; }
        string StringValue { get; }
        double DoubleValue { get; }
        int IntValue { get; }
        bool TryGetIntValue(out int value);
        bool TryGetDoubleValue(out double value);
        bool TryGetStringValue(out string value);
    }
}

namespace Bentley.DgnPlatformNET.DgnEC
{
    using Bentley.ECObjects.Instance;
    using Bentley.ECObjects.Schema;

    public enum ECQueryProcessFlags { SearchAllExtrinsic = 0x0F, SearchAllIntrinsic = 0x30, ActiveDefaults = 0x3F }

    public interface IDgnECInstance : IECInstance { }

    public class DgnECPropertyValue : IECPropertyValue
    {
        public DgnECPropertyValue(IECInstance instance, ECProperty property, object value) { Instance = instance; Property = property; NativeValue = value; }
        public string AccessString => Property.Name;
        public IECInstance Instance { get; }
        public ECProperty Property { get; }
        public bool IsNull => NativeValue == null;
        public bool IsArray => NativeValue is Array && !(NativeValue is string);
        public object NativeValue { get; }
        public string StringValue => Convert.ToString(NativeValue, CultureInfo.InvariantCulture);
        public double DoubleValue => Convert.ToDouble(NativeValue, CultureInfo.InvariantCulture);
        public int IntValue => Convert.ToInt32(NativeValue, CultureInfo.InvariantCulture);
        public bool TryGetIntValue(out int value)
        {
            if (NativeValue is int || NativeValue is long || NativeValue is short) { value = Convert.ToInt32(NativeValue); return true; }
            return int.TryParse(StringValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }
        public bool TryGetDoubleValue(out double value)
        {
            if (NativeValue is double || NativeValue is float || NativeValue is int || NativeValue is long) { value = Convert.ToDouble(NativeValue); return true; }
            return double.TryParse(StringValue, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
        public bool TryGetStringValue(out string value) { value = StringValue; return NativeValue != null; }
    }

    /// <summary>An EC instance: a class and its property values (values typed double, int, long, bool or string).</summary>
    public class DgnECInstance : IDgnECInstance
    {
        readonly List<IECPropertyValue> values = new List<IECPropertyValue>();
        public DgnECInstance(string className, string displayLabel = null) { ClassDefinition = new ECClass(className) { DisplayLabel = displayLabel }; }
        public ECClass ClassDefinition { get; }
        public bool ContainsValues => values.Count > 0;
        public DgnECInstance Set(string name, object value, string displayLabel = null)
        {
            string type = value is double || value is float ? "double" : value is int ? "int" : value is long ? "long" : value is bool ? "bool" : "string";
            values.RemoveAll(v => v.AccessString == name);
            values.Add(new DgnECPropertyValue(this, new ECProperty(name, type) { DisplayLabel = displayLabel }, value));
            return this;
        }
        public IECPropertyValue FindPropertyValue(string accessString, bool includeNulls, bool includeArrays, bool includeStructs)
            => values.FirstOrDefault(v => v.AccessString == accessString && (includeNulls || !v.IsNull));
        public IEnumerator<IECPropertyValue> GetEnumerator() => values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => values.GetEnumerator();
    }

    public class DgnECInstanceCollection : IEnumerable<IDgnECInstance>, IDisposable
    {
        readonly List<IDgnECInstance> items;
        internal DgnECInstanceCollection(IEnumerable<IDgnECInstance> items) { this.items = items.ToList(); }
        public IEnumerator<IDgnECInstance> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
        public void Dispose() { }
    }

    public class DgnECManager
    {
        public static DgnECManager Manager { get; } = new DgnECManager();
        /// <summary>File-level instances by file name; the host fills them.</summary>
        public static readonly Dictionary<string, List<DgnECInstance>> FileProperties = new Dictionary<string, List<DgnECInstance>>();
        public DgnECInstanceCollection GetElementProperties(Element element, ECQueryProcessFlags flags) => new DgnECInstanceCollection(element.Properties);
        public DgnECInstanceCollection GetFileProperties(DgnFile file, ECQueryProcessFlags flags)
            => new DgnECInstanceCollection(FileProperties.TryGetValue(file.GetFileName(), out var l) ? l : new List<DgnECInstance>());
    }
}

namespace Bentley.Collections.Generic
{
    /// <summary>The namespace of Bentley's collection helpers; nothing in it is called.</summary>
    internal static class CollectionsNamespace { }
}
