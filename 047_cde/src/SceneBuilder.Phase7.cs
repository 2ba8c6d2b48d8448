using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using aux;
using global::project.settings;
using UnityEngine;
using static ralveto.Project.Props5;
using static ralveto.Utils;

public sealed partial class SceneBuilder
{
  private partial class TreeModelScene : SceneBuilder.ITreeModel, SceneBuilder.ISceneProps, SceneBuilder.IHeads, SceneBuilder.ITreeModelSwitchback
  {
    public IEnumerable<KeyValuePair<int, ArrayStates>> GetAllHiddenAndUnloadedStates()
    {
      foreach (IEntitiesFactory entitiesFactory1 in this.entitiesFactories)
      {
        if (entitiesFactory1 is DBConnection entitiesFactory2)
        {
          // While any visual operation is active, the factory's own hierarchy hidden states are
          // yielded as they are. Only without visual operations is a pooled copy built with the
          // zone entities added.
          if (Enumerable.Any<SceneBuilder.VisualOperation>((IEnumerable<SceneBuilder.VisualOperation>) this.visualOperations))
          {
            yield return new KeyValuePair<int, ArrayStates>(((IEnumerable<EntityID>) entitiesFactory2.entityFactoryPath).Last<EntityID>().IdInFactory, entitiesFactory2.IsHiddenStatesInHierarchy);
            continue;
          }
          ArrayStates arrayStates = entitiesFactory2.poolArrayStates.Get();
          // Every entity of this factory in the zone map is marked before MakeBelow, so zoned
          // entities count as hidden for this factory.
          foreach (EntityID current in this.THIS.entityToZoneMap.Keys)
          {
            if (this.TryGetFactory(current) == entitiesFactory1)
              arrayStates.Set(current.IdInFactory, true);
          }
          entitiesFactory2.MakeBelow(arrayStates, false);
          yield return new KeyValuePair<int, ArrayStates>(((IEnumerable<EntityID>) entitiesFactory2.entityFactoryPath).Last<EntityID>().IdInFactory, arrayStates);
          // The pooled array goes back to the pool once the consumer advances past this item.
          // Callers must read or copy it before the next MoveNext and must not keep the reference.
          entitiesFactory2.poolArrayStates.Put(arrayStates);
        }
        else if (entitiesFactory1 is EntitiesFactoryCad entitiesFactoryCad)
        {
          ArrayStates arrayStates = entitiesFactoryCad.cad.dbc.IsHiddenStatesInHierarchy;
          ArrayStates hiddenStatesInHierarchy = entitiesFactoryCad.cad.dbc.poolArrayStates.Get();
          hiddenStatesInHierarchy.Set(arrayStates);
          // Index 0 is skipped. Only ids 1..Count-1 are checked for links.
          for (int id = 1; id < hiddenStatesInHierarchy.Count; ++id)
          {
            EntityID entityId = new EntityID(entitiesFactoryCad.EntitiesFactoryId, id, 0);
            // A link that is not loaded is forced hidden, even if the CAD hierarchy shows it.
            if (entitiesFactoryCad.IsLink(entityId) && !entitiesFactoryCad.IsLinkLoaded(entityId))
              hiddenStatesInHierarchy.Set(id, true);
          }
          // CAD factories always report under key 0. DB connections use the last id of their
          // factory path.
          yield return new KeyValuePair<int, ArrayStates>(0, hiddenStatesInHierarchy);
          // Same pooling rule as above: the copy is reused after the consumer moves on.
          entitiesFactoryCad.cad.dbc.poolArrayStates.Put(hiddenStatesInHierarchy);
        }
      }
    }

#if PHASE7_UPDATEZONES // repeat of UpdateZonesAsync in SceneBuilder.TreeModelClashesAndZones.cs (the one the scene and the zones tab call)
    public async Task<amazon.lib.ResultInfo> UpdateZonesAsync(
      bool Internal = false,
      CancellationToken cancellationToken = default (CancellationToken))
    {
      LogStopwatch logger = new LogStopwatch("UpdateZonesAsync", (Action) null, true, true, 10);
      try
      {
        // The cancel callback is registered only for external calls. Internal refreshes cancel
        // without it.
        if (!Internal)
          cancellationToken.Register(new Action(SceneBuilder.TreeModelScene.onZonesUpdateCanceled));
        ZonesModel visualTabModel = VisualTabModelImpl.Instance.Zones;
        ralveto.Project.Props5.Search.SetRef setRef = visualTabModel.SearchSetRef;
        amazon.lib.ResultInfo resultInfo = await this.updateZonesAsync(setRef, Internal);
        // On success the used set and the search-sets change counter are cached, and any earlier
        // error ref is cleared.
        if (resultInfo.IsOk)
        {
          this.THIS.zonesSearchSetRefEror = (ralveto.Project.Props5.Search.SetRef) null;
          this.THIS.zonesSearchSetRef = setRef;
          this.THIS.zonesCacheSearchSetsApiChangesCounter = vim.Marker.api.SearchSets.ChangesCounter;
        }
        else if (resultInfo.res == amazon.lib.Result.Canceled)
        {
          this.THIS.zonesSearchSetRefEror = (ralveto.Project.Props5.Search.SetRef) null;
        }
        else
        {
          this.THIS.zonesSearchSetRefEror = setRef;
          this.THIS.zonesCacheSearchSetsApiChangesCounter = vim.Marker.api.SearchSets.ChangesCounter;
        }
        return resultInfo;
      }
      finally
      {
        logger?.Dispose();
      }
    }
#endif

