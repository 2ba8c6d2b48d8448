namespace Autodesk.ProcessPower.PnP3dObjects
{
    using System;
    using Autodesk.AutoCAD.Geometry;
    using Autodesk.AutoCAD.Runtime;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.GraphicsInterface;

    /// <summary cref="PnP3dObjects.SubPart">
    /// This class represents the 3D Piping SubPart base class. All 3D Piping SubParts inherit 
    /// from this class. 
    /// </summary>
    [Wrapper("AcPpDb3dSubPart")]
    public abstract class SubPart : Drawable
    {
#if _DEBUG
        #region GetImpObj with BreakAssert

        /// <summary>
        /// Implementation object accessor.
        /// </summary>
        /// <returns>Implementation object associated with this object.</returns>
        internal unsafe AcPpDb3dSubPart* GetImpObj()
        {            
            IntPtr pImp = this.UnmanagedObject;
            void* pVoid = pImp.ToPointer();
            GC.KeepAlive(this);
            return (AcPpDb3dSubPart*)pVoid;
        }
        #endregion
#else
        #region GetImpObj without BreakAssert

        /// <summary>
        /// Implementation object accessor.
        /// </summary>
        /// <returns>Implementation object associated with this object.</returns>
        internal unsafe AcPpDb3dSubPart* GetImpObj()
        {
            IntPtr pImp = this.UnmanagedObject;
            void* pVoid = pImp.ToPointer();
            GC.KeepAlive(this);
            return (AcPpDb3dSubPart*)pVoid;
        }
        #endregion
#endif
        #region Object protection members and destruction

        /// <summary>
        /// Object constructor
        /// </summary>
        private SubPart() : base(System.IntPtr.Zero, true)
        { }

        /// <summary>
        /// Object constructor used in the initialization of custom classes
        /// </summary>
        /// <param name="unmanagedPointer">Native AcPpDb3dSubPart pointer.</param>
        /// <param name="autoDelete">boolean value indicating whether or
        ///     not the native object associated with this object should
        ///     be destroyed when this C# object is destroyed.</param>
        protected internal SubPart(IntPtr unmanagedPointer, bool autoDelete)
            : base(unmanagedPointer, autoDelete)
        {

        }

        /// <summary cref="GraphicsInterface.Drawable.SubSetAttributes">
        /// </summary>
        protected override unsafe int SubSetAttributes(DrawableTraits traits)
        {
            GC.KeepAlive(this);
            return 0;
        }

        /// <summary cref="GraphicsInterface.Drawable.SubWorldDraw">
        /// </summary>
        protected override unsafe bool SubWorldDraw(WorldDraw wd)
        {
            GC.KeepAlive(this);
            return true;
        }
        /// <summary cref="GraphicsInterface.Drawable.SubViewportDraw">
        /// </summary>
        protected override unsafe void SubViewportDraw(ViewportDraw vd)
        {
            GC.KeepAlive(this);
            return;
        }
        /// <summary cref="GraphicsInterface.Drawable.SubViewportDrawLogicalFlags">
        /// </summary>
        protected override unsafe int SubViewportDrawLogicalFlags(ViewportDraw vd)
        {
            GC.KeepAlive(this);
            return 0;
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

    /// <summary cref="PnP3dObjects.SubPartCollection">
    /// A 3D Piping SubPart collection class.
    /// </summary>
    public class SubPartCollection : PnP3dCollection
    {
        #region Constructors
        /// <summary>
        /// Constructor accepts objects of the derived type 
        /// </summary>
        /// <param name="arrSubParts">The array of components to be included in the collection.</param>
        protected internal SubPartCollection(SubPart[] arrSubParts)
            : base(arrSubParts)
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
        /// Indexer accesses the collection by zero-based index.
        /// </summary>
        /// <param name="iIndex">The index of the object to return from the array.</param>
        public SubPart this[int iIndex]
        {
            get
            {
                SubPart myResult;
                if (iIndex < 0 || iIndex >= this.m_arrPnP3dObjs.Length)
                    throw new IndexOutOfRangeException();
                else
                {
                    myResult = (SubPart)this.m_arrPnP3dObjs[iIndex];
                    GC.KeepAlive(this);
                    return myResult;

                }
            }
        }
        #endregion
    }
}
