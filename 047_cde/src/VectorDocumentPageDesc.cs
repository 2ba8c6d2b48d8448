/*
 * Describes one page of an open vector document: its index, its extents and a native handle that
 * is valid when non-zero. Segments and viewports are fetched from the native page on first request
 * and cached until Close, which releases the handle. Text blocks are fetched again on every call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class VectorDocumentPageDesc : IPageDesc
{
    private IReadOnlyList<VectorDocumentProcessor.PathPoint> _segmentPoints;
    private IEnumerable<VectorDocumentProcessor.DocumentViewport> _documentViewports;
    private string _pageTexts;

    public Vector2 Extents { get; }

    public IntPtr Handle { get; set; }
    public int PageIdx { get; }

    public VectorDocumentPageDesc(int pageIdx, Vector2 extents)
    {
        PageIdx = pageIdx;
        Extents = extents;
    }

    public bool IsValid => Handle != IntPtr.Zero;

    public void Close()
    {
        // Closing a page that is not open does nothing, so Close can be called twice.
        if (!IsValid) return;

        VectorDocumentProcessor.DoClosePage(Handle);
        Handle = IntPtr.Zero;
        // Caches are dropped with the handle, so a page reopened later fetches fresh data.
        _segmentPoints = null;
        _documentViewports = null;
    }

    public IReadOnlyList<VectorDocumentProcessor.PathPoint> GetPageSegments()
    {
        // Returns null rather than an empty list for a page whose handle is not open.
        if (!IsValid) return null;
        if (_segmentPoints == null)
        {
            VectorDocumentProcessor.DoDumpPageSegments(Handle, out var segments);
            _segmentPoints = segments;
        }
        return _segmentPoints;
    }

    public IEnumerable<VectorDocumentProcessor.DocumentViewport> GetDocumentViewports()
    {
        if (!IsValid) return null;
        if (_documentViewports == null)
        {
            VectorDocumentProcessor.DoGetViewportData(Handle, out var viewports);
            _documentViewports = viewports;
        }
        return _documentViewports;
    }

    public fts.TextBlocks GetPageTextBlocks()
    {
        // Not cached, unlike segments and viewports, so each call goes to the native library.
        if (!IsValid) return null;
        return VectorDocumentProcessor.DoGetPageTextBlocks(Handle);
    }
}