    public async Task<TreeModelResult> AddClashesAsync(
      List<SceneBuilder.ClashV70> clashesV70,
      TreeModelCancelToken token,
      double timeout_sec)
    {
      // A null or empty list returns before request_start, so request_end is not owed on this
      // path.
      if (clashesV70 == null || clashesV70.Count == 0)
        return TreeModelResult.UnexpectedError;
      this.request_start(token, timeout_sec);
      SceneBuilder.TreeModelScene.BatchModeGuard guard = new SceneBuilder.TreeModelScene.BatchModeGuard(this, false);
      // Earlier clash colouring is reset before the background pass applies the new clashes.
      this.resetClashes();
      TreeModelResult res = await Task.Run<TreeModelResult>((Func<TreeModelResult>) (() =>
      {
        try
        {
          foreach (SceneBuilder.ClashV70 clashV70 in clashesV70)
          {
            List<SceneBuilder.ClashV70Item> items = clashV70.Items;
            if (items != null)
            {
              // Each clash gets its own revision. A DB selection array is reset lazily the first
              // time this revision touches it, so each clash starts from a clean array.
              this.incClashesRevision();
              int clashesRevision = this.clashesRevision;
              foreach (SceneBuilder.ClashV70Item clashItem in items)
              {
                IEntitiesFactory entitiesFactory = this.TryGetFactory(clashItem.Entity);
                if (entitiesFactory is DBConnection dbConnection)
                {
                  ArrayStates arrayStates = dbConnection.IsSelectedStatesInHierarchy;
                  if (arrayStates.Revision != clashesRevision)
                  {
                    arrayStates.Reset();
                    arrayStates.Revision = clashesRevision;
                  }
                  arrayStates.Set(clashItem.Entity.IdInFactory, true);
                }
                else if (entitiesFactory is EntitiesFactoryCad entitiesFactoryCad)
                  entitiesFactoryCad.applayClashStep(clashV70.IsOpaque, clashV70.color, clashItem);
              }
              // After all items of one clash are staged, every CAD item applies the clash colour
              // for that revision.
              foreach (EntitiesFactoryCad entitiesFactoryCad in this.items)
                entitiesFactoryCad.applayClashStep(clashV70.IsOpaque, clashV70.color, clashesRevision);
            }
          }
          // Cancellation is only reported at the end. Clashes already applied stay applied.
          return this.userCancelState.request ? TreeModelResult.UserCancel : TreeModelResult.OK;
        }
        catch (Exception ex)
        {
          amazon.lib.Log.Write(ex.ToString());
          return TreeModelResult.UnexpectedError;
        }
        finally
        {
          this.request_end();
        }
      }));
      // The render is refreshed before the batch guard is disposed.
      SceneBuilder.RefreshRender(false);
      guard.Dispose();
      if (res == TreeModelResult.OK)
      {
        // Clashes are shared only after a full success, and only when the local user is the
        // camera-share master.
        amazon.lib.Notifier.NetworkUser localUser = (amazon.lib.Notifier.NetworkBaseClient.Instance as NetworkClient).LocalUser;
        if (localUser != null && localUser.CameraShare_State == amazon.lib.Notifier.NetworkUser.CameraShareState.Master)
        {
          List<global::Notifier.protocol.ShareClashes.ClashV70> clashes = this.prepareForShare(clashesV70);
          Singleton<NetworkControl>.Instance.Client?.TryMasterPostClashes(clashes);
        }
      }
      return res;
    }

