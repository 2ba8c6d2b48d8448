/*
 * Names the states ICdeInfoView.State reports, with Hidden as the zero default.
 */
#nullable enable

using aux;
using ui6;

public enum CdeInfoState
{
    Hidden,
    FileExt,
    Texture,
    Loading,
    Folder,
}
