namespace Autodesk.ProcessPower.PnP3dObjects
{
    using System;
    using Autodesk.AutoCAD.Runtime;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.Geometry;
    using ListOfStrings = System.Collections.Generic.List<string>;


    /// <summary cref="PnP3dObjects.IsoSymbol">
    /// This is the base class for iso drawing symbols. They are owned and contained 
    /// within a member of the Segment class, and as such, do not exist directly in 
    /// the programming domain. 
    /// </summary>
    [Wrapper("AcPpDb3dIsoSymbol")]
    public abstract class IsoSymbol : Part
    {
        #region The MessageEnclosure enum
        /// <summary cref="PnP3dObjects.IsoSymbol.MessageEnclosure">
        /// This enum defines the different enclosures for the label legend lines.
        /// </summary>
        public enum MessageEnclosure
        {
            /// \ingroup EmapNames
            NoEnclosure = 0,
            /// \ingroup EmapNames
            DiamondEndedBox = 1,
            /// \ingroup EmapNames
            RoundEndedBox = 2,
            /// \ingroup EmapNames
            RectangularBox = 3,
            /// \ingroup EmapNames
            Circular = 4,
            /// \ingroup EmapNames
            Triangular = 5,
            /// \ingroup EmapNames
            DiamondShaped = 6,
            /// \ingroup EmapNames
            DoubleCircle = 7,
            /// \ingroup EmapNames
            Ellipse = 8,
            /// \ingroup EmapNames
            BIPIdentifier = 9,
        };
        #endregion

#if _DEBUG
        #region GetImpObj with BreakAssert

        /// <summary>
        /// Implementation object accessor.
        /// </summary>
        /// <returns>Implementation object associated with this object.</returns>
        internal unsafe AcPpDb3dIsoSymbol* GetImpObj()
        {
            IntPtr pImp = this.UnmanagedObject;
            void* pVoid = pImp.ToPointer();
            GC.KeepAlive(this);
            return (AcPpDb3dIsoSymbol*)pVoid;
        }
        #endregion
#else
        #region GetImpObj without BreakAssert

        /// <summary>
        /// Implementation object accessor.
        /// </summary>
        /// <returns>Implementation object associated with this object.</returns>
        internal unsafe AcPpDb3dIsoSymbol* GetImpObj()
        {
            IntPtr pImp = this.UnmanagedObject;
            void* pVoid = pImp.ToPointer();
            GC.KeepAlive(this);
            return (AcPpDb3dIsoSymbol*)pVoid;
        }
        #endregion
#endif

        #region Object construction and disposal
        /// <summary>
        /// Object constructor 
        /// </summary>
        /// <param name="unmanagedPointer">Native AcPpDb3dIsoSymbol pointer.</param>
        /// <param name="autoDelete">boolean value indicating whether or
        ///     not the native object associated with this object should
        ///     be destroyed when this C# object is destroyed.</param>
        protected internal IsoSymbol(IntPtr unmanagedPointer, bool autoDelete)
            : base(unmanagedPointer, autoDelete)
        {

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
