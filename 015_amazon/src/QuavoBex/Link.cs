// Written from its callers: no file of the tree holds QuavoBex.Link. QuavoBex.RPC (rpc.cs) listens
// on it under its worker id, and 005's LinkDevice (the USB link to a device) derives from it.
using System;
using System.Collections.Generic;

namespace QuavoBex
{
    /// <summary>
    /// A connection to one device that carries messages tagged with the id of the worker they are
    /// for. A subclass moves the bytes; this class hands what arrives to the listener of that id
    /// and tells every listener when the link comes up or goes down.
    /// </summary>
    public abstract class Link
    {
        public interface IListener
        {
            void OnLinkMessage(byte[] msg);
            void OnLinkConnected();
            void OnLinkDisconnected();
        }

        private readonly Dictionary<int, IListener> listeners = new Dictionary<int, IListener>();

        public abstract bool IsConnected { get; }

        /// <summary>
        /// Sends a message to the worker with this id on the other side.
        /// </summary>
        public abstract void Post(int id, byte[] msg);

        public abstract void Stop();

        /// <summary>
        /// The listener of this id gets the messages tagged with it; a later listener replaces an earlier one.
        /// </summary>
        public void AddListener(int id, IListener listener)
        {
            lock (listeners)
                listeners[id] = listener;
        }

        private List<IListener> Listeners()
        {
            lock (listeners)
                return new List<IListener>(listeners.Values);
        }

        /// <summary>
        /// A message arrived for worker id; one without a listener is dropped.
        /// </summary>
        protected void OnMessage(int id, byte[] msg)
        {
            IListener listener;
            lock (listeners)
                listeners.TryGetValue(id, out listener);
            if (listener == null)
            {
                amazon.lib.Log.Write("Link: no listener for message {0}", id);
                return;
            }
            listener.OnLinkMessage(msg);
        }

        protected void OnConnected()
        {
            foreach (var l in Listeners())
                l.OnLinkConnected();
        }

        protected void OnDisconnected()
        {
            foreach (var l in Listeners())
                l.OnLinkDisconnected();
        }
    }
}
