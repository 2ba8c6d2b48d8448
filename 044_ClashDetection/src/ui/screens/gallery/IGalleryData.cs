/*
 * Minimum data a gallery item exposes: id, title and creation date.
 */
using System;

namespace ui.screens.gallery
{
    public interface IGalleryData
    {
        string Id { get; }
        string Title { get; }
        DateTime DateCreated { get; }
    }
}
