/*
 * Wraps one stored SClash record as an editable clash: getters read the record, and setters write
 * it and call change() to raise its changed flag. Several flags and statuses share the single
 * state integer as bit fields laid out by StateBits. Centre, contacts, box and camera are stored
 * relative to the scene object bound to side A. That object's entity is looked up once, cached in
 * linkEntityIdA, and used to map stored coordinates into viewer space. The record can also be
 * exported as issue marker data (NewRClash, NewRClashItem) or a serializable wrapper, or shown in
 * the 3D view through DebugView.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
using Vector3 = UnityEngine.Vector3;
using System.Text.Json;

namespace Evvirel.Clashes
{ 
  public partial class ClashesAPI 
  {
    public sealed partial class Clash : IClash, IClashBase
    {
      /// <summary>
      /// Fills result through SceneBuilder.Get for side B when B is true, otherwise for side A. The
      /// side's factory id and geometry slot are passed by ref inside slots, so Get can store what
      /// it resolves for later calls. Center and Contacts are evaluated on every call, so each call
      /// repeats their entity lookup and coordinate conversion.
      /// </summary>
      public int Geometry(bool B, List<SceneBuilder.ClashV70Item> result )
      {
        SceneBuilder sceneBuilder = SceneBuilder.Handle;
        if (B)
          return sceneBuilder.Get(s.sceneBindUniqueIdB, s.geometryB_evvirel_id, ref slots.factoryIdB, ref slots.geometrySlotB, slots.entities_cache, Center, Contacts, result);
        return sceneBuilder.Get(s.sceneBindUniqueIdA, s.geometryA_evvirel_id, ref slots.factoryIdA, ref slots.geometrySlotA, slots.entities_cache, Center, Contacts, result);
      }

      // IClashBase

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
      /// The getter relabels the stored ticks as UTC without converting them, so a value assigned
      /// with local kind reads back with the same clock time marked UTC. Unlike Name, the setter
      /// marks the record changed even when the value is equal.
      /// </summary>
      public DateTime FoundAt
      {
        get { return new DateTime(s.FoundAt.Ticks, DateTimeKind.Utc); }
        set
        {
          s.FoundAt = value;
          change();
        }
      }

      public long Number
      {
        get { return s.Number; }
      }

      /// <summary>
      /// Layout of the state integer: bits 0-1 hold the review status, then IsNew (4), IsClashing
      /// (8), IsApproved (16), IsUserDefinedView (32), IsCollideAsFirstObject (64) and the
      /// previous-issue auto flag (128). Bits 8-9 (mask 768) hold a two-bit previous issue status.
      /// PrevIssuesStatusShift and PrevIssuesStatusShifted are the shift and mask used to read that
      /// field, not flags.
      /// </summary>
      [Flags]
      private enum StateBits
      {
        None = 0,
        IsCollideAsFirstObject = 64,
        PrevIssuesStatus = 768,
        PrevIssuesStatusShift = 8,
        PrevIssuesStatusShifted = 3,
        PrevIssuesStatusAuto = 128,

        ReviewStatus = 3,
        IsNew = 4,
        IsClashing = 8,
        IsApproved = 16,
        IsUserDefinedView = 32
      }

      public bool IsCollideAsFirstObject
      {
        get => (s.state & (long)StateBits.IsCollideAsFirstObject) != 0;
        set
        {
          // Comparing first means change() runs only when the bit actually flips.
          if (IsCollideAsFirstObject != value)
          {
            // The bit is cleared first and set again only for true, so the same code handles both
            // directions.
            s.state = s.state & ~(long)StateBits.IsCollideAsFirstObject;
            if (value)
              s.state = s.state | (long)StateBits.IsCollideAsFirstObject;
            change();
          }
        }
      }

      public Guid GroupGUID
      {
        get { return s.GroupGUID; }
        set
        {
          if (s.GroupGUID != value)
          {
            s.GroupGUID = value;
            change();
          }
        }
      }

      public Guid IssueGUID
      {
        get { return s.SingleIssueGUID; }
        set
        {
          if (s.SingleIssueGUID != value)
          {
            s.SingleIssueGUID = value;
            change();
          }
        }
      }
      public Marker.StatusExt PrevIssueStatusExtend
      {
        get
        {
          // Example: state 640 gives (640 >> 8) & 3 = 2 as the status, and 640 & 128 != 0 gives
          // auto = true.
          return new Marker.StatusExt((Marker.StatusEnum)((s.state >> (int)StateBits.PrevIssuesStatusShift) & (long)StateBits.PrevIssuesStatusShifted), ((s.state & (long)StateBits.PrevIssuesStatusAuto) != 0));
        }
        set
        {
          if (!PrevIssueStatusExtend.Equals(value))
          {
            // & binds tighter than |, so the old two-bit field is cleared before the new status,
            // shifted left by 8, is merged in. Storing status 2 leaves 512 in those bits, and the
            // auto bit is then handled separately.
            s.state = s.state & ~(long)StateBits.PrevIssuesStatus | ((long)value.Status << (int)StateBits.PrevIssuesStatusShift);
            s.state = s.state & ~(long)StateBits.PrevIssuesStatusAuto;
            if (value.IsAuto)
              s.state = s.state | (long)StateBits.PrevIssuesStatusAuto;
            change();
          }
        }
      }

      public ClashReviewStatus ReviewStatus
      {
        // The review status is the low two bits, so it holds values 0 to 3.
        get { return (ClashReviewStatus) (s.state & (long)StateBits.ReviewStatus); }
        set
        {
          if (ReviewStatus != value)
          {
            // Bits 0-1 are cleared and the new value is ORed in; all other flags are kept.
            s.state = s.state & ~(long)StateBits.ReviewStatus | (int)value;
            change();
          }
        }
      }

      public bool IsNew
      {
        get { return (s.state & (long)StateBits.IsNew) != 0;  }
        set
        {
          if (IsNew != value)
          {
            s.state = s.state & ~(long)StateBits.IsNew;
            if (value)
              s.state = s.state | (long)StateBits.IsNew;
            change();
          }
        }
      }

      public bool IsClashing
      {
        get { return (s.state & (long)StateBits.IsClashing) != 0; }
        set
        {
          if (IsClashing != value)
          {
            s.state = s.state & ~(long)StateBits.IsClashing;
            if (value)
              s.state = s.state | (long)StateBits.IsClashing;
            change();
          }
        }
      }

      public bool IsApproved
      {
        get { return (s.state & (long)StateBits.IsApproved) != 0; }
        set
        {
          if (IsApproved != value)
          {
            s.state = s.state & ~(long)StateBits.IsApproved;
            if (value)
              s.state = s.state | (long)StateBits.IsApproved;
            change();
          }
        }
      }

      /// <summary>
      /// Returns the stored approver e-mail as is; GetSerializable maps it to a user name for
      /// export.
      /// </summary>
      public string ApprovedBy
      {
        get { return ApprovedByEmail; }
      }

      public string ApprovedByEmail
      {
        get { return s.ApprovedBy; }
        set
        {
          s.ApprovedBy = value;
          change();
        }
      }

      public DateTime ApprovedAt
      {
        get { return new DateTime(s.ApprovedAt.Ticks, DateTimeKind.Utc); }
        set
        {
          s.ApprovedAt = value;
          change();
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
            if (value)
              s.state = s.state | (long)StateBits.IsUserDefinedView;
            change();
          }
        }
      }

      /// READ ONLY
      public ClashStatus Status
      {
        get
        {
          // Derived, not stored. Not clashing gives Resolved whatever the approval bit says;
          // clashing and approved gives Approved; clashing and not approved gives Clashing.
          return !IsClashing ? ClashStatus.Resolved : (IsApproved ? ClashStatus.Approved : ClashStatus.Clashing);
        }
      }


      /// <summary>
      /// Search of the object in the Scene props for getting current coordinate space
      /// This function must be called only from 3D unity thread, becase of unity GamObjects access
      /// </summary>
      private bool findLinkEntityIdA()
      {
        // The scene search runs only while linkEntityIdA is empty. A failed search stores
        // EntityID.Invalid, and the method then returns false.
        if (linkEntityIdA.IsEmpty) 
        {
          PermanentInstanceCadPartId cadPartId = new() { sceneBindUniqueId = (long)s.sceneBindUniqueIdA };
          if (!SceneProps.Instance.Find(cadPartId , out linkEntityIdA))
            linkEntityIdA = EntityID.Invalid;
        }
        return linkEntityIdA.IsValid;
      }

      public void setBind(EntityID head)
      {
        // Sets the cached link entity directly, so findLinkEntityIdA skips its scene search unless
        // head is empty.
        linkEntityIdA = head;
      }

      public Vector3 Center
      {
        get 
        { 
          // Starts from the absolute coordinate. When the side A entity and its transform are
          // found, the bind-relative coordinate is transformed by that entity's transform instead,
          // so the centre follows the bound object. Either result is then converted from world to
          // viewer space.
          vim.Vector3d v = s.Center.Abs;
          if (findLinkEntityIdA() && SceneBuilder.Handle.project.bind3D.GetTransform(linkEntityIdA, out var transform))
            v = transform.TransformPoint(s.Center.Bind);
          return SceneBuilder.Handle.project.bind3D.ConvertWorldToViewer(v).toUnity2();
        }
      }

      public Vector3 GetCenter(UInt64 sceneBindUniqueId)
      {
        // Same computation as Center, but for any scene bind id and without caching the found
        // entity.
        var v = s.Center.Abs;
        PermanentInstanceCadPartId cadPartId = new() { sceneBindUniqueId = (long)sceneBindUniqueId };
        if (SceneProps.Instance.Find(cadPartId, out var entId) && SceneBuilder.Handle.project.bind3D.GetTransform(entId, out var transform))
          v = transform.TransformPoint(s.Center.Bind);
        return SceneBuilder.Handle.project.bind3D.ConvertWorldToViewer(v).toUnity2();
      }
    
      public List<Vector3> Contacts
      {
        get
        {
          // A null list also fails this test, because a lifted comparison with null is false; both
          // null and empty give null.
          if( s.Contacts?.Count > 0 )
          {
            List<Vector3> result = new List<Vector3>(s.Contacts.Count);
            // The entity lookup is done once for the whole list, while the transform is fetched
            // again for each contact.
            bool findLinkEntityIdA = this.findLinkEntityIdA();
            foreach (var it in s.Contacts)
            {
              var v = it.Abs;
              if (findLinkEntityIdA && SceneBuilder.Handle.project.bind3D.GetTransform(linkEntityIdA, out var transform))
                v = transform.TransformPoint(it.Bind);
              result.Add(SceneBuilder.Handle.project.bind3D.ConvertWorldToViewer(v).toUnity2());
            }
            return result;
          } 
          return null;
        }
      }

      public Box Box
      {
        get
        {
          if (s.Box == null)
            return null;
          // The stored box is in the link entity's frame. convert maps it with whatever
          // linkEntityIdA holds after the lookup, including when the lookup failed.
          findLinkEntityIdA();
          return ClashesAPI.convert(s.Box, linkEntityIdA );
        }
        // Converts the other way before storing, and marks the record changed even when null is
        // assigned.
        set 
        {
          if( value == null )
            s.Box = null;
          else
          {
            findLinkEntityIdA();
            s.Box = convert(value, linkEntityIdA);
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
          findLinkEntityIdA();
          return ClashesAPI.convert(s.Camera, linkEntityIdA );
        }
        set 
        {
          if (value == null)
            s.Camera = null;
          else
          {
            findLinkEntityIdA();
            s.Camera = convert(value, linkEntityIdA);
          }
          change();
        }
      }

      public string Level  
      {
        get { return s.Level; }
        set
        {
          s.Level = value;
          change();
        }
      }

      public string Room        
      {
        get { return s.Room; }
        set
        {
          s.Room = value;
          change();
        }
      }

      public string Zone
      {
        get { return s.Zone; }
        set
        {
          s.Zone = value;
          change();
        }
      }

      public string Area
      {
        get { return s.Area; }
        set
        {
          s.Area = value;
          change();
        }
      }

      public string Space      
      {
        get { return s.Space; }
        set
        {
          s.Space = value;
          change();
        }
      }

      public SGrid ClosestGrid
      {
        get { return s.ClosestGrid; }
        set
        {
          s.ClosestGrid = value;
          change();
        }
      }

      public List<SGridPair> GridsInProximity
      {
        get { return s.GridIntersectionsInProximity; }
        set 
        {
          s.GridIntersectionsInProximity = value;
          change();
        }
      }

      public string SrcA
      {
        get { return s.SrcA; }
        set
        {
          s.SrcA = value;
          change();
        }
      }

      public string SrcB
      {
        get { return s.SrcB; }
        set
        {
          s.SrcB = value;
          change();
        }
      }

      // This function must be called only from 3D unity thread, becase of unity GamObjects access
      public SMarker.RClashItem NewRClashItem(bool IsAddClashNumberToIssueName) 
      {
        SMarker.RClashItem item = new();
        item.GUID = s.GUID;
        item.FoundAt = s.FoundAt;
        // Example: name "Pipe vs Duct" with number 12 becomes "Pipe vs Duct [12]".
        if (IsAddClashNumberToIssueName)
          item.Name = string.Format("{0} [{1}]", s.Name, s.Number);
        else
          item.Name = s.Name;
        // Only the clashing, approved and collide-as-first-object bits are copied. Review status,
        // IsNew, the user-view flag and the previous issue status are dropped.
        item.state = s.state & (
          (long)StateBits.IsClashing |
          (long)StateBits.IsApproved |
          (long)StateBits.IsCollideAsFirstObject );
        
        item.Number = s.Number;
        item.ApprovedBy = s.ApprovedBy;
        item.ApprovedAt = s.ApprovedAt;

        item.sceneBindUniqueIdA = s.sceneBindUniqueIdA;
        item.firstObjectA_evvirel_id = s.firstObjectA_evvirel_id;
        item.geometryA_evvirel_id = s.geometryA_evvirel_id;

        item.sceneBindUniqueIdB = s.sceneBindUniqueIdB;
        item.firstObjectB_evvirel_id = s.firstObjectB_evvirel_id;
        item.geometryB_evvirel_id = s.geometryB_evvirel_id;

        // Center and Contacts are copied in their stored form, not converted to viewer space.
        item.center = s.Center;
        item.Level = s.Level;
        item.Room = s.Room;
        item.Zone = s.Zone;
        item.Area = s.Area;
        item.Space = s.Space;
        item.ClosestGrid = s.ClosestGrid;
        item.GridIntersectionsInProximity = s.GridIntersectionsInProximity;
        item.SrcA = s.SrcA;
        item.SrcB = s.SrcB;
        item.Contacts = s.Contacts;

        return item;
      }

      // this function must be call from 3D unity thread, becase of unity GamObjects access
      public Marker.RClash NewRClash(int ColorSelectionA, int ColorSelectionB, int ColorResolvedIgnored, bool IsAddClashNumberToIssueName, out Marker.Bind3d bind3d)
      {
        SMarker.RClash issue = new();
        issue.GUID = s.GUID;
        if (IsAddClashNumberToIssueName)
          issue.Name = string.Format("{0} [{1}]", s.Name, s.Number);
        else
          issue.Name = s.Name;
        issue.state |= 2L;
        issue.Number = s.Number;
        // Requires ClashesAPI.Instance.currentTest to be set; its name and GUID label the issue.
        issue.test = ClashesAPI.Instance.currentTest.Name;
        issue.testGUID = ClashesAPI.Instance.currentTest.GUID;
        issue.ColorSelectionA = ColorSelectionA;
        issue.ColorSelectionB = ColorSelectionB;
        issue.ColorResolvedIgnored = ColorResolvedIgnored;
        // A single-clash issue carries exactly one item, built from this clash.
        issue.items = new List<SMarker.RClashItem>(1);
        issue.items.Add(NewRClashItem(IsAddClashNumberToIssueName));

        bind3d = null;
        // bind3d stays null unless the side A entity is found and maps back to a cad part id.
        if (findLinkEntityIdA() && SceneProps.Instance.Find(linkEntityIdA, out var cadPartId))
          bind3d = new(cadPartId);

        return new Marker.RClash(issue);
      }
    
      public async void DebugView()
      {
        SceneBuilder.ITreeModel model = SceneBuilder.Instance.TreeModel;

        // Side A geometry is drawn opaque red and side B translucent green.
        List<SceneBuilder.ClashV60> clashes = new(2);
        clashes.Add(new SceneBuilder.ClashV60() { IsOpaque = true , color = SceneBuilder.Color_Red , Entities = new() });
        clashes.Add(new SceneBuilder.ClashV60() { IsOpaque = false, color = SceneBuilder.Color_Green, Entities = new() });

        Geometry(false, clashes[0].Entities);
        Geometry(true, clashes[1].Entities);

        await model.ApplyClashesAsync(clashes);

        // isolate
        model.UnSelectedAll();
        // Both sides' entities are gathered into one list and selected, so Isolate keeps only
        // them; the selection is cleared afterwards.
        List<EntityID> list = new();
        Geometry(false, list);
        Geometry(true,  list);
        foreach (EntityID e in list)
          model.SetIsSelected(e, true);
        await model.DoVisualOperation(SceneBuilder.VisualOperationEnum.Isolate, default);

        model.UnSelectedAll();

        // Places the camera zoom units back from the clash centre, along the line from the current
        // camera position. With the camera at (0,0,0) and Center at (0,0,20), viewDir is (0,0,1),
        // and if PrepareCameraForViewer leaves it unchanged the new position is (0,0,11).
        float zoom = 9;
        Vector3 ViewPosition = UnityHelpersShared.Camera3d.transform.position;
        Vector3 Target = this.Center;
        Vector3 viewDir = (Target - ViewPosition).normalized;
        Vector3 up = Scene3DHelperShared.CalculateUp(viewDir);
        UnityHelpersShared.PrepareCameraForViewer(ref viewDir, ref up);
        Vector3 newPosition = Target - viewDir * zoom;
        LSingleton<FlyCameraShared>.Instance.FlyCamera(newPosition, viewDir, up);
      }  // DebugView


      // Helper: vim <--> C#  

      public SClash body { get { return s; } }
      /// <summary>
      /// Returns the record by reference, so writes through it change this clash's stored record
      /// directly without going through the setters or change().
      /// </summary>
      public ref SClash internal_body { get { return ref s; } }

      /// change
      private void change()
      {
        // Setters call this after writing a field, to flag the record as modified.
        s.changed = true;
      }

      /// <summary>
      /// Per-clash cache of factory ids, geometry slots and entities that Geometry passes into
      /// SceneBuilder.Get.
      /// </summary>
      private ClashEntitySlots slots = new ClashEntitySlots(0);

      /// <summary>
      /// create new clash object
      /// </summary>
      public Clash(SClash s)
      {
        this.s = s;
      }

      public SClashWrapper GetSerializable()
      {
        // Export ids use the first-object ids when IsCollideAsFirstObject is set, otherwise the
        // geometry ids. Approver name and time are filled only for approved clashes; otherwise
        // they are an empty string and a default DateTime. Center is read in viewer space and
        // converted back to world, and .Value throws if SceneBuilder.Instance is null.
        return new SClashWrapper()
        {
          ParentGroupGuid = GroupGUID.ToString(),
          ClashName = Name,
          ClashNumber = Number,
          ClashingStatus = Status,
          New = IsNew,
          Level = Level,
          Grid = ClosestGrid?.ToString(),
          Room = Room,
          Area = Area,
          Zone = Zone,
          Space = Space,
          ApprovedBy = IsApproved ? Stamps.GetUserNameForExport(ApprovedByEmail) : string.Empty,
          ApprovedAt = IsApproved ? ApprovedAt : new DateTime(),
          FoundAt = FoundAt,
          EvvirelId1 = IsCollideAsFirstObject ? s.firstObjectA_evvirel_id : s.geometryA_evvirel_id,
          EvvirelId2 = IsCollideAsFirstObject ? s.firstObjectB_evvirel_id : s.geometryB_evvirel_id,
          AuthoringToolId1 = null,
          AuthoringToolId2 = null,
          Center = (SceneBuilder.Instance?.project.bind3D.ConvertViewerToWorld(Center.ToVimVector3())).Value
        };
      }
    }  
  }
}
