namespace Autodesk.ProcessPower.PnP3dObjects
{
    using System;
    using Autodesk.AutoCAD.Runtime;

    /// <summary cref="PnP3dObjects.PortCollection">
    /// A 3D Piping Port collection class.
    /// </summary>
    public class PortCollection : PnP3dCollection
    {
        #region Constructors
        /// <summary>
        /// Constructor accepts objects of the derived type 
        /// </summary>
        /// <param name="arrPorts">The array of components to be included in the collection.</param>
        protected internal PortCollection(Port[] arrPorts) : base(arrPorts)
        {             
        }

        #endregion

        #region Object protection members and destruction
        /// <summary>
        /// Called from Dispose(true) before the base collection disposes.
        /// </summary>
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
            // Dispose(true) runs the hook under try and always reaches base.Dispose. The finalizer
            // goes straight to the base.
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
        /// <param name="index">The index of the object to return from the array.</param>
        public Port this[int index]
        {
            get
            {                
                // Out-of-range indices return null rather than throwing. The SubPart and
                // PartSizeProperties indexers throw instead.
                if(index < 0 || index >= this.m_arrPnP3dObjs.Length)
                    return null;
                return (Port)this.m_arrPnP3dObjs[index];
            }
        }

        /// <summary>
        /// Indexer accesses the collection by string name.
        /// </summary>
        /// <param name="name">The string name of the object to return from the collection.</param>
        public Port this[string name]
        {
            get
            {                
                Port portRet = null;
                // Linear scan that returns the first port whose Name matches. With duplicate
                // names, later ports are never found by name.
                for (int i = 0; i < this.m_arrPnP3dObjs.Length; ++i)
                {
                    Port port = (Port)this.m_arrPnP3dObjs[i];
                    // The comparison is case-sensitive and culture-sensitive. For example, "S1"
                    // does not match "s1". A null name matches only a port whose Name is null.
                    if (String.Compare(port.Name, name, false) == 0)
                    {
                        portRet = port;
                        break;
                    }
                }
                // Keeps this collection reachable while each port's native Name is read.
                GC.KeepAlive(this);
                // null when no port matches, including when the collection is empty.
                return portRet;
            }
        }
        #endregion
    }
}
