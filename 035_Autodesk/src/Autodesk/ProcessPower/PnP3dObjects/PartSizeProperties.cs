namespace Autodesk.ProcessPower.PnP3dObjects
{
    using System;
    using Autodesk.AutoCAD.Runtime;

    /// <summary cref="PnP3dObjects.PartSizeProperties">
    /// This class represents a single row of part size data.
    /// </summary>
    [Wrapper("AcPp3dPartSizeProperties")]
    public partial class PartSizeProperties : DisposableWrapper
    {
#if _DEBUG
        #region GetImpObj with BreakAssert

        /// <summary>
        /// Implementation object accessor.
        /// </summary>
        /// <returns>Implementation object associated with this object.</returns>
        internal unsafe AcPp3dPartSizeProperties* GetImpObj()
        {
            IntPtr pImp = this.UnmanagedObject;
            void* pVoid = pImp.ToPointer();
            GC.KeepAlive(this);
            return (AcPp3dPartSizeProperties*)pVoid;
        }
        #endregion
#else
        #region GetImpObj without BreakAssert

        /// <summary>
        /// Implementation object accessor.
        /// </summary>
        /// <returns>Implementation object associated with this object.</returns>
        internal unsafe AcPp3dPartSizeProperties* GetImpObj()
        {
            IntPtr pImp = this.UnmanagedObject;
            void* pVoid = pImp.ToPointer();
            GC.KeepAlive(this);
            return (AcPp3dPartSizeProperties*)pVoid;
        }
        #endregion
#endif
        #region Object construction and disposal
        /// <summary>
        /// Object constructor used in the initialization of custom classes
        /// </summary>
        /// <param name="unmanagedPointer">Native AcPp3dPartSizeProperties pointer.</param>
        /// <param name="autoDelete">boolean value indicating whether or
        ///     not the native object associated with this object should
        ///     be destroyed when this C# object is destroyed.</param>
        protected internal PartSizeProperties(IntPtr unmanagedPointer, bool autoDelete)
            : base(unmanagedPointer, autoDelete)
        {
        }
        #endregion

        #region Public properties
        /// <summary>
        /// Gets the name of the length unit property.
        /// </summary>
        public static unsafe string LengthUnitPropertyName
        {
            get
            {
                string sPropertyName = new string((char*)AcPp3dPartSizeProperties.lengthUnitPropertyName());
                return sPropertyName;
            }
        }
        #endregion

        #region Disposal helpers

        private void DisposableWrapper_Dispose_IsDisposing()
        {
        }

        #region Dispose
        /// <summary>
        /// Disposes of the wrapper, freeing held native resources.
        /// </summary>
        /// <param name="disposing">true to signal that the method is
        /// called by a Dispose() call, and false if it is a
        /// destructor invocation.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    this.DisposableWrapper_Dispose_IsDisposing();
                }
                finally
                {
                    base.Dispose(disposing);
                }
                return;
            }
            base.Dispose(disposing);
        }
        #endregion
        #endregion
    }

    /// <summary cref="PnP3dObjects.PartSizePropertiesCollection">
    /// A 3D Piping PartSizeProperties collection class.
    /// </summary>
    public class PartSizePropertiesCollection : PnP3dCollectionList
    {
        #region Constructors
        /// <summary>
        /// Constructor accepts objects of the derived type 
        /// </summary>
        public PartSizePropertiesCollection()
            : base()
        {
        }

        #endregion

        #region Object protection members and destruction
        private void DisposableWrapper_Dispose_IsDisposing()
        {
        }

        /// <summary>
        /// Disposes of the wrapper, freeing held native resources.
        /// </summary>
        /// <param name="disposing">true to signal that the method is
        /// called by a Dispose() call, and false if it is a
        /// destructor invocation.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    this.DisposableWrapper_Dispose_IsDisposing();

                }
                finally
                {
                    base.Dispose(disposing);
                }
                return;
            }
            base.Dispose(disposing);
        }
        #endregion

        #region Object collection item members
        /// <summary>
        /// Indexer accesses the collection based on zero-based index.
        /// </summary>
        /// <param name="iIndex">The index of the object to return from the collection.</param>
        public PartSizeProperties this[int iIndex]
        {
            get
            {
                if (iIndex < 0 || iIndex >= this.m_listPnP3dObjs.Count)
                    throw new IndexOutOfRangeException();
                else
                {
                    PartSizeProperties myResult = (PartSizeProperties)m_listPnP3dObjs[iIndex];
                    GC.KeepAlive(this);
                    return myResult;

                }
            }
        }
        #endregion
    }
}
