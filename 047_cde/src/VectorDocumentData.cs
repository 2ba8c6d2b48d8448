/*
 * Reference-counted wrapper around an open native vector document. Retain and Release count users,
 * and when the count reaches zero the document is handed once to
 * VectorDocumentProcessor.DropDocument. Dispose closes every cached page and then the document.
 * GetPage creates page descriptors lazily in a sorted cache and opens their native handles, either
 * directly on the processor thread or by queuing a task there.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using UnityEngine;

public sealed class VectorDocumentData
{
    public SortedList<int, VectorDocumentPageDesc> Pages { get; } = new SortedList<int, VectorDocumentPageDesc>();

    private readonly object _lock = new object();
    private int _refCount;
    /// <summary>
    /// Set on the release that reaches zero, so DropDocument runs only once. Retain clears it if
    /// the document is taken again before disposal.
    /// </summary>
    private bool _scheduledForDispose;

    public string Path { get; }
    public int TotalPagesCount { get; }
    public Vector2[] PagesExtents { get; }


    public nint Handle;

    public VectorDocumentData(string path, int pagesCount, nint _handle, Vector2[] pagesExtents)
    {
        Path = path;
        TotalPagesCount = pagesCount;
        Handle = _handle;
        PagesExtents = pagesExtents;
    }

    public void Retain()
    {
        lock (_lock)
        {
            _refCount++;
            _scheduledForDispose = false;
        }
    }

    public void Release(bool immediateClose = false)
    {
        lock (_lock)
        {
            _refCount--;
            // Stops when other references remain or a drop is already scheduled. For example, a
            // count going from 2 to 1 returns here, while 1 to 0 goes on to drop the document.
            if (_scheduledForDispose || _refCount > 0) return;
            _scheduledForDispose = true;
        }
        // Runs outside the lock after the flag is set.
        VectorDocumentProcessor.Instance.DropDocument(this, immediateClose);
    }

    /// <summary>
    /// Releases with immediate close when disposed, then clears Data so a repeated Dispose on the
    /// same value does nothing.
    /// </summary>
    public struct ScopeGuard : IDisposable
    {
        public VectorDocumentData Data { get; private set; }
        public ScopeGuard(VectorDocumentData data) => Data = data;
    	public void Dispose()
    	{
            if (Data == null) return;
            Data.Release(true);
            Data = null;
    	}
    }

    public bool IsReferenced {
        get {
            lock (_lock)
            {
                if (_refCount > 0) return true;
            }
            return false;
        }
    }

    public void Dispose()
    {
        ClosePages();
        VectorDocumentProcessor.DoCloseDocument(Handle);
    }

    private void ClosePages()
    {
        foreach (var p in Pages.Values)
        {
            p.Close();
        }
        Pages.Clear();
    }

    public bool GetPage(int pageIdx, out VectorDocumentPageDesc pd)
    {
        pd = null;
        if (!IsReferenced)
        {
            Debug.LogWarning("Trying get page for unreferenced document");
            return false;
        }
        // PagesExtents is indexed by this value, so it must lie in the range 0 to
        // TotalPagesCount-1.
        if (pageIdx < 0 || TotalPagesCount <= pageIdx) return false;

        lock (Pages)
        {
            if (!Pages.TryGetValue(pageIdx, out pd))
            {
                pd = new VectorDocumentPageDesc(pageIdx, PagesExtents[pageIdx]);
                Pages[pageIdx] = pd;
            }
        }

        // Returns true even when the open is only queued, so the caller may see pd with a zero
        // handle for a while.
        if (pd.Handle != IntPtr.Zero) return true;

        if (Thread.CurrentThread == VectorDocumentProcessor.Instance.Thread)
        {
            var ( handle, _) = OpenPage(Handle, pageIdx);
            pd.Handle = handle;
        }
        else
        {
            var localPd = pd;
            VectorDocumentProcessor.Instance.threadAddTask(() =>
            {
                // Checked again when the task runs, because by then the document may be
                // unreferenced or the page already opened.
                if (!IsReferenced || localPd.Handle != IntPtr.Zero) return;
                var ( handle, _) = OpenPage(Handle, pageIdx);
                localPd.Handle = handle;
            });
        }
        return true;
    }

    public bool IsPageOpened(int pageIdx)
    {
        // True once a descriptor is cached, even if its native handle is not open yet.
        return Pages.ContainsKey(pageIdx);
    }

    /// <summary>
    /// Extents are read only when the open yields a handle; otherwise they stay zero.
    /// </summary>
    private static (IntPtr, Vector2) OpenPage(IntPtr docHandle, int pageIdx)
    {
        var handle = IntPtr.Zero;
        VectorDocumentProcessor.DoOpenPage(docHandle, pageIdx, ref handle);
        var extents = Vector2.zero;
        if (handle != IntPtr.Zero)
        {
            VectorDocumentProcessor.DoGetPageExtents(handle, out extents);
        }
        return (handle, extents);
    }
}
