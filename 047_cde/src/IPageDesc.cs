/*
 * Describes a document page by native handle and index, and says whether it is valid.
 */
using System;

public interface IPageDesc
{
    IntPtr Handle { get; }
    int PageIdx { get; }

    bool IsValid { get; }
}
