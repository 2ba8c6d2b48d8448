/*
 * Keeps an in-memory list and a GUID map of filter presets for the open project. Local deletes and
 * reorders are written to the cache first, then uploading is started. Server-confirmed operations
 * come back through endOperation, which applies them to the list and map and raises events. Remote
 * operations that arrive while a list sync runs are queued instead of applied. Import and Export
 * read and write a presets file that can carry an order table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using amazon.lib;
using AppOp = vim.AppOp;

namespace vim
{
	public partial class MarkerAPI
	{
		public partial class FilterPresetsAPI
		{
			/// <summary>
			/// list and map hold the same preset instances, and Delete and endDelete keep them in
			/// step.
			/// </summary>
			List<MarkerFilterPreset> list = new List<MarkerFilterPreset>();
			Dictionary<Guid, MarkerFilterPreset> map = new Dictionary<Guid, MarkerFilterPreset>();
			/// <summary>
			/// Maps a preset GUID to its position. It is handed to the cache by Reorder and
			/// replaced only in endReorder.
			/// </summary>
			Dictionary<Guid, int> orderMap = new Dictionary<Guid, int>();

			public int AddedCounter { get; private set; } = 0;

			internal protected FilterPresetsAPI(MarkerAPI api)
			{
				THIS = api;
			}

			/// <summary>
			/// Skips presets with an empty GUID, duplicates, and presets not loaded in map. Presets
			/// shared with Everyone, in either the passed or the cached copy, are skipped unless
			/// the project is a cloud project and ManageIssueFilterSet is enabled. For example, an
			/// Everyone preset in a local project is always skipped. Returns false when nothing
			/// remains.
			/// </summary>
			public bool Delete(List<MarkerFilterPreset> _presets)
			{
				if (THIS.projectReference == null || _presets == null || _presets.Count == 0)
					return false;

				var presets = new List<MarkerFilterPreset>(_presets.Count);
				var existIds = new HashSet<Guid>();
				foreach (var preset in _presets)
				{
					if (preset.GUID == Guid.Empty)
						continue;
					if (existIds.Contains(preset.GUID))
						continue;

					if (!map.ContainsKey(preset.GUID))
						continue;

					var cached_preset = THIS.cache.filterPresets.Get(preset.GUID);

					if ((preset.Share == MarkerFilterPreset.ShareEnum.Everyone || cached_preset.Share == MarkerFilterPreset.ShareEnum.Everyone) &&
						(!THIS.projectReference.IsCloudProject() || !THIS.cache.IsEnable(null, Marker.OP.ManageIssueFilterSet)))
						continue;

					existIds.Add(preset.GUID);
					presets.Add(preset);
				}

				if (presets.Count == 0)
					return false;

				foreach (var _preset in presets)
				{
					// The instance stored in map is the one held in list, so it is the one removed
					// from list, not the caller's copy.
					var preset = map[_preset.GUID];
					map.Remove(_preset.GUID);
					list.Remove(preset);
				}

				// The cache is updated before the event and the upload, so the upload finds the
				// delete in the cache.
				THIS.cache.filterPresets.Delete(presets);
				sendEvent(MarkerFilterPresetOperation.Code.Delete, presets);

				tryStartUpload();
				return true;
			}

			/// <summary>
			/// Only presets still in map are removed. A delete already applied locally by Delete
			/// therefore raises no second event when the server confirms it.
			/// </summary>
			void endDelete(List<MarkerFilterPreset> out_presets)
			{
				if (out_presets == null || out_presets.Count == 0)
					return;

				List<MarkerFilterPreset> presets = null;
				foreach (var _out in out_presets)
				{
					if (map.ContainsKey(_out.GUID))
					{
						if (presets == null)
							presets = new List<MarkerFilterPreset>(out_presets.Count);
						presets.Add(map[_out.GUID]);
					}
				}
				if (presets == null)
					return;

				foreach (var preset in presets)
				{
					map.Remove(preset.GUID);
					list.Remove(preset);
					THIS.cache.filterPresets.EndDelete(preset);
				}

				sendEvent(MarkerFilterPresetOperation.Code.Delete, presets);
			}






			/// <summary>
			/// Returns false with no project, or when the cache rejects the current orderMap. No
			/// event is raised in either case.
			/// </summary>
			public bool Reorder()
			{
				if (THIS.projectReference == null)
					return false;

				if (!THIS.cache.filterPresets.Reorder(orderMap))
					return false;

				sendEventReorder();

				tryStartUpload();
				return true;
			}

			/// <summary>
			/// If a GUID appears twice, its first order wins. orderMap is overwritten only after
			/// the cache accepts the new order.
			/// </summary>
			void endReorder(List<MarkerFilterPresetsOrder.Item> out_orders)
			{
				if (out_orders == null || out_orders.Count == 0)
					return;

				var dict = new Dictionary<Guid, int>(out_orders.Count);
				foreach (var order in out_orders)
					if(!dict.ContainsKey(order.GUID))
						dict.Add(order.GUID, order.Order);


				if(!THIS.cache.filterPresets.EndReorder(dict))
					return;

				orderMap.Clear();
				foreach (var kv in dict)
					orderMap.Add (kv.Key, kv.Value);
				sendEventReorder();
			}






			/// <summary>
			/// Ignored with no project or in read-only mode. The op is stamped with the current
			/// project so the project check in endOperation passes.
			/// </summary>
			public void RemoteFilterPresetsOperation(MarkerFilterPresetOperation op)
			{
				if (THIS.projectReference == null)
					return;

				if (THIS.IsReadOnly())
					return;

				op.projectReference = THIS.projectReference;

				if (syncList_executing)
				{
					if (cacheOpInExecSyncList == null)
						cacheOpInExecSyncList = new List<MarkerFilterPresetOperation>();

					cacheOpInExecSyncList.Add(op);
				}
				else
				{
					endOperation(ResultInfo.Ok, op);
				}
			}

			/// <summary>
			/// Results for another project are dropped. The op is removed from the cache log
			/// whatever the result, but only a successful result is applied to the list and map.
			/// </summary>
			void endOperation(ResultInfo res, MarkerFilterPresetOperation op)
			{
				if (!object.Equals(THIS.projectReference, op.projectReference))
					return;

				THIS.cache.filterPresets.RemoveOperation(res, op);

				if (res.IsOk)
				{
					switch (op.code)
					{
						case MarkerFilterPresetOperation.Code.Add:
							endAdd(op.out_presets);
							break;
						case MarkerFilterPresetOperation.Code.Edit:
						case MarkerFilterPresetOperation.Code.Visibility:
							endChange(op.out_presets);
							break;
						case MarkerFilterPresetOperation.Code.Delete:
							endDelete(op.out_presets);
							break;
						case MarkerFilterPresetOperation.Code.Reorder:
							endReorder(op.out_orders);
							break;
					}
				}
			}



			/// <summary>
			/// orderMap stays null when the file has no order items, and entries with an empty or
			/// repeated GUID are skipped. Any exception is returned as a ResultInfo. If the
			/// exception is thrown while reading the order, presets may already be set.
			/// </summary>
			public ResultInfo Import(string filePath, out List<MarkerFilterPreset> presets, out Dictionary<Guid, int> orderMap)
			{
				presets = null;
				orderMap = null;
				try
				{
					using (var file = File.OpenRead(filePath))
					{

						MarkerFilterPresetsFile data = MarkerAPI.Cache.FilterPresets.Load(file);
						presets = data.Presets;

						if (data.PresetsOrder != null && data.PresetsOrder.Items != null && data.PresetsOrder.Items.Count > 0)
						{
							orderMap = new Dictionary<Guid, int>(data.PresetsOrder.Items.Count);
							foreach(var it in data.PresetsOrder.Items)
							{
								if (it.GUID != Guid.Empty && !orderMap.ContainsKey(it.GUID))
									orderMap.Add(it.GUID, it.Order);
							}
						}
					}
				}
				catch (Exception ex)
				{
					return ResultInfo.FromException(ex);
				}
				return ResultInfo.Ok;
			}

			/// <summary>
			/// File.Create overwrites an existing file. The order block is written as null when
			/// orderMap is null or empty.
			/// </summary>
			public ResultInfo Export(string filePath, List<MarkerFilterPreset> presets, Dictionary<Guid, int> orderMap)
			{
				try
				{
					using (var file = File.Create(filePath))
					{
						MarkerFilterPresetsOrder order = null;
						if (orderMap != null && orderMap.Count > 0)
						{
							order = new MarkerFilterPresetsOrder()
							{
								Items = new List<MarkerFilterPresetsOrder.Item>(orderMap.Count)
							};
							foreach (var kv in orderMap)
							{
								order.Items.Add(new MarkerFilterPresetsOrder.Item()
								{
									GUID = kv.Key,
									Order = kv.Value
								});
							}
						}

						var data = new MarkerFilterPresetsFile()
						{
							Presets = presets,
							PresetsOrder = order
						};
						MarkerAPI.Cache.FilterPresets.Save(file, data);
					}
				}
				catch (Exception ex)
				{
					return ResultInfo.FromException(ex);
				}
				return ResultInfo.Ok;
			}
		}
	}
}
