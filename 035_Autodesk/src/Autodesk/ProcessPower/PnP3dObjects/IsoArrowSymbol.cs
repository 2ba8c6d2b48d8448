namespace Autodesk.ProcessPower.PnP3dObjects
{
    using System;
    using Autodesk.AutoCAD.Runtime;
    using Autodesk.AutoCAD.Geometry;

    /// <summary cref="PnP3dObjects.IsoArrowSymbol">
    /// This class represents an iso drawing arrow symbol. 
    /// </summary>
    [Wrapper("AcPpDb3dIsoArrowSymbol")]
    public class IsoArrowSymbol : IsoSymbol
    {
#if _DEBUG
        #region GetImpObj with BreakAssert

        /// <summary>
        /// Implementation object accessor.
        /// </summary>
        /// <returns>Implementation object associated with this object.</returns>
        internal unsafe AcPpDb3dIsoArrowSymbol* GetImpObj()
        {
            IntPtr pImp = this.UnmanagedObject;
            void* pVoid = pImp.ToPointer();
            GC.KeepAlive(this);
            return (AcPpDb3dIsoArrowSymbol*)pVoid;
        }
        #endregion
#else
        #region GetImpObj without BreakAssert

        /// <summary>
        /// Implementation object accessor.
        /// </summary>
        /// <returns>Implementation object associated with this object.</returns>
        internal unsafe AcPpDb3dIsoArrowSymbol* GetImpObj()
        {
            IntPtr pImp = this.UnmanagedObject;
            void* pVoid = pImp.ToPointer();
            GC.KeepAlive(this);
            return (AcPpDb3dIsoArrowSymbol*)pVoid;
        }
        #endregion
#endif

        #region Object construction and disposal
        /// <summary>
        /// Object constructor used in the initialization of custom 
        /// classes and collection constructors.
        /// </summary>
        /// <param name="unmanagedPointer">Native AcPpDb3dIsoArrowSymbol pointer.</param>
        /// <param name="autoDelete">boolean value indicating whether or
        ///     not the native object associated with this object should
        ///     be destroyed when this C# object is destroyed.</param>
        protected internal IsoArrowSymbol(IntPtr unmanagedPointer, bool autoDelete)
            : base(unmanagedPointer, autoDelete)
        {
        }
        #endregion

        #region Public properties
        /// <summary>
        /// Sets the length of the symbol.
        /// </summary>
        public unsafe double Length
        {
            set
            {
                GetImpObj()->setLength(value);
                GC.KeepAlive(this);
            }
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Reverse the direction the arrow points.
        /// </summary>
        public unsafe void ReverseDirection()
        {
            GetImpObj()->reverseDirection();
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
