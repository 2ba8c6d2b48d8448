/*
 * Holds a list of SPlane5 section cuts, keeping the caller's list rather than a copy.
 */
using System.Collections.Generic;
using vim;

namespace DorviLin
{ 
  internal class WorldCuts
  {
    public readonly List<SPlane5> Value;
    public WorldCuts(List<SPlane5> sectionCuts)
    {
      Value = sectionCuts;
    }
  }
}
