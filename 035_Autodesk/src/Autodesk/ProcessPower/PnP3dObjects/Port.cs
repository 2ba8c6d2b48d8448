namespace Autodesk.ProcessPower.PnP3dObjects
{
    using System;
    using Autodesk.AutoCAD.Runtime;

    /// <summary cref="PnP3dObjects.Port">
    /// A class that represents a port of a part.
    /// </summary>
    [Wrapper("AcPp3dPort")]
    public class Port : DisposableWrapper
    {
#if _DEBUG
        #region GetImpObj with BreakAssert

        /// <summary>
        /// Implementation object accessor.
        /// </summary>
        /// <returns>Implementation object associated with this object.</returns>
        internal unsafe AcPp3dPort* GetImpObj()
        {
            IntPtr pImp = this.UnmanagedObject;
            void* pVoid = pImp.ToPointer();
            GC.KeepAlive(this);
            return (AcPp3dPort*)pVoid;
        }
        #endregion
#else
        #region GetImpObj without BreakAssert

        /// <summary>
        /// Implementation object accessor.
        /// </summary>
        /// <returns>Implementation object associated with this object.</returns>
        internal unsafe AcPp3dPort* GetImpObj()
        {
            IntPtr pImp = this.UnmanagedObject;
            void* pVoid = pImp.ToPointer();
            GC.KeepAlive(this);
            return (AcPp3dPort*)pVoid;
        }
        #endregion
#endif

        #region Object construction and disposal
        /// <summary>
        /// Object constructor used in the initialization of custom classes
        /// </summary>
        /// <param name="unmanagedPointer">Native AcPp3dPort pointer.</param>
        /// <param name="autoDelete">boolean value indicating whether or
        ///     not the native object associated with this object should
        ///     be destroyed when this C# object is destroyed.</param>
        protected internal Port(IntPtr unmanagedPointer, bool autoDelete)
            : base(unmanagedPointer, autoDelete)
        {

        }

        /// <summary cref="DbWrapper.DeleteUnmanagedObject">
        /// </summary>
        protected override unsafe void DeleteUnmanagedObject()
        {
            AcPp3dPort* pImp = GetImpObj();
            if (pImp != null)
            {
                AcPp3dPort.delete_nothrow(pImp);
                AcPp3dPort.delete(pImp, 8);
            }
            GC.KeepAlive(this);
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

        #region Public properties
        /// <summary>
        /// Gets the name of the port
        /// </summary>
        public unsafe string Name
        {
            get 
            {
                string sResult = new string((char*)GetImpObj()->name());
                GC.KeepAlive(this);
                return sResult;
            }
        }

        /// <summary>
        /// Length that should be considered starting at the port origin for 
        /// engaging with another component port.
        /// </summary>
        public unsafe double EngagementLength
        {
            get
            {
                double dResult = GetImpObj()->isEngagedBy();
                GC.KeepAlive(this);
                return dResult;
            }
            set
            {
                GetImpObj()->engage(value);
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Indicates that the port is dynamic.
        /// </summary>
        public unsafe bool IsDynamic
        {
            get
            {
                bool bResult = GetImpObj()->isDynamic();
                GC.KeepAlive(this);
                return bResult;
            }
            set
            {
                GetImpObj()->setDynamic(value);
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Tells what kind of end the port has.
        /// </summary>
        public unsafe string EndType
        {
            get
            {
                string sResult = new string((char*)GetImpObj()->endType());
                GC.KeepAlive(this);
                return sResult;
            }
        }

        /// <summary>
        /// Needed for things like equipment without an open pipe connection.
        /// </summary>
        public unsafe bool IsNull
        {
            get
            {
                bool bResult = GetImpObj()->isNull();
                GC.KeepAlive(this);
                return bResult;
            }
        }

        /// <summary>
        /// Set the port to a NULL port
        /// </summary>
        public unsafe void SetNull()
        {
            GetImpObj()->setNull();
            GC.KeepAlive(this);
            return;
        }

        /// <summary>
        /// The isSymbolic flag allows hiding of annotation like ---| from 
        /// welds and connectors.
        /// </summary>
        public unsafe bool IsSymbolic
        {
            get
            {
                bool bResult = GetImpObj()->isSymbolic();
                GC.KeepAlive(this);
                return bResult;
            }
            set
            {
                GetImpObj()->setSymbolic(value);
                GC.KeepAlive(this);
            }
        }
        #endregion
    }
}
