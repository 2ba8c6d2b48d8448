/*
 * Describes one selectable link preset by title and GUID. A preset without a GUID stands for all
 * 3D scenes.
 */
using System;

using aux;
using ui5;

public sealed class ProjectSelectedLinksPreset : INamed, IEquatable<INamed>
{
    public static readonly ProjectSelectedLinksPreset Default = new ProjectSelectedLinksPreset(null, null);

    public string Title
    {
        get
        {
            // Any preset with a null or empty GUID, including Default, shows the all-scenes text
            // instead of its own title.
            if (!string.IsNullOrEmpty(GUID))
            {
                return title;
            }
            else
            {
                return UserText.AllThreeDScenes;
            }
        }
    }

    public string GUID { get; }

    private readonly string title;

    public ProjectSelectedLinksPreset(string title, string guid)
    {
        this.title = title;
        this.GUID = guid;
    }

    /// <summary>
    /// Reference equality: two presets with the same title and GUID are not equal unless they are
    /// the same instance.
    /// </summary>
    public bool Equals(INamed other)
    {
        return this == other;
    }
}
