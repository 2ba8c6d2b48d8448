// Stand-in for Autodesk.AutoCAD.Runtime (AutoCAD .NET API): wrapper base classes, command attributes,
// the extension-application interface and the AutoCAD exception.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>Names the native class a managed wrapper stands for.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class WrapperAttribute : Attribute
    {
        public WrapperAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    /// <summary>Base of every managed object that may own a native object.</summary>
    public abstract class DisposableWrapper : MarshalByRefObject, IDisposable
    {
        private IntPtr m_imp;
        private bool m_autoDelete;

        protected DisposableWrapper() { }
        protected DisposableWrapper(IntPtr unmanagedPointer, bool autoDelete)
        {
            m_imp = unmanagedPointer;
            m_autoDelete = autoDelete;
        }

        public IntPtr UnmanagedObject => m_imp;
        public bool AutoDelete { get => m_autoDelete; protected set => m_autoDelete = value; }
        public bool IsDisposed { get; private set; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool A_0)
        {
            if (IsDisposed) return;
            IsDisposed = true;
            if (m_autoDelete && m_imp != IntPtr.Zero)
                DeleteUnmanagedObject();
            m_imp = IntPtr.Zero;
        }

        /// <summary>Frees the native object; the in-memory drawing owns none, so by default nothing.</summary>
        protected virtual void DeleteUnmanagedObject() { }

        protected void Detach() { m_imp = IntPtr.Zero; m_autoDelete = false; }
    }

    /// <summary>Runtime class description of an RXObject.</summary>
    public sealed class RXClass
    {
        public RXClass(string name, Type type) { Name = name; ManagedType = type; DxfName = name.ToUpperInvariant(); }
        public string Name { get; }
        public string DxfName { get; }
        public Type ManagedType { get; }
        public bool IsDerivedFrom(RXClass other) => other != null && other.ManagedType.IsAssignableFrom(ManagedType);
        public override string ToString() => Name;
    }

    public abstract class RXObject : DisposableWrapper, ICloneable
    {
        protected RXObject() { }
        protected internal RXObject(IntPtr unmanagedPointer, bool autoDelete) : base(unmanagedPointer, autoDelete) { }

        public static RXClass GetClass(Type type) => new RXClass(type.Name, type);
        public RXClass GetRXClass() => GetClass(GetType());
        public virtual object Clone() => MemberwiseClone();
    }

    public enum ErrorStatus
    {
        OK = 0, eOk = 0, NotImplementedYet = 1, NotApplicable = 2, InvalidInput = 3, AmbiguousInput = 4,
        InvalidOpenState = 5, NullObjectId = 6, NullObjectPointer = 7, FileNotFound = 8, eInvalidFileName = 9,
        eNullFileName = 10, eInvalidLength = 11, eInvalidCharacters = 12, KeyNotFound = 13, WasErased = 14,
        NotInDatabase = 15, DuplicateKey = 16, InvalidLayer = 17, UserBreak = 18, NotOpenForWrite = 19,
        WrongDatabase = 20, FileAccessErr = 21, InvalidKey = 22, OutOfRange = 23, NotInBlock = 24,
    }

    /// <summary>The exception the AutoCAD API throws, carrying an ErrorStatus.</summary>
    [Serializable]
    public class Exception : System.Exception
    {
        public Exception() : this(ErrorStatus.NotApplicable) { }
        public Exception(ErrorStatus errorStatus) : base(errorStatus.ToString()) { ErrorStatus = errorStatus; }
        public Exception(ErrorStatus errorStatus, string message) : base(message) { ErrorStatus = errorStatus; }
        public ErrorStatus ErrorStatus { get; }
    }

    [Flags]
    public enum CommandFlags
    {
        Modal = 0, Transparent = 1, UsePickSet = 2, Redraw = 4, NoPerspective = 8, NoMultiple = 16,
        NoTileMode = 32, NoPaperSpace = 64, NoOem = 256, Undefined = 512, InProgress = 1024, Defun = 2048,
        NoNewStack = 65536, NoInternalLock = 131072, DocReadLock = 524288, DocExclusiveLock = 1048576,
        Session = 2097152, Interruptible = 4194304, NoHistory = 8388608, NoUndoMarker = 16777216, NoBlockEditor = 33554432,
    }

    /// <summary>Marks a method as an AutoCAD command.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) : this(null, globalName, null, CommandFlags.Modal) { }
        public CommandMethodAttribute(string globalName, CommandFlags flags) : this(null, globalName, null, flags) { }
        public CommandMethodAttribute(string groupName, string globalName, CommandFlags flags) : this(groupName, globalName, null, flags) { }
        public CommandMethodAttribute(string groupName, string globalName, string localizedNameId, CommandFlags flags)
        {
            GroupName = groupName; GlobalName = globalName; LocalizedNameId = localizedNameId; Flags = flags;
        }
        public string GroupName { get; }
        public string GlobalName { get; }
        public string LocalizedNameId { get; }
        public CommandFlags Flags { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class CommandClassAttribute : Attribute
    {
        public CommandClassAttribute(Type type) { Type = type; }
        public Type Type { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ExtensionApplicationAttribute : Attribute
    {
        public ExtensionApplicationAttribute(Type type) { Type = type; }
        public Type Type { get; }
    }

    /// <summary>Implemented by a plug-in; AutoCAD calls Initialize when it loads the assembly.</summary>
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }
}
