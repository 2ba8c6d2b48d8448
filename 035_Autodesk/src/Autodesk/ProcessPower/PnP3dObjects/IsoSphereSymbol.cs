namespace Autodesk.ProcessPower.PnP3dObjects
{
    using System;
    using Autodesk.AutoCAD.Runtime;
    using Autodesk.AutoCAD.Geometry;

    /// <summary cref="PnP3dObjects.IsoSphereSymbol">
    /// This class represents an iso drawing sphere symbol.
    /// </summary>
    [Wrapper("AcPpDb3dIsoSphereSymbol")]
    public class IsoSphereSymbol : IsoSymbol
    {
#if _DEBUG
        #region GetImpObj with BreakAssert

        /// <summary>
        /// Implementation object accessor.
        /// </summary>
        /// <returns>Implementation object associated with this object.</returns>
        internal unsafe AcPpDb3dIsoSphereSymbol* GetImpObj()
        {
            IntPtr pImp = this.UnmanagedObject;
            void* pVoid = pImp.ToPointer();
            GC.KeepAlive(this);
            return (AcPpDb3dIsoSphereSymbol*)pVoid;
        }
        #endregion
#else
        #region GetImpObj without BreakAssert

        /// <summary>
        /// Implementation object accessor.
        /// </summary>
        /// <returns>Implementation object associated with this object.</returns>
        internal unsafe AcPpDb3dIsoSphereSymbol* GetImpObj()
        {
            IntPtr pImp = this.UnmanagedObject;
            void* pVoid = pImp.ToPointer();
            GC.KeepAlive(this);
            return (AcPpDb3dIsoSphereSymbol*)pVoid;
        }
        #endregion
#endif

        #region Object construction and disposal
        /// <summary>
        /// Object constructor used in the initialization of custom classes and 
        /// collection constructors.
        /// </summary>
        /// <param name="unmanagedPointer">Native AcPpDb3dIsoSphereSymbol pointer.</param>
        /// <param name="autoDelete">boolean value indicating whether or
        ///     not the native object associated with this object should
        ///     be destroyed when this C# object is destroyed.</param>
        protected internal IsoSphereSymbol(IntPtr unmanagedPointer, bool autoDelete)
            : base(unmanagedPointer, autoDelete)
        {

        }

        #endregion

        #region Public properties
        /// <summary>
        /// The radius of the sphere symbol.
        /// </summary>
        public unsafe double Radius
        {
            set
            {
                this.GetImpObj()->setRadius(value);
                GC.KeepAlive(this);
            }
            // no get accessor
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
