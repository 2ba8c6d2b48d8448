/*
 * Wraps one stored SGroup record as an editable clash group, following the same pattern as Clash:
 * getters read the record, and setters write it and call change() to raise its changed flag.
 * Review status, the manual and user-view flags, and the previous issue status share the state
 * integer, using a bit layout of their own. Box and camera are stored relative to one scene entity
 * chosen from the clashes in the group. That entity is found through s.sceneBindUniqueId and
 * cached in linkEntityId. The group can be exported as a marker issue holding one item per clash,
 * or as a serializable wrapper.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Networking;
using Newtonsoft.Json.Linq;
using SQLite;

using services;
using vim;
using aux;
using static ralveto.Project;
using static ralveto.Project.Props5;
using static ralveto.Utils;
using amazon.lib;
using System.Text.Json;

namespace Evvirel.Clashes
{
  public partial class ClashesAPI 
  {
    public sealed class Group: IClashGroup, IClashBase
    {
      private SGroup s;
      private EntityID linkEntityId;
        
      public Guid GUID
      {
        get { return s.GUID; }
      }

      public string Name
      {
        get { return s.Name; }
        set 
        { 
          if (s.Name != value)
          {
            s.Name = value;
            change();
          }
        }
      }
      /// <summary>
      /// Layout: bits 0-1 hold the review status, IsManual is 4, IsUserDefinedView is 8, the
      /// previous-issue auto flag is 16, and bits 5-6 (mask 96) hold a two-bit previous status.
      /// These masks differ from Clash.StateBits, so a group state must not be read with the clash
      /// masks.
      /// </summary>
      [Flags]
      private enum StateBits
      {
        ReviewStatus = 3,
        IsManual = 4,
        IsUserDefinedView = 8,
        PrevIssuesStatus = 96,
        PrevIssuesStatusShift = 5,
        PrevIssuesStatusAuto = 16,
        PrevIssuesStatusShifted = 3,
      }

      public long Number
      {
        get { return s.Number; }
      }

      public Guid IssueGUID
      {
        get => s.IssueGUID;
        set
        {
          if (s.IssueGUID != value)
          {
            s.IssueGUID = value;
            change();
          }
        }
      }

      public Marker.StatusExt PrevIssueStatusExtend
      {
        get
        {
          // Example: status 3 stored with auto true gives 96 | 16 = 112, and (112 >> 5) & 3 = 3
          // reads it back.
          return new Marker.StatusExt((Marker.StatusEnum)((s.state >> (int)StateBits.PrevIssuesStatusShift) & (long)StateBits.PrevIssuesStatusShifted), ((s.state & (long)StateBits.PrevIssuesStatusAuto) != 0));
        }
        set
        {
          if (!PrevIssueStatusExtend.Equals(value))
          {
            s.state = s.state & ~(long)StateBits.PrevIssuesStatus | ((long)value.Status << (int)StateBits.PrevIssuesStatusShift);
            s.state = s.state & ~(long)StateBits.PrevIssuesStatusAuto;
            if (value.IsAuto)
              s.state = s.state | (long)StateBits.PrevIssuesStatusAuto;

            change();
          }
        }
      }


      /// <summary>
      /// A single Clashing clash wins. Only when none is Clashing does a second pass look for
      /// Approved, and an empty sequence or all Resolved gives Resolved. For example, {Approved,
      /// Resolved} gives Approved and {Approved, Clashing} gives Clashing. The sequence may be
      /// enumerated twice.
      /// </summary>
      public ClashStatus GetClashStatus(IEnumerable<IClash> clashes)
      {
        ClashStatus Status = ClashStatus.Resolved;
        foreach (var clash in clashes)
          if (clash.Status == ClashStatus.Clashing)
          {
            Status = ClashStatus.Clashing;
            break;
          }
        if (Status == ClashStatus.Resolved)
          foreach (var clash in clashes)
            if (clash.Status == ClashStatus.Approved)
            {
              Status = ClashStatus.Approved;
              break;
            }
        return Status;
      }

      public ClashReviewStatus ReviewStatus
      {
        get { return (ClashReviewStatus) (s.state & (long)StateBits.ReviewStatus); }
        set
        {
          if (ReviewStatus != value)
          {
            s.state = s.state & ~(long)StateBits.ReviewStatus | (int)value;
            change();
          }
        }
      }

      public bool IsManual
      {
        get { return (s.state & (long)StateBits.IsManual) != 0; }
        set
        {
          if (IsManual != value)
          {
            s.state = s.state & ~(long)StateBits.IsManual;
            if( value )
              s.state = s.state | (long)StateBits.IsManual;
            change();
          }
        }
      }

      public bool IsUserDefinedView
      {
        get { return (s.state & (long)StateBits.IsUserDefinedView) != 0; }
        set
        {
          if (IsUserDefinedView != value)
          {
            s.state = s.state & ~(long)StateBits.IsUserDefinedView;
            if( value )
              s.state = s.state | (long)StateBits.IsUserDefinedView;
            change();
          }
        }
      }


      /// <summary>
      /// Same caching lookup as Clash.findLinkEntityIdA, keyed by the group's stored scene bind id.
      /// </summary>
      private bool findLinkEntityId()
      {
        if( linkEntityId.IsEmpty)
        {
          PermanentInstanceCadPartId cadPartId = new() { sceneBindUniqueId = s.sceneBindUniqueId };
          if (!SceneProps.Instance.Find(cadPartId, out linkEntityId))
            linkEntityId = EntityID.Invalid;
        }
        return linkEntityId.IsValid;
      }

      public Box Box
      {
        get
        {
          if (s.Box == null)
            return null;
          findLinkEntityId();
          return ClashesAPI.convert(s.Box, linkEntityId);
        }
        set
        {
          if (value == null)
            s.Box = null;
          else
          {
            findLinkEntityId();
            s.Box = ClashesAPI.convert(value, linkEntityId);
          }
          change();
        }
      }
      
      public Camera Camera
      {
        get
        {
          if (s.Camera == null)
            return null;
          findLinkEntityId();
          return ClashesAPI.convert(s.Camera, linkEntityId);
        }
        set
        {
          if (value == null)
            s.Camera = null;
          else
          {
            findLinkEntityId();
            s.Camera = ClashesAPI.convert(value, linkEntityId);
          }
          change();
        }
      }

      // clashes MUST  HAVE value!
      public void SetCameraAndBox(IEnumerable<IClash> clashes, Camera camera, Box box)
      {
        // Counts how often each scene bind id appears on either side of the clashes. Each element
        // is cast to Clash, so any other IClash implementation throws here.
        Dictionary<UInt64, Int32> items = new Dictionary<ulong, int>();
        foreach (Clash it in clashes)
        {
          UInt64 id = it.internal_body.sceneBindUniqueIdA;

          int val;
          if (items.TryGetValue(id, out val))
            items[id] = val + 1;
          else
            items.Add(id, 1);

          id = it.internal_body.sceneBindUniqueIdB;
          if (items.TryGetValue(id, out val))
            items[id] = val + 1;
          else
            items.Add(id, 1);
        }

        // Resetting before the search means an empty clash list leaves the group unbound.
        s.sceneBindUniqueId = 0;
        linkEntityId = default;

        // Tries ids from most to least referenced and keeps the first that resolves to an entity;
        // OrderByDescending is stable, so tied ids keep first-seen order. Example: A ids {10, 10,
        // 20} and B ids {30, 30, 10} count 10→3, 30→2 and 20→1, so 10 is tried first.
        foreach ( var value in items.OrderByDescending((key) => key.Value ))
        {
          s.sceneBindUniqueId = (long)value.Key;
          // Each candidate starts from an empty cached entity so findLinkEntityId searches it.
          linkEntityId = default;
          if (findLinkEntityId())
            break;
        }

        // When no candidate resolved, the stored id is set back to 0.
        if (linkEntityId.IsEmpty || (!linkEntityId.IsValid))
          s.sceneBindUniqueId = 0;

        // Camera and box are converted with the chosen entity, or with an empty or invalid one
        // when none was found.
        if (camera == null)
          s.Camera = null;
        else
          s.Camera = ClashesAPI.convert(camera, linkEntityId);

        if (box == null)
          s.Box = null;
        else
          s.Box = ClashesAPI.convert(box, linkEntityId);
        
        change();
      }


      /// <summary>
      /// Items are built one per clash and sorted by clash number. bind3d comes from the most
      /// referenced scene bind id that resolves to an entity and back to a cad part, and stays null
      /// otherwise. clashes is enumerated twice.
      /// </summary>
      public Marker.RClash NewRClash(IEnumerable<Clash> clashes, int ColorSelectionA, int ColorSelectionB, int ColorResolvedIgnored, bool IsAddClashNumberToIssueName, out Marker.Bind3d bind3d)
      {
        SMarker.RClash gr = new();
        gr.GUID = s.GUID;
        if (IsAddClashNumberToIssueName)
          gr.Name = string.Format("{0} [{1}]", s.Name, s.Number);
        else
          gr.Name = s.Name;
        gr.Name = s.Name;
        
        if (IsManual)
          gr.state |= 1L;

        gr.Number = s.Number;
        // Requires ClashesAPI.Instance.currentTest to be set; its name and GUID label the issue.
        gr.test = ClashesAPI.Instance.currentTest.Name;
        gr.testGUID = ClashesAPI.Instance.currentTest.GUID;
        gr.ColorSelectionA = ColorSelectionA;
        gr.ColorSelectionB = ColorSelectionB;
        gr.ColorResolvedIgnored = ColorResolvedIgnored;
        gr.items = new List<SMarker.RClashItem>();

        foreach (Clash tc in clashes)
          gr.items.Add(tc.NewRClashItem(IsAddClashNumberToIssueName));
        gr.items.Sort((SMarker.RClashItem i1, SMarker.RClashItem i2) => {return i1.Number.CompareTo(i2.Number); });

        bind3d = null;
        Dictionary<UInt64, Int32> items = new Dictionary<ulong, int>();
        foreach ( Clash cl in clashes )
        {
          UInt64 id = cl.internal_body.sceneBindUniqueIdA;

          int val;
          if (items.TryGetValue(id, out val))
            items[id] = val + 1;
          else
            items.Add(id, 1);

          id = cl.internal_body.sceneBindUniqueIdB;
          if (items.TryGetValue(id, out val))
            items[id] = val + 1;
          else
            items.Add(id, 1);
        }

        UInt64 max_id = 0;
        foreach (var value in items.OrderByDescending((key) => key.Value))
        {
          max_id = value.Key;
          PermanentInstanceCadPartId cadPartId = new() { sceneBindUniqueId = (long)max_id };
          if (SceneProps.Instance.Find(cadPartId, out var entId) && SceneProps.Instance.Find(entId, out var cad))
          {
            bind3d = new(cad);
            break;
          }
        }

        return new Marker.RClash(gr);
      }

      public SGroup body { get { return s; } }
      /// <summary>
      /// Returns the record by reference, so writes through it bypass the setters and change().
      /// </summary>
      public ref SGroup internal_body { get { return ref s; } }

      /// change
      private void change()
      {
        // Setters call this after writing a field, to flag the record as modified.
        s.changed = true;
      }

      /// <summary>
      /// create new group object
      /// </summary>
      public Group(SGroup s)
      {
        this.s = s;
      }

      public SGroupWrapper GetSerializable()
      {
        // The review status is exported as its integer value, 0 to 3.
        return new SGroupWrapper()
        {
          Guid = GUID.ToString(),
          GroupName = Name,
          Number = Number,
          Status = (int) ReviewStatus
        };
      }
    }
  }
}
