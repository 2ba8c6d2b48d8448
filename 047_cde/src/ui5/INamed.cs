/*
 * Something with a Title that can be compared for equality with other INamed values.
 */
using System;

namespace ui5
{
    public interface INamed : IEquatable<INamed>
    {
        string Title { get; }
    }
}
