namespace Autodesk.ProcessPower.PnP3dObjects
{
    using System;
    using Autodesk.AutoCAD.Runtime;

    /// <summary cref="PnP3dObjects.IsoRefDim">
    /// This class represents a reference-dimension iso symbol, owned by 
    /// a subclass of Segment, with access semantics that 
    /// are similar to InlineAsset objects.
    /// </summary>
    [Wrapper("AcPpDb3dIsoRefDim")]
    public class IsoRefDim : IsoSymbol
    {
        #region Enums
        /// <summary cref="PnP3dObjects.IsoRefDim.RefCategory">
        /// This enum defines the valid reference output categories.
        /// </summary>
        public enum RefCategory
        {
            /// \ingroup EmapNames
            Building = 0,
            /// \ingroup EmapNames
            EquipmentItem,
            /// \ingroup EmapNames
            FloorLevel,
            /// \ingroup EmapNames
            GridLine,
            /// \ingroup EmapNames
            HorizontalSteel,
            /// \ingroup EmapNames
            VerticalSteel,
            /// \ingroup EmapNames
            Pipeline,
            /// \ingroup EmapNames
            Wall,
            /// \ingroup EmapNames
            Misc,
        };

        /// <summary cref="PnP3dObjects.IsoRefDim.RefCenterline">
        /// This enum defines the valid reference output centerline styles.
        /// </summary>
        public enum RefCenterline
        {
            /// \ingroup EmapNames
            Default = 0,
            /// \ingroup EmapNames
            DashedExisting = 1,
            /// \ingroup EmapNames
            Centerline = 2,
            /// \ingroup EmapNames
            Phantom = 3,
            /// \ingroup EmapNames
            HiddenDotted = 4,
            /// \ingroup EmapNames
            ShortCenterline = 5,
        };

        /// <summary cref="PnP3dObjects.IsoRefDim.RefOrientation">
        /// This enum defines the valid reference output orientations.
        /// </summary>
        public enum RefOrientation
        {
            /// \ingroup EmapNames
            North = 0,
            /// \ingroup EmapNames
            South = 1,
            /// \ingroup EmapNames
            East = 2,
            /// \ingroup EmapNames
            West = 3,
            /// \ingroup EmapNames
            Up = 4,
            /// \ingroup EmapNames
            Down = 5,
            /// \ingroup EmapNames
            Angled = 6,
        };
        #endregion
#if _DEBUG
        #region GetImpObj with BreakAssert

        /// <summary>
        /// Implementation object accessor.
        /// </summary>
        /// <returns>Implementation object associated with this object.</returns>
        internal unsafe AcPpDb3dIsoRefDim* GetImpObj()
        {
            IntPtr pImp = this.UnmanagedObject;
            void* pVoid = pImp.ToPointer();
            GC.KeepAlive(this);
            return (AcPpDb3dIsoRefDim*)pVoid;
        }
        #endregion
#else
        #region GetImpObj without BreakAssert

        /// <summary>
        /// Implementation object accessor.
        /// </summary>
        /// <returns>Implementation object associated with this object.</returns>
        internal unsafe AcPpDb3dIsoRefDim* GetImpObj()
        {
            IntPtr pImp = this.UnmanagedObject;
            void* pVoid = pImp.ToPointer();
            GC.KeepAlive(this);
            return (AcPpDb3dIsoRefDim*)pVoid;
        }
        #endregion
#endif

        #region Object construction and disposal
        /// <summary>
        /// Object constructor used in the initialization of 
        /// custom classes.
        /// </summary>
        /// <param name="unmanagedPointer">Native AcPpDb3dIsoRefDim pointer.</param>
        /// <param name="autoDelete">boolean value indicating whether or
        ///     not the native object associated with this object should
        ///     be destroyed when this C# object is destroyed.</param>
        protected internal IsoRefDim(IntPtr unmanagedPointer, bool autoDelete)
            : base(unmanagedPointer, autoDelete)
        {
        }
        #endregion

        #region Public properties        
        /// <summary>
        /// Port on this dimension.
        /// </summary>
        public unsafe string PortName
        {
            get 
            {
                GetImpObj();
                string sResult = new string((char*)AcPpDb3dIsoRefDim.portName());
                GC.KeepAlive(this);
                return sResult;
            }
        }

        /// <summary>
        /// Port that the physical or attribute port references.
        /// </summary>
        public unsafe string ReferencePortName
        {
            get
            {
                GetImpObj();
                string sResult = new string((char*)AcPpDb3dIsoRefDim.referencePortName());
                GC.KeepAlive(this);
                return sResult;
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
