namespace Autodesk.ProcessPower.PnP3dObjects
{
    using System;
    using Autodesk.AutoCAD.Runtime;
    using Autodesk.AutoCAD.DatabaseServices;

    /// <summary cref="PnP3dObjects.Part">
    /// This is the 3D Piping part base class, from which PnP3dAssemblys, 
    /// PnP3dSegments and PnP3dInlineAssets inherit. 
    /// </summary>
    [Wrapper("AcPpDb3dPart")]
    public abstract partial class Part : Entity
    {
#if _DEBUG
        #region GetImpObj with BreakAssert

        /// <summary>
        /// Implementation object accessor.
        /// </summary>
        /// <returns>Implementation object associated with this object.</returns>
        internal unsafe AcPpDb3dPart* GetImpObj()
        {
            IntPtr pImp = this.UnmanagedObject;
            void* pVoid = pImp.ToPointer();
            GC.KeepAlive(this);
            return (AcPpDb3dPart*)pVoid;
        }
        #endregion
#else
        #region GetImpObj without BreakAssert

        /// <summary>
        /// Implementation object accessor.
        /// </summary>
        /// <returns>Implementation object associated with this object.</returns>
        internal unsafe AcPpDb3dPart* GetImpObj()
        {
            IntPtr pImp = this.UnmanagedObject;
            void* pVoid = pImp.ToPointer();
            GC.KeepAlive(this);
            return (AcPpDb3dPart*)pVoid;
        }
        #endregion
#endif

        #region Object construction and disposal
        /// <summary>
        /// Object constructor used in the initialization of custom classes
        /// </summary>
        /// <param name="unmanagedPointer">Native AcPpDb3dPart pointer.</param>
        /// <param name="autoDelete">boolean value indicating whether or
        /// not the native object associated with this object should
        /// be destroyed when this C# object is destroyed.</param>
        protected internal Part(IntPtr unmanagedPointer, bool autoDelete) : base(unmanagedPointer, autoDelete)
        {
        }

        /// <summary cref="DbWrapper.DeleteUnmanagedObject">
        /// </summary>
        protected override void DeleteUnmanagedObject()
        {
            base.DeleteUnmanagedObject();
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
    }
}
