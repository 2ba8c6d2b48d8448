namespace Autodesk.ProcessPower.PnP3dObjects
{
    using System;
    using Autodesk.AutoCAD.Runtime;

    /// <summary cref="PnP3dObjects.BoltSetSubPart">
    /// A bolt set object subpart class.
    /// </summary>
    [Wrapper("AcPpDb3dBoltSetSubPart")]
    public class BoltSetSubPart : SubPart
    {
#if _DEBUG
        #region GetImpObj with BreakAssert

        /// <summary>
        /// Implementation object accessor.
        /// </summary>
        /// <returns>Implementation object associated with this object.</returns>
        internal unsafe AcPpDb3dBoltSetSubPart* GetImpObj()
        {
            IntPtr pImp = this.UnmanagedObject;
            void* pVoid = pImp.ToPointer();
            GC.KeepAlive(this);
            return (AcPpDb3dBoltSetSubPart*)pVoid;
        }
        #endregion
#else
        #region GetImpObj without BreakAssert

        /// <summary>
        /// Implementation object accessor.
        /// </summary>
        /// <returns>Implementation object associated with this object.</returns>
        internal unsafe AcPpDb3dBoltSetSubPart* GetImpObj()
        {
            IntPtr pImp = this.UnmanagedObject;
            void* pVoid = pImp.ToPointer();
            GC.KeepAlive(this);
            return (AcPpDb3dBoltSetSubPart*)pVoid;
        }
        #endregion
#endif

        #region Object protection members and destruction
        /// <summary>
        /// Object constructor used in the initialization of custom classes
        /// </summary>
        /// <param name="unmanagedPointer">Native AcPpDb3dBoltSetSubPart pointer.</param>
        /// <param name="autoDelete">boolean value indicating whether or
        ///     not the native object associated with this object should
        ///     be destroyed when this C# object is destroyed.</param>
        protected internal BoltSetSubPart(IntPtr unmanagedPointer, bool autoDelete)
            : base(unmanagedPointer, autoDelete)
        {
        }

        #endregion

        #region Public properties
        /// <summary>
        /// Gets the length of the bolt.
        /// </summary>
        public unsafe double Length
        {
            get
            {
                double dResult = this.GetImpObj()->getLength();
                GC.KeepAlive(this);
                return dResult;
            }
            set
            {
                this.GetImpObj()->setLength(value);
                GC.KeepAlive(this);
            }
        }        

        /// <summary>
        /// Gets the bolt offset.
        /// </summary>
        public unsafe double Offset
        {
            get
            {
                double dResult = this.GetImpObj()->getOffset();
                GC.KeepAlive(this);
                return dResult;
            }
            set
            {
                this.GetImpObj()->setOffset(value);
                GC.KeepAlive(this);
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
}
