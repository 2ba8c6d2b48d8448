namespace Autodesk.ProcessPower.PnP3dObjects
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using Autodesk.AutoCAD.Runtime;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.Geometry;
    using Autodesk.AutoCAD.GraphicsInterface;
    using Autodesk.ProcessPower.PartsRepository;

    /// <summary cref="PnP3dObjects.PnP3dCollection">
    /// This is the 3D Piping collection base class.
    /// </summary>
    public abstract class PnP3dCollection : DisposableWrapper, IEnumerable
    {
        /// <summary>
        /// This member is the primary data store managed arrays of 3D Piping objects contained in the wrapper.
        /// </summary> 
        protected DisposableWrapper[] m_arrPnP3dObjs;
        #region Constructors

        /// <summary>
        /// Constructor accepts the array of components held by the collection.
        /// </summary>
        /// <param name="arrPnP3dObjs">The vector of components to be included in the collection</param> 
        protected PnP3dCollection(DisposableWrapper[] arrPnP3dObjs)
        {
            // The array is kept as given, not copied, so later changes a caller makes to it show
            // through Count, the enumerator and the indexers. A null array makes every member
            // throw.
            m_arrPnP3dObjs = arrPnP3dObjs;
        }

        #endregion

        #region Object protection members and destruction
        /// <summary>
        /// In the event that AutoDelete is set, this method is called from the 
        /// base class destructor.
        /// </summary>
        protected override void DeleteUnmanagedObject()
        {
            //donothing
        }

        /// <summary>
        /// Runs first in Dispose(true), before the base class releases anything. Put any managed
        /// cleanup here so it runs before the base dispose.
        /// </summary>
        private void DisposableWrapper_Dispose_IsDisposing()
        {
        }
        #endregion

        #region Public 3D piping object collection members

        /// <summary>
        /// Override the GetEnumerator method.
        /// </summary>
        /// <returns>An IEnumerator</returns>
        public virtual IEnumerator GetEnumerator()
        {
            // The enumerator walks the array directly. KeepAlive keeps this wrapper from being
            // finalized until the enumerator has been obtained.
            IEnumerator enumerator = this.m_arrPnP3dObjs.GetEnumerator();
            GC.KeepAlive(this);
            return enumerator;
        }

        /// <summary>
        /// This property returns the number of objects in the collection
        /// </summary>
        public int Count
        {
            get
            {
                // Length is read into a local first so KeepAlive can follow it and keep the
                // wrapper reachable until the read is done.
                int iResult = m_arrPnP3dObjs.Length;
                GC.KeepAlive(this);
                return iResult;
            }
        }
        #endregion

        #region Dispose
        /// <summary>
        /// Disposes of the wrapper, freeing held native resources.
        /// </summary>
        /// <param name="disposing">true to signal that the method is
        /// called by a Dispose() call, and false if it is a
        /// destructor invocation.</param>
        protected override void Dispose(bool disposing)
        {
            // On the Dispose() path the local hook runs inside try, so base.Dispose still runs if
            // the hook throws. The finalizer path skips the hook.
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
                // Returning here makes sure base.Dispose runs only once per call.
                return;
            }
            base.Dispose(disposing);
        }
        #endregion
    }

    /// <summary cref="PnP3dObjects.PnP3dCollectionList">
    /// This is the 3D Piping collection base class.
    /// </summary>
    public abstract class PnP3dCollectionList : DisposableWrapper, IEnumerable
    {
        /// <summary>
        /// This member is the primary data store managed List of 3D Piping objects contained in the wrapper.
        /// </summary> 
        protected List<DisposableWrapper> m_listPnP3dObjs;
        #region Constructors

        /// <summary>
        /// Constructor accepts no args and creates a new object.
        /// </summary>
        protected PnP3dCollectionList()
        {
            // Stays true until the list is created. If anything throws before that, the finally
            // block disposes the half-built base wrapper.
            bool myThrow = true;
            try
            {
                m_listPnP3dObjs = new List<DisposableWrapper>();
                myThrow = false;
            }
            finally
            {
                if(myThrow)
                {
                    // Only reached on a failed construction, so the wrapper is torn down at once
                    // rather than left for the finalizer.
                    base.Dispose(true);
                }
            }
        }
        #endregion
        #region Object protection members and destruction
        /// <summary>
        /// In the event that AutoDelete is set, this method is called from the 
        /// base class destructor.
        /// </summary>
        protected override void DeleteUnmanagedObject()
        {
            //donothing
        }

        private void DisposableWrapper_Dispose_IsDisposing()
        {
        }
        #endregion

        #region Public 3D piping object collection members
        /// <summary>
        /// Adds an existing PnP3D object to the end of the list.
        /// </summary>
        public int Add(DisposableWrapper item)
        {
            // Always returns -1, not the index of the new item, whatever the list holds.
            m_listPnP3dObjs.Add(item);
            GC.KeepAlive(this);
            return -1;
        }

        /// <summary>
        /// Removes an existing PnP3D object from the list.
        /// </summary>
        public int Remove(DisposableWrapper item)
        {
            // Always returns -1, whether or not the item was found and removed.
            m_listPnP3dObjs.Remove(item);
            GC.KeepAlive(this);
            return -1;
        }

        /// <summary>
        /// Inserts an existing PnP3D object.
        /// </summary>
        public void Insert(int index, DisposableWrapper item)
        {
            // List<T>.Insert throws ArgumentOutOfRangeException unless 0 <= index <= Count.
            m_listPnP3dObjs.Insert(index, item);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Removes an object at an index from the list.
        /// </summary>
        public void RemoveAt(int index)
        {
            // Throws ArgumentOutOfRangeException unless 0 <= index < Count.
            m_listPnP3dObjs.RemoveAt(index);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Removes all objects from the list.
        /// </summary>
        public void Clear()
        {
            m_listPnP3dObjs.Clear();
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Override the GetEnumerator method.
        /// </summary>
        /// <returns>An IEnumerator</returns>
        public virtual IEnumerator GetEnumerator()
        {
            // Any Add, Insert, Remove or Clear made while this enumerator is in use makes its next
            // MoveNext throw InvalidOperationException.
            IEnumerator enumerator = this.m_listPnP3dObjs.GetEnumerator();
            GC.KeepAlive(this);
            return enumerator;
        }

        /// <summary>
        /// This property returns the number of objects in the collection
        /// </summary>
        public int Count
        {
            get
            {
                // Same pattern as the array version: read, keep alive, then return.
                int iResult = m_listPnP3dObjs.Count;
                GC.KeepAlive(this);
                return iResult;
            }
        }
        #endregion

        #region Dispose
        /// <summary>
        /// Disposes of the wrapper, freeing held native resources.
        /// </summary>
        /// <param name="disposing">true to signal that the method is
        /// called by a Dispose() call, and false if it is a
        /// destructor invocation.</param>
        protected override void Dispose(bool disposing)
        {
            // Same order as the base collection: local hook inside try, then base.Dispose in
            // finally.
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
    }
}