    public async Task<ValueTuple<TreeModelResult, Dictionary<EntityID, Color32>>> GetColorsAsync(
      List<EntityID> entityes,
      TreeModelCancelToken token,
      double timeout_sec)
    {
      // Null input yields a null dictionary. Empty input yields an empty dictionary. Both report
      // UnexpectedError.
      if (entityes == null)
        return new ValueTuple<TreeModelResult, Dictionary<EntityID, Color32>>(TreeModelResult.UnexpectedError, (Dictionary<EntityID, Color32>) null);
      if (entityes.Count == 0)
        return new ValueTuple<TreeModelResult, Dictionary<EntityID, Color32>>(TreeModelResult.UnexpectedError, new Dictionary<EntityID, Color32>(1));
      this.request_start(token, timeout_sec);
      ValueTuple<TreeModelResult, Dictionary<EntityID, Color32>> colorsAsync = await Task.Run<ValueTuple<TreeModelResult, Dictionary<EntityID, Color32>>>((Func<ValueTuple<TreeModelResult, Dictionary<EntityID, Color32>>>) (() =>
      {
        Dictionary<EntityID, Color32> from = new Dictionary<EntityID, Color32>(entityes.Count);
        try
        {
          // Selection states are used here as a scratch marker for the entities to read. Any
          // existing selection is cleared first.
          if (!this.smartSelection.Empty)
            this.unSelectedAll();
          // A new revision lets each DB connection reset its selected array once, on first use in
          // this pass.
          this.incClashesRevision();
          int clashesRevision = this.clashesRevision;
          foreach (EntityID entityId in entityes)
          {
            if (this.TryGetFactory(entityId) is DBConnection dbConnection)
            {
              ArrayStates isSelectedStates = dbConnection.IsSelectedStates;
              if (isSelectedStates.Revision != clashesRevision)
              {
                isSelectedStates.Reset();
                isSelectedStates.Revision = clashesRevision;
              }
              isSelectedStates.Set(entityId.IdInFactory, true);
            }
          }
          foreach (EntitiesFactoryCad entitiesFactoryCad in this.items)
            entitiesFactoryCad.getColors(from, clashesRevision);
          return new ValueTuple<TreeModelResult, Dictionary<EntityID, Color32>>(this.userCancelState.request ? TreeModelResult.UserCancel : TreeModelResult.OK, from);
        }
        catch (Exception ex)
        {
          amazon.lib.Log.Write(ex.ToString());
          return new ValueTuple<TreeModelResult, Dictionary<EntityID, Color32>>(TreeModelResult.UnexpectedError, (Dictionary<EntityID, Color32>) null);
        }
        finally
        {
          // The selection is always cleared again, even on error or cancel, so the scratch marks
          // never remain as a user selection.
          this.unSelectedAll();
          this.request_end();
        }
      }));
      return colorsAsync;
    }

    internal sealed class ClashGroupSelection
    {
      public SceneBuilder.TreeModelScene scene;
      public bool valid_clash_group;
      public vim.Marker.Clash clash_group;
      public int? clashIndex;
      public bool valid_rclash_group;
      public vim.Marker.RClash rclash_group;

      /// <summary>
      /// A null list is ignored. Each entity is flagged in its factory and also added to the smart
      /// selection.
      /// </summary>
      internal void SetEntityIsClash(List<EntityID> from)
      {
        if (from == null)
          return;
        foreach (EntityID entityID in from)
        {
          this.scene.TryGetFactory(entityID)?.EntitySetIsSelected(entityID, true);
          this.scene.smartSelection.Select(entityID);
        }
      }

