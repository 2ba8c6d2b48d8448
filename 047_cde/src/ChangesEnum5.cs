/*
 * Bit flags for changed item properties; values combine by OR and None is zero.
 */
using System;
using aux;
using vim;

[Flags]
public enum ChangesEnum5
{
    None = 0,
    Id = 1 << 0,
    Title = 1 << 1,
    ModificationDate = 1 << 2,
    VisualState = 1 << 3,
    Kind = 1 << 4,
}
