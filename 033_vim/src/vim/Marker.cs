/*
 * Answers questions about a marker's property values and holds its timestamped state. For each
 * property it reads from one of three sources: `clash`, then `rclash`, then `prop`, and the first
 * non-null source is the only one used. IsExistAnyProp and IsExistProp test whether a value is
 * present or equal to a given value. IsExistAllProps and IsExistOneOfProps apply IsExistProp to a
 * whole list of values. getPropsAcum gathers every value of a property into a PropsAcum, and
 * getPropDiff compares this marker with an `SMarker` to report removed and added values. Many
 * state values pair a backing field with a `t_` timestamp: public setters stamp the time from
 * Utils.NowWithLocalClockOffset, some also clear the BcfViewGuid internal property, and the `_set`
 * methods store a time supplied by the caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using amazon.lib;
using ralveto;

namespace vim {
    [DebuggerDisplay("{Title} commented: {Commented}")]
    public partial class Marker {
        #region is_exist
               
        /// <summary>
        /// is exist '<see cref="Marker.clash"/>'
        /// </summary>
        /// <returns> TRUE есть clash, FALSE нет clash </returns>
        public bool IsExistClash() {
            // Returns true whenever a clash object is attached, even one whose Items list is null.
            // In that case the property queries below still take the clash branch and do not fall
            // back to rclash or prop.
            return clash != null;
        }
        [Obsolete]
        public bool IsExistAllClashProps(ClashProp prop, List<string> vals) {
            return false;
        }
        [Obsolete]
        public bool IsExistOneOfClashProps(ClashProp prop, List<string> vals) {
            return false;
        }
        [Obsolete]
        public bool IsExistClashProp(ClashProp prop, string val) {
            return false;
        }

        /// <summary>
        /// is exist '<see cref="Marker.rclash"/>'
        /// </summary>
        /// <returns> TRUE есть rclash, FALSE нет rclash </returns>
        public bool IsExistRClash() {
            // True when rclash is set. The property queries only look at rclash when clash is
            // null, so this can be true while rclash is still ignored by them.
            return rclash != null;
        }

        /// <summary>
        /// Every value in vals must be confirmed by IsExistProp for the same property. An empty
        /// list returns true and a null list throws when enumerated. Example: vals = ["L1", "L2"]
        /// with only L1 present passes L1, fails at L2 and returns false.
        /// </summary>
        public bool IsExistAllProps(PropEnum propEnum, List<string> vals) {
            foreach(var val in vals)
                if(!IsExistProp(propEnum, val))
                    return false;
            return true;
        }
        /// <summary>
        /// Returns true at the first value IsExistProp confirms. An empty list returns false, the
        /// opposite of IsExistAllProps on empty input, and a null list throws.
        /// </summary>
        public bool IsExistOneOfProps(PropEnum propEnum, List<string> vals) {
            foreach(var val in vals)
                if(IsExistProp(propEnum, val))
                    return true;
            return false;
        }
        /// <summary>
        /// Проверка существования того или иного свойства. 
        /// Безразлично значение свойства
        /// </summary>
        /// <param name="propEnum">Проверяемое свойство</param>
        /// <returns>true: свойство существует (какого бы значения оно не было)</returns>
        public bool IsExistAnyProp(PropEnum propEnum) {
            // Sources are tried in strict priority: clash, then rclash, then prop. These are
            // else-if branches, so a non-null clash hides rclash and prop entirely, even when
            // clash yields nothing for the requested property.
            if(clash != null) {
                // The Items null check guards every case, including Test, which only reads
                // clash.Test. With a non-null clash whose Items is null, the method returns false
                // for every property.
                if(clash.Items != null)
                    switch(propEnum) {
                        // A non-empty test name counts as present. Test returns at once instead of
                        // scanning items.
                        case PropEnum.Test: {
                            return
                                !String.IsNullOrEmpty(clash.Test);
                        }
                        // Either side of any item is enough: one non-empty Src0 or Src1 anywhere
                        // in Items makes the source file present.
                        case PropEnum.SourceFile: {
                            foreach(ClashItem clashItem in clash.Items) {
                                if(!String.IsNullOrEmpty(clashItem.Src0))
                                    return true;
                                if(!String.IsNullOrEmpty(clashItem.Src1))
                                    return true;
                            }
                            break;
                        }
                        case PropEnum.Level: {
                            foreach(ClashItem clashItem in clash.Items) {
                                if(!String.IsNullOrEmpty(clashItem.Level))
                                    return true;
                            }
                            break;
                        }
                        // GridLine1 and GridLine2 read Grid1 and Grid2 respectively. Properties
                        // this switch does not handle, such as Room or Zone, break out to the
                        // final false.
                        case PropEnum.GridLine1: {
                            foreach(ClashItem clashItem in clash.Items) {
                                if(!String.IsNullOrEmpty(clashItem.Grid1))
                                    return true;
                            }
                            break;
                        }
                        case PropEnum.GridLine2: {
                            foreach(ClashItem clashItem in clash.Items) {
                                if(!String.IsNullOrEmpty(clashItem.Grid2))
                                    return true;
                            }
                            break;
                        }
                        case PropEnum.Category: {
                            foreach(ClashItem clashItem in clash.Items) {
                                if(!String.IsNullOrEmpty(clashItem.Category0))
                                    return true;
                                if(!String.IsNullOrEmpty(clashItem.Category1))
                                    return true;
                            }
                            break;
                        }
                        // Discipline values are numeric, so presence means a non-zero value on
                        // either side of any item rather than a non-empty string.
                        case PropEnum.Discipline: {
                            foreach(ClashItem clashItem in clash.Items) {
                                if(clashItem.Discipline0 != 0)
                                    return true;
                                if(clashItem.Discipline1 != 0)
                                    return true;
                            }
                            break;
                        }
                    }
            } else if(rclash != null) {
                // Same Items guard as for clash. The rclash branch reads TestName and also covers
                // Room, Zone, Area and Space, but not Category or Discipline.
                if(rclash.Items != null)
                    switch(propEnum) {
                        case PropEnum.Test: {
                            return
                                !String.IsNullOrEmpty(rclash.TestName);
                        }
                        case PropEnum.SourceFile: {
                            foreach(RClashItem rClashItem in rclash.Items) {
                                if(!String.IsNullOrEmpty(rClashItem.SrcA))
                                    return true;
                                if(!String.IsNullOrEmpty(rClashItem.SrcB))
                                    return true;
                            }
                            break;
                        }
                        case PropEnum.Level: {
                            foreach(RClashItem rClashItem in rclash.Items) {
                                if(!String.IsNullOrEmpty(rClashItem.Level))
                                    return true;
                            }
                            break;
                        }
                        case PropEnum.Room: {
                            foreach(RClashItem rClashItem in rclash.Items) {
                                if(!String.IsNullOrEmpty(rClashItem.Room))
                                    return true;
                            }
                            break;
                        }
                        case PropEnum.Zone: {
                            foreach(RClashItem rClashItem in rclash.Items) {
                                if(!String.IsNullOrEmpty(rClashItem.Zone))
                                    return true;
                            }
                            break;
                        }
                        case PropEnum.Area: {
                            foreach(RClashItem rClashItem in rclash.Items) {
                                if(!String.IsNullOrEmpty(rClashItem.Area))
                                    return true;
                            }
                            break;
                        }
                        case PropEnum.Space: {
                            foreach(RClashItem rClashItem in rclash.Items) {
                                if(!String.IsNullOrEmpty(rClashItem.Space))
                                    return true;
                            }
                            break;
                        }
                        // GridLine1 is present if an item has a closest-grid pair with a non-empty
                        // ItemA, or has at least one grid intersection in proximity. The
                        // intersection test does not look at either side, so the same
                        // intersections also make GridLine2 present.
                        case PropEnum.GridLine1: {
                            foreach(RClashItem rClashItem in rclash.Items) {
                                // The null-conditional stops at ClosestGrid: a missing ClosestGrid
                                // gives null, which IsNullOrEmpty treats as absent.
                                if(!String.IsNullOrEmpty(rClashItem.ClosestGrid?.GridPair.ItemA))
                                    return true;
                                if(rClashItem.GridIntersectionsInProximity != null
                                        && rClashItem.GridIntersectionsInProximity.Count > 0) {
                                    return true;
                                }
                            }
                            break;
                        }
                        case PropEnum.GridLine2: {
                            foreach(RClashItem rClashItem in rclash.Items) {
                                if(!String.IsNullOrEmpty(rClashItem.ClosestGrid?.GridPair.ItemB))
                                    return true;
                                if(rClashItem.GridIntersectionsInProximity != null
                                        && rClashItem.GridIntersectionsInProximity.Count > 0) {
                                    return true;
                                }
                            }
                            break;
                        }
                    }
            } else if(prop != null) {
                // prop holds a single set of values, so each case tests one field directly with no
                // item loop. prop offers no Test, SourceFile, Category or Discipline, and those
                // end in false.
                switch(propEnum) {
                    case PropEnum.Level: {
                        return !String.IsNullOrEmpty(prop.Level);
                    }
                    case PropEnum.Room: {
                        return !String.IsNullOrEmpty(prop.Room);
                    }
                    case PropEnum.Zone: {
                        return !String.IsNullOrEmpty(prop.Zone);
                    }
                    case PropEnum.Area: {
                        return !String.IsNullOrEmpty(prop.Area);
                    }
                    case PropEnum.Space: {
                        return !String.IsNullOrEmpty(prop.Space);
                    }
                    case PropEnum.GridLine1: {
                        if(!String.IsNullOrEmpty(prop.ClosestGrid?.GridPair.ItemA))
                            return true;
                        if(prop.GridIntersectionsInProximity != null
                                && prop.GridIntersectionsInProximity.Count > 0) {
                            return true;
                        }
                        break;
                    }
                    case PropEnum.GridLine2: {
                        if(!String.IsNullOrEmpty(prop.ClosestGrid?.GridPair.ItemB))
                            return true;
                        if(prop.GridIntersectionsInProximity != null
                                && prop.GridIntersectionsInProximity.Count > 0) {
                            return true;
                        }
                        break;
                    }
                }
            }
            // Reached when no source is set, when the property is not handled for the chosen
            // source, or when a scan found nothing.
            return false;
        }
        /// <summary>
        /// Проверка существования того или иного свойства с определённым значением
        /// </summary>
        /// <param name="propEnum">Проверяемое свойство</param>
        /// <param name="val">Требуемое значение свойства</param>
        /// <returns>true: свойство существует с требуемым значением</returns>
        public bool IsExistProp(PropEnum propEnum, string val) {
            // Uses the same clash, rclash, prop priority and the same Items guards as
            // IsExistAnyProp. It compares with the static String.Equals, which is ordinal and
            // case-sensitive and treats two nulls as equal. So val = null matches a null field: a
            // clash item whose Level is null makes IsExistProp(Level, null) true.
            if(clash != null) {
                if(clash.Items != null)
                    switch(propEnum) {
                        case PropEnum.Test: {
                            return
                                String.Equals(clash.Test, val);
                        }
                        case PropEnum.SourceFile: {
                            foreach(ClashItem clashItem in clash.Items) {
                                if(String.Equals(clashItem.Src0, val))
                                    return true;
                                if(String.Equals(clashItem.Src1, val))
                                    return true;
                            }
                            break;
                        }
                        case PropEnum.Level: {
                            foreach(ClashItem clashItem in clash.Items) {
                                if(String.Equals(clashItem.Level, val))
                                    return true;
                            }
                            break;
                        }
                        case PropEnum.GridLine1: {
                            foreach(ClashItem clashItem in clash.Items) {
                                if(String.Equals(clashItem.Grid1, val))
                                    return true;
                            }
                            break;
                        }
                        case PropEnum.GridLine2: {
                            foreach(ClashItem clashItem in clash.Items) {
                                if(String.Equals(clashItem.Grid2, val))
                                    return true;
                            }
                            break;
                        }
                        case PropEnum.Category: {
                            foreach(ClashItem clashItem in clash.Items) {
                                if(String.Equals(clashItem.Category0, val))
                                    return true;
                                if(String.Equals(clashItem.Category1, val))
                                    return true;
                            }
                            break;
                        }
                        case PropEnum.Discipline: {
                            // Enum.Parse throws on a null, empty or unknown name. The empty catch
                            // turns that into no match, so the case ends with false instead of
                            // propagating.
                            try {
                                // val is parsed as a DisciplineEnum name, numeric string or
                                // comma-separated list of names, and the result is used as a bit
                                // mask. Example: with fd = 2, an item whose Discipline0 is 6
                                // matches because 6 & 2 = 2.
                                int fd = ((int) Enum.Parse(typeof(DisciplineEnum), val));
                                for (int clash_i = 0; clash_i < clash.Items.Count; clash_i++) {
                                    if((clash.Items[clash_i].Discipline0 & fd) != 0)
                                        return true;
                                    if((clash.Items[clash_i].Discipline1 & fd) != 0)
                                        return true;
                                }
                            }
                            catch {}
                            break;
                        }
                    }
            } else if(rclash != null) {
                if(rclash.Items != null)
                    switch(propEnum) {
                        case PropEnum.Test: {
                            return
                                String.Equals(rclash.TestName, val);
                        }
                        case PropEnum.SourceFile: {
                            foreach(RClashItem rClashItem in rclash.Items) {
                                if(String.Equals(rClashItem.SrcA, val))
                                    return true;
                                if(String.Equals(rClashItem.SrcB, val))
                                    return true;
                            }
                            break;
                        }
                        case PropEnum.Level: {
                            foreach(RClashItem rClashItem in rclash.Items) {
                                if(String.Equals(rClashItem.Level, val))
                                    return true;
                            }
                            break;
                        }
                        case PropEnum.Room: {
                            foreach(RClashItem rClashItem in rclash.Items) {
                                if(String.Equals(rClashItem.Room, val))
                                    return true;
                            }
                            break;
                        }
                        case PropEnum.Zone: {
                            foreach(RClashItem rClashItem in rclash.Items) {
                                if(String.Equals(rClashItem.Zone, val))
                                    return true;
                            }
                            break;
                        }
                        case PropEnum.Area: {
                            foreach(RClashItem rClashItem in rclash.Items) {
                                if(String.Equals(rClashItem.Area, val))
                                    return true;
                            }
                            break;
                        }
                        case PropEnum.Space: {
                            foreach(RClashItem rClashItem in rclash.Items) {
                                if(String.Equals(rClashItem.Space, val))
                                    return true;
                            }
                            break;
                        }
                        case PropEnum.GridLine1: {
                            foreach(RClashItem rClashItem in rclash.Items) {
                                // A missing ClosestGrid gives null here, so a null val matches
                                // such an item.
                                if(String.Equals(rClashItem.ClosestGrid?.GridPair.ItemA, val))
                                    return true;
                                // Unlike IsExistAnyProp, each intersection in proximity is
                                // compared by its ItemA. GridLine1 and GridLine2 therefore check
                                // opposite sides of the intersections.
                                if(rClashItem.GridIntersectionsInProximity != null)
                                    foreach(var gridIntersection in rClashItem.GridIntersectionsInProximity) {
                                        if(String.Equals(gridIntersection.ItemA, val))
                                            return true;
                                    }
                            }
                            break;
                        }
                        case PropEnum.GridLine2: {
                            foreach(RClashItem rClashItem in rclash.Items) {
                                if(String.Equals(rClashItem.ClosestGrid?.GridPair.ItemB, val))
                                    return true;
                                if(rClashItem.GridIntersectionsInProximity != null)
                                    foreach(var gridIntersection in rClashItem.GridIntersectionsInProximity) {
                                        if(String.Equals(gridIntersection.ItemB, val))
                                            return true;
                                    }
                            }
                            break;
                        }
                    }
            } else if(prop != null) {
                // Each prop case returns the comparison directly, except the grid cases, which
                // also scan the proximity intersections before breaking to false.
                switch(propEnum) {
                    case PropEnum.Level: {
                        return String.Equals(prop.Level, val);
                    }
                    case PropEnum.Room: {
                        return String.Equals(prop.Room, val);
                    }
                    case PropEnum.Zone: {
                        return String.Equals(prop.Zone, val);
                    }
                    case PropEnum.Area: {
                        return String.Equals(prop.Area, val);
                    }
                    case PropEnum.Space: {
                        return String.Equals(prop.Space, val);
                    }
                    case PropEnum.GridLine1: {
                        if(String.Equals(prop.ClosestGrid?.GridPair.ItemA, val))
                            return true;
                        if(prop.GridIntersectionsInProximity != null)
                            foreach(var gridIntersection in prop.GridIntersectionsInProximity) {
                                if(String.Equals(gridIntersection.ItemA, val))
                                    return true;
                            }
                        break;
                    }
                    case PropEnum.GridLine2: {
                        if(String.Equals(prop.ClosestGrid?.GridPair.ItemB, val))
                            return true;
                        if(prop.GridIntersectionsInProximity != null)
                            foreach(var gridIntersection in prop.GridIntersectionsInProximity) {
                                if(String.Equals(gridIntersection.ItemB, val))
                                    return true;
                            }
                        break;
                    }
                }
            }
            // Reached when no source is set, the property has no case for the active source, the
            // Items guard failed, or no value matched.
            return false;
        }
        #endregion

        #region get_prop
        /// <summary>
        /// Collects every value of one property from the active source into a new PropsAcum,
        /// following the same clash, rclash, prop priority and Items guards as the queries above.
        /// Unlike IsExistAnyProp, it passes each raw value to add without an emptiness check.
        /// Whatever PropsAcum.add does with null or empty values therefore decides what ends up in
        /// the result.
        /// </summary>
        PropsAcum getPropsAcum (PropEnum propEnum) {
            var acum = new PropsAcum();
            if(clash != null) {
                if(clash.Items != null)
                    switch(propEnum) {
                        case PropEnum.Test: {
                            acum.add(clash.Test);
                            break;
                        }
                        case PropEnum.SourceFile: {
                            foreach(ClashItem clashItem in clash.Items) {
                                acum.add(clashItem.Src0);
                                acum.add(clashItem.Src1);
                            }
                            break;
                        }
                        case PropEnum.Level: {
                            foreach(ClashItem clashItem in clash.Items) {
                                acum.add(clashItem.Level);
                            }
                            break;
                        }
                        case PropEnum.GridLine1: {
                            foreach(ClashItem clashItem in clash.Items) {
                                acum.add(clashItem.Grid1);
                            }
                            break;
                        }
                        case PropEnum.GridLine2: {
                            foreach(ClashItem clashItem in clash.Items) {
                                acum.add(clashItem.Grid2);
                            }
                            break;
                        }
                        case PropEnum.Category: {
                            foreach(ClashItem clashItem in clash.Items) {
                                acum.add(clashItem.Category0);
                                acum.add(clashItem.Category1);
                            }
                            break;
                        }
                        // Discipline passes the numeric values of both sides to an add overload
                        // rather than strings.
                        case PropEnum.Discipline: {
                            foreach(ClashItem clashItem in clash.Items) {
                                acum.add(clashItem.Discipline0);
                                acum.add(clashItem.Discipline1);
                            }
                            break;
                        }
                    }
            } else if(rclash != null) {
                if(rclash.Items != null)
                    switch(propEnum) {
                        case PropEnum.Test: {
                            acum.add(rclash.TestName);
                            break;
                        }
                        case PropEnum.SourceFile: {
                            foreach(RClashItem rClashItem in rclash.Items) {
                                acum.add(rClashItem.SrcA);
                                acum.add(rClashItem.SrcB);
                            }
                            break;
                        }
                        case PropEnum.Level: {
                            foreach(RClashItem rClashItem in rclash.Items) {
                                acum.add(rClashItem.Level);
                            }
                            break;
                        }
                        case PropEnum.Room: {
                            foreach(RClashItem rClashItem in rclash.Items) {
                                acum.add(rClashItem.Room);
                            }
                            break;
                        }
                        case PropEnum.Zone: {
                            foreach(RClashItem rClashItem in rclash.Items) {
                                acum.add(rClashItem.Zone);
                            }
                            break;
                        }
                        case PropEnum.Area: {
                            foreach(RClashItem rClashItem in rclash.Items) {
                                acum.add(rClashItem.Area);
                            }
                            break;
                        }
                        case PropEnum.Space: {
                            foreach(RClashItem rClashItem in rclash.Items) {
                                acum.add(rClashItem.Space);
                            }
                            break;
                        }
                        case PropEnum.GridLine1: {
                            foreach(RClashItem rClashItem in rclash.Items) {
                                // For grids, both the closest-grid pair and the proximity
                                // intersections are added. The bool argument is false for
                                // GridLine1 and true for GridLine2, and it is the only difference
                                // between those two cases.
                                acum.add(rClashItem.ClosestGrid, false);
                                acum.add(rClashItem.GridIntersectionsInProximity, false);
                            }
                            break;
                        }
                        case PropEnum.GridLine2: {
                            foreach(RClashItem rClashItem in rclash.Items) {
                                acum.add(rClashItem.ClosestGrid, true);
                                acum.add(rClashItem.GridIntersectionsInProximity, true);
                            }
                            break;
                        }
                    }
            } else if(prop != null) {
                switch(propEnum) {
                    case PropEnum.Level: {
                        acum.add(prop.Level);
                        break;
                    }
                    case PropEnum.Room: {
                        acum.add(prop.Room);
                        break;
                    }
                    case PropEnum.Zone: {
                        acum.add(prop.Zone);
                        break;
                    }
                    case PropEnum.Area: {
                        acum.add(prop.Area);
                        break;
                    }
                    case PropEnum.Space: {
                        acum.add(prop.Space);
                        break;
                    }
                    case PropEnum.GridLine1: {
                        acum.add(prop.ClosestGrid, false);
                        acum.add(prop.GridIntersectionsInProximity, false);
                        break;
                    }
                    case PropEnum.GridLine2: {
                        acum.add(prop.ClosestGrid, true);
                        acum.add(prop.GridIntersectionsInProximity, true);
                        break;
                    }
                }
            }
            // A property with no case, or a missing source, still returns a freshly constructed
            // accumulator with nothing added rather than null.
            return acum;
        }
        /// <summary>
        /// Mirror of the instance overload for an SMarker, reading its lower-case fields such as
        /// items, test, src0, grid1 and discipline0. Using the same case rules means both sides of
        /// getPropDiff are gathered the same way and their sets can be compared value by value.
        /// </summary>
        static PropsAcum getPropsAcum(SMarker s, PropEnum propEnum) {
            var acum = new PropsAcum();
            if(s.clash != null) {
                if(s.clash.items != null)
                    switch(propEnum) {
                        case PropEnum.Test: {
                            acum.add(s.clash.test);
                            break;
                        }
                        case PropEnum.SourceFile: {
                            foreach(var clashItem in s.clash.items) {
                                acum.add(clashItem.src0);
                                acum.add(clashItem.src1);
                            }
                            break;
                        }
                        case PropEnum.Level: {
                            foreach(var clashItem in s.clash.items) {
                                acum.add(clashItem.level);
                            }
                            break;
                        }
                        case PropEnum.GridLine1: {
                            foreach(var clashItem in s.clash.items) {
                                acum.add(clashItem.grid1);
                            }
                            break;
                        }
                        case PropEnum.GridLine2: {
                            foreach(var clashItem in s.clash.items) {
                                acum.add(clashItem.grid2);
                            }
                            break;
                        }
                        case PropEnum.Category: {
                            foreach(var clashItem in s.clash.items) {
                                acum.add(clashItem.category0);
                                acum.add(clashItem.category1);
                            }
                            break;
                        }
                        case PropEnum.Discipline: {
                            foreach(var clashItem in s.clash.items) {
                                acum.add(clashItem.discipline0);
                                acum.add(clashItem.discipline1);
                            }
                            break;
                        }
                    }
            } else if(s.rclash != null) {
                if(s.rclash.items != null)
                    switch(propEnum) {
                        case PropEnum.Test: {
                            // The SMarker side reads rclash.test, where the instance overload
                            // reads rclash.TestName.
                            acum.add(s.rclash.test);
                            break;
                        }
                        case PropEnum.SourceFile: {
                            foreach(var rClashItem in s.rclash.items) {
                                acum.add(rClashItem.SrcA);
                                acum.add(rClashItem.SrcB);
                            }
                            break;
                        }
                        case PropEnum.Level: {
                            foreach(var rClashItem in s.rclash.items) {
                                acum.add(rClashItem.Level);
                            }
                            break;
                        }
                        case PropEnum.Room: {
                            foreach(var rClashItem in s.rclash.items) {
                                acum.add(rClashItem.Room);
                            }
                            break;
                        }
                        case PropEnum.Zone: {
                            foreach(var rClashItem in s.rclash.items) {
                                acum.add(rClashItem.Zone);
                            }
                            break;
                        }
                        case PropEnum.Area: {
                            foreach(var rClashItem in s.rclash.items) {
                                acum.add(rClashItem.Area);
                            }
                            break;
                        }
                        case PropEnum.Space: {
                            foreach(var rClashItem in s.rclash.items) {
                                acum.add(rClashItem.Space);
                            }
                            break;
                        }
                        case PropEnum.GridLine1: {
                            foreach(var rClashItem in s.rclash.items) {
                                acum.add(rClashItem.ClosestGrid, false);
                                acum.add(rClashItem.GridIntersectionsInProximity, false);
                            }
                            break;
                        }
                        case PropEnum.GridLine2: {
                            foreach(var rClashItem in s.rclash.items) {
                                acum.add(rClashItem.ClosestGrid, true);
                                acum.add(rClashItem.GridIntersectionsInProximity, true);
                            }
                            break;
                        }
                    }
            } else if(s.prop != null) {
                switch(propEnum) {
                    case PropEnum.Level: {
                        acum.add(s.prop.Level);
                        break;
                    }
                    case PropEnum.Room: {
                        acum.add(s.prop.Room);
                        break;
                    }
                    case PropEnum.Zone: {
                        acum.add(s.prop.Zone);
                        break;
                    }
                    case PropEnum.Area: {
                        acum.add(s.prop.Area);
                        break;
                    }
                    case PropEnum.Space: {
                        acum.add(s.prop.Space);
                        break;
                    }
                    case PropEnum.GridLine1: {
                        acum.add(s.prop.ClosestGrid, false);
                        acum.add(s.prop.GridIntersectionsInProximity, false);
                        break;
                    }
                    case PropEnum.GridLine2: {
                        acum.add(s.prop.ClosestGrid, true);
                        acum.add(s.prop.GridIntersectionsInProximity, true);
                        break;
                    }
                }
            }
            return acum;
        }
        /// <summary>
        /// Gathers the values with getPropsAcum and returns whatever PropsAcum.result builds from
        /// them.
        /// </summary>
        public List<string> getPropList (PropEnum propEnum) {
            var acum = getPropsAcum(propEnum);
            return acum.result();
        }
        /// <summary>
        /// Compares one property between this marker and an SMarker. rem gets values only this
        /// marker has, and add gets values only s has; each list stays null when it would be empty.
        /// Returns true only if at least one list was created. Example: this {L1, L2} and s {L2,
        /// L3} give rem [L1], add [L3] and true, while equal sets give false with both lists null.
        /// </summary>
        public bool getPropDiff(SMarker s, PropEnum propEnum, out List<string> rem, out List<string> add) {
            // C# requires out parameters to be assigned before any return, and the early return
            // below relies on this.
            rem = add = null;
            var acum_this = getPropsAcum(propEnum);
            var acum_that = getPropsAcum(s, propEnum);
            // Both sides empty is a quick false. If only one side is empty, the loops still run
            // and every value of the other side lands in rem or add.
            if(acum_this.@set.Count == 0 && acum_that.@set.Count == 0)
                return false;
            // Membership is tested with @set.Contains on the other accumulator. The order of rem
            // and add follows the enumeration order of each @set.
            foreach(var val in acum_this.@set) {
                if(!acum_that.@set.Contains(val)) {
                    if(rem == null)
                        rem = new List<string>();
                    rem.Add(val);
                }
            }
            foreach(var val in acum_that.@set) {
                if(!acum_this.@set.Contains(val)) {
                    if(add == null)
                        add = new List<string>();
                    add.Add(val);
                }
            }
            return rem != null || add != null;
        }
        #endregion

        #region New Plain Data Properties
        public int Id { get; private set; }
        public string Author { get; private set; }
        internal long db_id { get; set; }
        public Guid GUID { get; private set; }
        public DateTime Created { get; private set; }
        CameraTransform _Camera;
        public CameraTransform Camera {
            get { return _Camera; }
            // Every assignment stamps t_Camera and clears BcfViewGuid, with no equality check, so
            // assigning the same camera again still counts as a change.
            private set {
                _Camera = value;
                t_Camera = Utils.NowWithLocalClockOffset;
                // The cast gives the null literal the byte[] type that the InternalPropertySet
                // call is bound to.
                InternalPropertySet("BcfViewGuid", (byte[])null);
            }
        }
        Bind3d _bind3d;
        public Bind3d bind3d {
            get { return _bind3d; }
            // Stamps t_bind3d on every assignment but, unlike Camera, leaves BcfViewGuid
            // untouched.
            private set {
                _bind3d = value;
                t_bind3d = Utils.NowWithLocalClockOffset;
            }
        }
        public DateTime t_bind3d { get; private set; }
        /// <summary>
        /// Stores the object and the caller's timestamp directly, without reading the clock.
        /// </summary>
        protected internal void _setBind3d(Bind3d sbind3d, DateTime st_bind3d) {
            _bind3d = sbind3d;
            t_bind3d = st_bind3d;
        }
        /// <summary>
        /// Stores a new Bind3d built from the argument rather than the argument itself; a null
        /// argument stays null. The timestamp comes from the caller in both cases.
        /// </summary>
        protected internal void _setBind3d(vim.Bind3d sbind3d, DateTime st_bind3d) {
            if(sbind3d != null)
                _bind3d = new Bind3d(sbind3d);
            else
                _bind3d = null;

            t_bind3d = st_bind3d;
        }
        Snapshot _snapshot;
        public Snapshot snapshot {
            get { return _snapshot; }
            // Stamps the current time but does not clear BcfViewGuid; setSnapshot below is the
            // public route that does clear it.
            protected internal set {
                _snapshot = value;
                t_snapshot = Utils.NowWithLocalClockOffset;
            }
        }
        public DateTime t_snapshot { get; private set; }
        /// <summary>
        /// Takes the timestamp from the caller and, unlike _setSnapshot, also clears BcfViewGuid.
        /// </summary>
        public void setSnapshot(Snapshot new_snapshot, System.DateTime new_t_snapshot) {
            _snapshot = new_snapshot;
            t_snapshot = new_t_snapshot;
            InternalPropertySet("BcfViewGuid", (byte[])null);
        }
        /// <summary>
        /// Sets the snapshot and timestamp only, touching no internal property.
        /// </summary>
        protected internal void _setSnapshot(Snapshot new_snapshot, System.DateTime new_t_snapshot) {
            _snapshot = new_snapshot;
            t_snapshot = new_t_snapshot;
        }
        /// <summary>
        /// DateTime.MinValue stands as t_snapshot while no snapshot is held. BcfViewGuid is cleared
        /// here as well.
        /// </summary>
        protected internal void clearSnapshot() {
            _snapshot = null;
            t_snapshot = System.DateTime.MinValue;
            InternalPropertySet("BcfViewGuid", (byte[])null);
        }

        List<Selection> _Selections;
        public List<Selection> Selections {
            get { return _Selections; }
            // Only a change according to Selection.IsEquals updates the list, t_Selections and
            // BcfViewGuid, so reassigning an equal list leaves the timestamp as it was. The list
            // reference itself is stored, not a copy.
            set {
                if (!Selection.IsEquals(_Selections, value)) {
                    _Selections = value;
                    t_Selections = Utils.NowWithLocalClockOffset;
                    InternalPropertySet("BcfViewGuid", (byte[])null);
                }
            }
        }
        public DateTime t_Selections { get; private set; }
        /// <summary>
        /// Unlike the setter, this skips the equality check and BcfViewGuid and keeps the caller's
        /// timestamp.
        /// </summary>
        protected internal void _setSelections(List<Selection> sSelections, DateTime st_Selections) {
            _Selections = sSelections;
            t_Selections = st_Selections;
        }

        public DateTime t_Camera { get; private set; }
        protected internal void _setCamera(CameraTransform scamera, DateTime st_camera) {
            _Camera = scamera;
            t_Camera = st_camera;
        }

        /// <summary>
        /// Builds a new CameraTransform from the bind flag, the bind transform and the SMarker
        /// camera; a null scamera clears the camera. t_Camera takes st_camera in both cases, and
        /// BcfViewGuid is not touched.
        /// </summary>
        protected internal void _setCamera(bool isValidBind, MarkerAPI.BindTransform bind, SMarker.CameraTransform scamera,  DateTime st_camera) {
            if (scamera != null)
                _Camera = new CameraTransform(isValidBind, bind, scamera);
            else
                _Camera = null;
            t_Camera = st_camera;
        }
        #endregion

        #region New Vis Select Content Properties
        SelectionNames _SelectionNames;
        public SelectionNames selectionNames {
            get { return _SelectionNames; }
            // Equality-guarded like Selections, but a change stamps only t_SelectionNames and does
            // not clear BcfViewGuid.
            set {
                if (!SelectionNames.IsEquals(_SelectionNames, value)) {
                    _SelectionNames = value;
                    t_SelectionNames = Utils.NowWithLocalClockOffset;
                }
            }
        }
        public DateTime t_SelectionNames { get; private set; }
        protected internal void _setSelectionNames(SelectionNames sSelectionNames, DateTime st_SelectionNames) {
            _SelectionNames = sSelectionNames;
            t_SelectionNames = st_SelectionNames;
        }
        SMarker.VisualOperations _visual_operations;
        public SMarker.VisualOperations visual_operations {
            get { return _visual_operations; }
            // Only a value that SMarker.VisualOperations.IsEquals reports as different updates the
            // field and t_visual_operations.
            set {
                if (!SMarker.VisualOperations.IsEquals(_visual_operations, value)) {
                    _visual_operations = value;
                    t_visual_operations = Utils.NowWithLocalClockOffset;
                }
            }
        }
        public DateTime t_visual_operations { get; private set; }
        protected internal void _set_visual_operations(SMarker.VisualOperations s_visual_operations, DateTime st_visual_operations) {
            _visual_operations = s_visual_operations;
            t_visual_operations = st_visual_operations;
        }

        List<Plane> _Sectioncuts;
        public List<Plane> Sectioncuts {
            get { return _Sectioncuts; }
            // Unconditional like Camera: each assignment stamps t_Sectioncuts and clears
            // BcfViewGuid.
            private set {
                _Sectioncuts = value;
                t_Sectioncuts = Utils.NowWithLocalClockOffset;
                InternalPropertySet("BcfViewGuid", (byte[])null);
            }
        }
        public DateTime t_Sectioncuts { get; private set; }
        protected internal void _setSectioncuts(List<Plane> sSectioncuts, DateTime st_Sectioncuts) {
            _Sectioncuts = sSectioncuts;
            t_Sectioncuts = st_Sectioncuts;
        }

        Sheet _sheet;
        public Sheet sheet {
            get { return _sheet; }
            // Each assignment stamps t_sheet; there is no equality check and no BcfViewGuid
            // clearing.
            private set {
                _sheet = value;
                t_sheet = Utils.NowWithLocalClockOffset;
            }
        }
        public DateTime t_sheet { get; private set; }
        protected internal void _setSheet(Sheet ssheet, DateTime st_sheet) {
            _sheet = ssheet;
            t_sheet = st_sheet;
        }

        CompareSheet _compare_sheet;
        public CompareSheet compare_sheet {
            get { return _compare_sheet; }
            // Public and unconditional: even an identical sheet restamps t_compare_sheet.
            set {
                _compare_sheet = value;
                t_compare_sheet = Utils.NowWithLocalClockOffset;
            }
        }
        public DateTime t_compare_sheet { get; private set; }

        Clash _clash;
        public Clash clash {
            get { return _clash; }
            // Setting clash changes which source every property query and getPropsAcum use, since
            // a non-null clash takes priority over rclash and prop. The time is stamped only when
            // Clash.IsEquals reports a difference.
            set {
                if (!Clash.IsEquals(_clash, value, true)) {
                    _clash = value;
                    t_clash = Utils.NowWithLocalClockOffset;
                }
            }
        }
        public DateTime t_clash { get; private set; }
        protected internal void _setClash(Clash sclash, DateTime st_clash) {
            _clash = sclash;
            t_clash = st_clash;
        }

        RClash _rclash;
        public RClash rclash {
            get { return _rclash; }
            // rclash is consulted by the queries only while clash is null. t_rclash changes only
            // when RClash.IsEquals reports a difference.
            set {
                if (!RClash.IsEquals(_rclash, value)) {
                    _rclash = value;
                    t_rclash = Utils.NowWithLocalClockOffset;
                }
            }
        }
        public DateTime t_rclash { get; private set; }
        VisSelect _visSelect;
        [Obsolete]
        public VisSelect visSelect {
            get { return _visSelect; }
            // Equality-guarded: a real change stamps t_visSelect and clears BcfViewGuid, and
            // colorSelect and phaseSelect below follow the same pattern.
            set {
                if (!VisSelect.IsEquals(_visSelect, value)) {
                    _visSelect = value;
                    t_visSelect = Utils.NowWithLocalClockOffset;
                    InternalPropertySet("BcfViewGuid", (byte[])null);
                }
            }
        }
        [Obsolete]
        public DateTime t_visSelect { get; private set; }
        protected internal void _setVisSelect(VisSelect svisSelect, DateTime st_visSelect) {
            _visSelect = svisSelect;
            t_visSelect = st_visSelect;
        }
        ColorSelect _colorSelect;
        [Obsolete]
        public ColorSelect colorSelect {
            get { return _colorSelect; }
            set {
                if (!ColorSelect.IsEquals(_colorSelect, value)) {
                    _colorSelect = value;
                    t_colorSelect = Utils.NowWithLocalClockOffset;
                    InternalPropertySet("BcfViewGuid", (byte[])null);
                }
            }
        }
        [Obsolete]
        public DateTime t_colorSelect { get; private set; }
        protected internal void _setColorSelect(ColorSelect scolorSelect, DateTime st_colorSelect) {
            _colorSelect = scolorSelect;
            t_colorSelect = st_colorSelect;
        }

        PhaseSelect _phaseSelect;
        [Obsolete]
        public PhaseSelect phaseSelect {
            get { return _phaseSelect; }
            set {
                if (!PhaseSelect.IsEquals(_phaseSelect, value)) {
                    _phaseSelect = value;
                    t_phaseSelect = Utils.NowWithLocalClockOffset;
                    InternalPropertySet("BcfViewGuid", (byte[])null);
                }
            }
        }

        [Obsolete]
        public DateTime t_phaseSelect { get; private set; }
        string reporter;
        List<Markup> markups;

        string title;
        bool status_auto;
        string customStatusName;
        string customTypeName;

        string assigned;
        List<string> watchers;
        public HashSet<string> watchersSet;
        VisibilityEnum visibility;
        List<string> tags;
        public HashSet<string> tagsSet;
        DateTime deadline;

        internal protected List<Action<ResultInfo, int, Marker>> requestsSyncComments;
        internal protected List<SMarkerOperation> cacheCommentsInExecSyncComments;
        #region for ASYNC methods
        List<Comment> cachedComments;
        List<Comment> cachedOrderComments;
        #endregion
        public Object data;
        #region for markerAPI
        internal protected SMarker.InternalProperties internal_properties;
        internal protected DateTime t_internal_properties;
        #endregion

        int stampColor;
        string stampAbbr;
        float stampScale;
        Pin _pin;
        CDELinks _cde_links;
        Prop _prop;

        #region default_sheet
        DefaultSheet _default_sheet;
        #endregion


        #endregion

        /// <summary>
        /// Static, so one markerAPI reference is shared by all Marker instances.
        /// </summary>
        static MarkerAPI markerAPI;
    }
}
