using aux;
using UnityEngine;

namespace markup
{
/// <summary>
/// Pack or markups to save and restore them
/// </summary>
public struct IssueMarkupPacks
{
  public IMarkupsPack markupsOverSheet { get; private set; }
  public IMarkupsPack markupsOverTexture { get; private set; }

  /// <summary>
  /// Either pack may be null when an issue has markups on only one surface.
  /// </summary>
  public IssueMarkupPacks(IMarkupsPack markupsOverSheet = null, IMarkupsPack markupsOverTexture = null)
  {
    this.markupsOverSheet = markupsOverSheet; this.markupsOverTexture = markupsOverTexture;
  }
}
}