      /// <summary>
      /// Both passes (false, then true) append into lst. The list is cleared afterwards so the
      /// caller can reuse it for the next item.
      /// </summary>
      internal void handleRClashesCollection(vim.Marker.RClashItem rClashItem, List<EntityID> lst)
      {
        if (rClashItem.IsCollideAsFirstObject)
        {
          this.scene.THIS.FirstObject(rClashItem, false, lst);
          this.scene.THIS.FirstObject(rClashItem, true, lst);
        }
        else
        {
          this.scene.THIS.Geometry(rClashItem, false, lst);
          this.scene.THIS.Geometry(rClashItem, true, lst);
        }
        this.SetEntityIsClash(lst);
        lst.Clear();
      }

      /// <summary>
      /// request_end is always called in finally, so the caller must have called request_start
      /// before execute.
      /// </summary>
      internal TreeModelResult execute()
      {
        TreeModelResult treeModelResult = TreeModelResult.UnexpectedError;
        try
        {
          this.scene.unSelectedAll();
          if (this.valid_clash_group)
          {
            // Item caches are selected only if the group entities were restored successfully.
            // Otherwise that result is returned.
            treeModelResult = this.scene.restoreClashGroupEntities(this.clash_group);
            if (treeModelResult == TreeModelResult.OK)
            {
              if (this.clashIndex.HasValue)
              {
                int num = this.clashIndex.Value;
                // An out-of-range index selects nothing, yet the result stays OK.
                if (num >= 0 && num < this.clash_group.Items.Count)
                {
                  this.SetEntityIsClash(this.clash_group.Items[num].cache0);
                  this.SetEntityIsClash(this.clash_group.Items[num].cache1);
                }
              }
              else
              {
                int count = this.clash_group.Items.Count;
                for (int index = 0; index < count; ++index)
                {
                  this.SetEntityIsClash(this.clash_group.Items[index].cache0);
                  this.SetEntityIsClash(this.clash_group.Items[index].cache1);
                }
              }
              this.scene.smartSelectionChanged = true;
              this.scene.InvalidSelectedStatesInInHierarchy();
            }
          }
          else if (this.valid_rclash_group)
          {
            // An rclash group reports OK unless a cancel is seen. A selection already made is kept
            // even after a cancel.
            treeModelResult = TreeModelResult.OK;
            List<EntityID> lst = new List<EntityID>();
            if (this.clashIndex.HasValue)
            {
              int num = this.clashIndex.Value;
              if (num >= 0 && num < this.rclash_group.Items.Count)
              {
                vim.Marker.RClashItem rClashItem = this.rclash_group.Items[num];
                this.handleRClashesCollection(rClashItem, lst);
              }
            }
            else
            {
              int count = this.rclash_group.Items.Count;
              for (int index = 0; index < count; ++index)
              {
                vim.Marker.RClashItem rClashItem = this.rclash_group.Items[index];
                this.handleRClashesCollection(rClashItem, lst);
                // Cancel is checked only between items, and only when the whole group is
                // processed.
                if (this.scene.userCancelState.request)
                {
                  treeModelResult = TreeModelResult.UserCancel;
                  break;
                }
              }
            }
            this.scene.smartSelectionChanged = true;
            this.scene.InvalidSelectedStatesInInHierarchy();
          }
        }
        catch (Exception ex)
        {
          amazon.lib.Log.Write(ex.ToString());
        }
        finally
        {
          this.scene.request_end();
        }
        return treeModelResult;
      }
    }

    internal sealed class VisualOperationJob
    {
      public SceneBuilder.TreeModelScene scene;
      public SceneBuilder.VisualOperationEnum op;
      public Color32 color;

      /// <summary>
      /// The order is record, then execute, then drop duplicates from the list of recorded
      /// operations.
      /// </summary>
      internal void apply()
      {
        this.scene.addVisualOperation(this.op, this.color);
        this.scene.doVisualOperation(this.op, this.color);
        this.scene.visualOperations = this.scene.removeDublicates(this.scene.visualOperations);
      }

      internal async Task<TreeModelResult> runAsync()
      {
        try
        {
          // Zones are brought up to date before the operation is applied. An exception there skips
          // the operation.
          await this.scene.tryUpdateZonesAsync();
          this.apply();
          return TreeModelResult.OK;
        }
        catch (Exception ex)
        {
          amazon.lib.Log.Write(ex.ToString());
          return TreeModelResult.UnexpectedError;
        }
        finally
        {
          // request_end is always called, so the caller must have called request_start first.
          this.scene.request_end();
        }
      }
    }
  }
}
