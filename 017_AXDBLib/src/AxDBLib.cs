/*
 * Bridges COM connection-point events to .NET delegates for two event interfaces. A provider wraps
 * an object that must implement IConnectionPointContainer. When the first handler is added, the
 * provider looks up one connection point. From then on, each added handler gets its own sink
 * helper, which is registered with Advise and kept in a list along with its cookie. The COM side
 * calls the sink, which forwards to its stored delegate; removing the last handler releases the
 * connection point so the next add starts over.
 */
namespace AXDBLib
{
    using System;
    using System.Collections;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    using System.Threading;

    /// <summary>
    /// Sink passed to Advise. The connection point calls Modified on it, and it forwards the call
    /// to the one delegate it holds, doing nothing while that delegate is null.
    /// </summary>
    [TypeLibType(TypeLibTypeFlags.FHidden), ClassInterface(ClassInterfaceType.None)]
    public sealed class IAcadObjectEvents_SinkHelper : IAcadObjectEvents
    {
        public IAcadObjectEvents_ModifiedEventHandler m_ModifiedDelegate;
        /// <summary>
        /// Cookie returned by Advise, kept so remove_Modified can pass it to Unadvise.
        /// </summary>
        public int m_dwCookie;

        public void Modified(AcadObject a)
        {
            if (this.m_ModifiedDelegate != null)
            {
                this.m_ModifiedDelegate(a);
            }
        }

        internal IAcadObjectEvents_SinkHelper()
        {
            this.m_dwCookie = 0;
            this.m_ModifiedDelegate = null;
        }
    }

    internal sealed partial class IAcadObjectEvents_EventProvider : IAcadObjectEvents_Event, IDisposable
    {
        /// <summary>
        /// Set once by the constructor. m_ConnectionPoint and m_aEventSinkHelpers stay null until
        /// Init runs, and they return to null when the last handler is removed.
        /// </summary>
        private IConnectionPointContainer m_ConnectionPointContainer;
        private ArrayList m_aEventSinkHelpers;
        private IConnectionPoint m_ConnectionPoint;

        /// <summary>
        /// Asks the container for the connection point of the event interface whose id is built
        /// from the byte array, then starts an empty sink list. Runs only under the provider's
        /// lock.
        /// </summary>
        private void Init()
        {
            IConnectionPoint ppCP = null;
            Guid guid = new Guid(new byte[] { 0xa3, 100, 0xe3, 150, 0xbf, 1, 0xb9, 0x43, 0x81, 0xad, 2, 0x33, 0xe0, 0x69, 0x5c, 0x87 });
            this.m_ConnectionPointContainer.FindConnectionPoint(ref guid, out ppCP);
            this.m_ConnectionPoint = ppCP;
            this.m_aEventSinkHelpers = new ArrayList();
        }

        public void add_Modified(IAcadObjectEvents_ModifiedEventHandler value)
        {
            bool lockTaken = false;
            try
            {
                // Locks on the provider itself, so an add and a remove never interleave on the
                // list or the connection point.
                Monitor.Enter(this, ref lockTaken);
                if (this.m_ConnectionPoint == null)
                {
                    this.Init();
                }
                IAcadObjectEvents_SinkHelper obj2 = new IAcadObjectEvents_SinkHelper();
                int pdwCookie = 0;
                // Advise runs before the delegate is stored, so an event arriving in between finds
                // a null delegate and is dropped by the check in Modified. If Advise throws, the
                // sink is never added to the list.
                this.m_ConnectionPoint.Advise(obj2, out pdwCookie);
                obj2.m_dwCookie = pdwCookie;
                obj2.m_ModifiedDelegate = value;
                this.m_aEventSinkHelpers.Add(obj2);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(this);
                }
            }
        }

        /// <summary>
        /// Removes at most one sink: the first in list order whose delegate equals value, so a
        /// handler added twice needs two removals. An unknown handler, or a call made before any
        /// add, changes nothing.
        /// </summary>
        public void remove_Modified(IAcadObjectEvents_ModifiedEventHandler value)
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(this, ref lockTaken);
                if (this.m_aEventSinkHelpers != null)
                {
                    int count = this.m_aEventSinkHelpers.Count;
                    int index = 0;
                    if (0 < count)
                    {
                        while (true)
                        {
                            IAcadObjectEvents_SinkHelper helper = (IAcadObjectEvents_SinkHelper) this.m_aEventSinkHelpers[index];
                            if ((helper.m_ModifiedDelegate != null) && helper.m_ModifiedDelegate.Equals(value))
                            {
                                this.m_aEventSinkHelpers.RemoveAt(index);
                                this.m_ConnectionPoint.Unadvise(helper.m_dwCookie);
                                // count was read before RemoveAt, so a value of 1 means the list
                                // is now empty. For example, one handler added and then removed
                                // gives count 1, which releases the connection point and nulls
                                // both fields, so a later add calls Init again.
                                if (count <= 1)
                                {
                                    Marshal.ReleaseComObject(this.m_ConnectionPoint);
                                    this.m_ConnectionPoint = null;
                                    this.m_aEventSinkHelpers = null;
                                }
                                break;
                            }
                            index++;
                            if (index >= count)
                            {
                                break;
                            }
                        }
                    }
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(this);
                }
            }
        }

        /// <summary>
        /// The cast throws InvalidCastException if the object does not implement
        /// IConnectionPointContainer. No COM call is made until the first handler is added.
        /// </summary>
        public IAcadObjectEvents_EventProvider(object RCWfromCP)
        {
            this.m_ConnectionPointContainer = (IConnectionPointContainer) RCWfromCP;
        }

        /// <summary>
        /// Only suppresses finalization. It neither unadvises the remaining sinks nor releases the
        /// connection point.
        /// </summary>
        public void Dispose()
        {
            // this.Finalize(); C# cannot call Finalize directly; neither provider declares a finalizer, so it did nothing
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Declares no event methods of its own, only the advise cookie.
    /// </summary>
    [TypeLibType(TypeLibTypeFlags.FHidden), ClassInterface(ClassInterfaceType.None)]
    public sealed class IAxDbDocumentEvents_SinkHelper : IAxDbDocumentEvents
    {
        public int m_dwCookie;

        internal IAxDbDocumentEvents_SinkHelper()
        {
            this.m_dwCookie = 0;
        }
    }

    internal sealed partial class IAxDbDocumentEvents_EventProvider : IAxDbDocumentEvents_Event, IDisposable
    {
        private IConnectionPointContainer m_ConnectionPointContainer;
        private ArrayList m_aEventSinkHelpers;
        private IConnectionPoint m_ConnectionPoint;

        /// <summary>
        /// Same lookup as the object-event provider but with a different interface id, leaving an
        /// empty sink list.
        /// </summary>
        private void Init()
        {
            IConnectionPoint ppCP = null;
            Guid guid = new Guid(new byte[] { 0x76, 0xb0, 0x88, 0x27, 0xc1, 180, 0x2d, 0x4e, 0x94, 0xd9, 0x4e, 0x8b, 0xa9, 0x56, 5, 0x36 });
            this.m_ConnectionPointContainer.FindConnectionPoint(ref guid, out ppCP);
            this.m_ConnectionPoint = ppCP;
            this.m_aEventSinkHelpers = new ArrayList();
        }

        public IAxDbDocumentEvents_EventProvider(object RCWfromCP)
        {
            this.m_ConnectionPointContainer = (IConnectionPointContainer) RCWfromCP;
        }

        public void Dispose()
        {
            // this.Finalize(); C# cannot call Finalize directly; neither provider declares a finalizer, so it did nothing
            GC.SuppressFinalize(this);
        }
    }
}
