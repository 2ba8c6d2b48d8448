/*
 * Holds SPlane5 section cuts and converts each one, in order, to a Marker.Plane.
 */
using System.Collections.Generic;
using System.Linq;
using vim;

namespace DorviLin
{
  internal class ViewerCuts
  {
    public readonly List<SPlane5> Value;
    public ViewerCuts(List<SPlane5> sectionCuts)
    {
      // Keeps the caller's list itself, not a copy.
      Value = sectionCuts;
    }

    public List<Marker.Plane> ToPlanes()
    {
      return Value.Select(p => new Marker.Plane(p)).ToList();
    }
  }
}
