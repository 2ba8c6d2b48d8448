using System.Collections.Generic; // List
using System.Linq;


using UnityEngine;


/// <summary>
/// Named data with an id. The id is unique but may change, so do not store it as a permanent key.
/// </summary>
public interface IUniqueData : IGotName {
    string Id { get; }  // id must be unique but can change (e.g. user changed scene scale, from 1.0 to 2.0)
}
