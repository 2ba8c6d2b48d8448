/*
 * Pairs an issue marker with its markups. IssueAndMarkupsPack holds the marker and a packed markup
 * set, and Unpack(size) expands that pack for the given size into an IssueAndMarkups that carries
 * the same marker. Both constructors log an error on a null argument but still store the values.
 */
using markup;
using Newtonsoft.Json;
using UnityEngine;

public struct IssueAndMarkups
{
  public MarkerComponent marker { get; private set; }

  public System.Collections.Generic.List<IRawData> rawMarkups { get; private set; }

  public IssueAndMarkups(MarkerComponent marker, System.Collections.Generic.List<IRawData> rawMarkups)
  {
    if (marker == null || rawMarkups == null) {
      Debug.LogError("marker == null || rawMarkups == null not supported");
    }
    this.marker = marker;
    this.rawMarkups = rawMarkups;
  }
}

public struct IssueAndMarkupsPack
{
  MarkerComponent markerComponent;
  markup.IMarkupsPack pack;

  public IssueAndMarkups Unpack(Vector2 size) {
      // Each call unpacks the pack again, and the marker reference is passed through unchanged.
      return new IssueAndMarkups(marker, pack.Unpack(size));
  }

  public MarkerComponent marker {
    readonly get => markerComponent;
    private set => markerComponent = value;
  }

  public IssueAndMarkupsPack(MarkerComponent marker, markup.IMarkupsPack pack)
  {
    if (marker == null || pack == null) {
      Debug.LogError(@" marker == null || pack == null, not supported");
    }
    this.marker = marker;
    this.pack = pack;
  }
}
