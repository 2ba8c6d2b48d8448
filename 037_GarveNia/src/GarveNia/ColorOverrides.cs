/*
 * Collects surface-colour and transparency overrides from a 3D export view, and from the
 * linked-model views that view shows by link view, then answers which override applies to the
 * scene's current element. The constructor resolves the view. Calculate builds per-document tables
 * of filter and category overrides, keyed by document id. TryFindOverrides needs those tables and
 * checks in order: an element override on the export view, then filters from its document's entry,
 * then its category.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using amazon.lib;
using static ralveto.Utils;

namespace GarveNia
{
	public class ColorOverrides
	{
		/// <summary>
		/// Keyed by document id and null until Calculate assigns it; while null, TryFindOverrides
		/// returns null.
		/// </summary>
		private Dictionary<string, LinkOverrides> _linkOverrides;

		private View3D _exportView { get; set; }

		/// <summary>
		/// Override tables for one document: the view they were read from, plus the filters and
		/// categories whose settings pass the override test.
		/// </summary>
		internal class LinkOverrides
		{
			public View3D ExportView;

			public Dictionary<ParameterFilterElement, MaterialDesc> FiltersOverrides;

			public Dictionary<ElementId, MaterialDesc> CategoriesOverrides;

			public LinkOverrides(View3D exportView)
			{
				ExportView = exportView;
				FiltersOverrides = new Dictionary<ParameterFilterElement, MaterialDesc>();
				CategoriesOverrides = new Dictionary<ElementId, MaterialDesc>();
			}
		}

		public ColorOverrides(ElementId viewId, Evvirel.ProgressBar progressBar)
		{
			// A missing or non-3D element gives null and only a warning; the first call on the
			// view in Calculate then throws, is caught there, and Calculate returns false.
			_exportView = DocumentStack.GetCurrentDocument().GetElement(viewId) as View3D;
			if (_exportView == null)
			{
				Log.WarningOnce(1, string.Format("Warning! Export View for ColorOverride has Id: {0} and NULL-value", viewId));
			}
		}

		public bool Calculate()
		{
			using (LogStopwatch.New("CalculateOverrides", null, true, true, 10))
			{
				try
				{
					// When the view disallows overrides, the tables stay unset, yet Calculate
					// still returns true.
					if (_exportView.AreGraphicsOverridesAllowed())
					{
						_linkOverrides = GetLinksOverride(_exportView);
						foreach (KeyValuePair<string, LinkOverrides> linkOverride in _linkOverrides)
						{
							Dictionary<string, ElementId> filtersFromView = GetFiltersFromView(linkOverride.Value.ExportView);
							CalculateFilterOverrides(filtersFromView, linkOverride.Value);
							CalculateCategoriesOverrides(linkOverride.Value);
						}
					}
				}
				catch (Exception ex)
				{
					Log.Warning("Warning! Calculation for Color Override is failed: " + ex.Message);
					return false;
				}
			}
			return true;
		}

		private Dictionary<string, LinkOverrides> GetLinksOverride(View3D view)
		{
			Dictionary<string, LinkOverrides> dictionary = new Dictionary<string, LinkOverrides>();
			// The host view's entry is added before the link scan, so it is present even if that
			// scan throws and only a partial dictionary is returned.
			dictionary.Add(CommonUtils.GetDocId(view.Document), new LinkOverrides(view));
			try
			{
				foreach (Element item in new FilteredElementCollector(DocumentStack.GetCurrentDocument()).OfCategory(BuiltInCategory.OST_RvtLinks))
				{
					RevitLinkInstance revitLinkInstance = item as RevitLinkInstance;
					if (revitLinkInstance != null)
					{
						RevitLinkType revitLinkType = DocumentStack.GetCurrentDocument().GetElement(item.GetTypeId()) as RevitLinkType;
						RevitLinkGraphicsSettings linkOverrides = view.GetLinkOverrides(revitLinkType.Id);
						// Only links displayed by a view picked in the linked model contribute,
						// and their overrides are read from that linked view rather than the host
						// view.
						if (linkOverrides != null && linkOverrides.LinkVisibilityType == LinkVisibility.ByLinkView)
						{
							Document linkDocument = revitLinkInstance.GetLinkDocument();
							View3D view2 = linkDocument?.GetElement(linkOverrides.LinkedViewId) as View3D;
							if (view2 != null)
							{
								string docId = CommonUtils.GetDocId(linkDocument);
								// Several instances of one link share a document id, so only the
								// first of them adds an entry.
								if (!dictionary.ContainsKey(docId))
								{
									dictionary.Add(CommonUtils.GetDocId(view2.Document), new LinkOverrides(view2));
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.Warning("Warning! Searching color-overrides in liks: " + ex.Message);
			}
			return dictionary;
		}

		private Dictionary<string, ElementId> GetFiltersFromView(View3D view)
		{
			Dictionary<string, ElementId> dictionary = new Dictionary<string, ElementId>();
			foreach (ElementId orderedFilter in view.GetOrderedFilters())
			{
				// Disabled or hidden filters are skipped; names are keys, so two filters sharing a
				// name make Add throw, which Calculate catches and turns into false.
				if (view.GetIsFilterEnabled(orderedFilter) && view.GetFilterVisibility(orderedFilter))
				{
					ParameterFilterElement parameterFilterElement = view.Document.GetElement(orderedFilter) as ParameterFilterElement;
					if (parameterFilterElement != null)
					{
						dictionary.Add(parameterFilterElement.Name, orderedFilter);
					}
				}
			}
			return dictionary;
		}

		private bool IsAnyOverrideInGraphicSettings(OverrideGraphicSettings gs)
		{
			if (gs == null)
			{
				return false;
			}
			// With transparency 30 and no visible pattern this is true; with a visible pattern
			// whose colour is invalid and transparency 0 it is false.
			return gs.IsSurfaceForegroundPatternVisible && gs.SurfaceForegroundPatternColor.IsValid || gs.Transparency > 0;
		}

		private void CalculateFilterOverrides(Dictionary<string, ElementId> filters, LinkOverrides linkOverrides)
		{
			if (filters == null)
			{
				return;
			}
			foreach (KeyValuePair<string, ElementId> filter in filters)
			{
				OverrideGraphicSettings filterOverrides = linkOverrides.ExportView.GetFilterOverrides(filter.Value);
				Element element = linkOverrides.ExportView.Document.GetElement(filter.Value);
				ParameterFilterElement parameterFilterElement = element as ParameterFilterElement;
				if (parameterFilterElement != null && IsAnyOverrideInGraphicSettings(filterOverrides))
				{
					// The filter's element rule is kept so TryFindOverrides can test an element
					// against it, not only against the filter's categories.
					linkOverrides.FiltersOverrides.Add(parameterFilterElement, new MaterialDesc(filterOverrides, filter.Key, parameterFilterElement.GetElementFilter()));
				}
			}
		}

		private void CalculateCategoriesOverrides(LinkOverrides linkOverrides)
		{
			try
			{
				if (linkOverrides.ExportView.AreGraphicsOverridesAllowed())
				{
					CategoryNameMap categories = linkOverrides.ExportView.Document.Settings.Categories;
					foreach (Category item in categories)
					{
						// Category overrides are read from the view that this entry was collected
						// for.
						OverrideGraphicSettings categoryOverrides = linkOverrides.ExportView.GetCategoryOverrides(item.Id);
						if (categoryOverrides != null && (categoryOverrides.Transparency > 0 || (categoryOverrides.IsSurfaceForegroundPatternVisible && categoryOverrides.SurfaceForegroundPatternColor.IsValid)))
						{
							// No element rule is stored here, since category entries are matched
							// by category id alone.
							MaterialDesc item2 = new MaterialDesc(categoryOverrides, item.Name, null);
							linkOverrides.CategoriesOverrides.Add(item.Id, item2);
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.Warning("Warning! in Method CalculateCategoriesOverrides exception occurred : " + ex.Message);
			}
		}

		public MaterialDesc TryFindOverrides(Document doc)
		{
			try
			{
				if (_linkOverrides == null)
				{
					return null;
				}
				Element element = doc.GetElement(DocumentStack.GetCurrentScene().CurrentElementId);
				// Element-level overrides are read from the host export view, whichever document
				// doc is, and count only with a visible, valid surface pattern colour;
				// transparency alone does not qualify here.
				OverrideGraphicSettings elementOverrides = _exportView.GetElementOverrides(element.Id);
				if (elementOverrides != null && elementOverrides.IsSurfaceForegroundPatternVisible && elementOverrides.SurfaceForegroundPatternColor.IsValid)
				{
					return new MaterialDesc(elementOverrides, "Element graphics override", null);
				}
				string docId = CommonUtils.GetDocId(doc);
				LinkOverrides value;
				// A document with no entry of its own uses the first entry the dictionary
				// enumerates, for both the filter and the category table.
				Dictionary<ParameterFilterElement, MaterialDesc> dictionary = ((!_linkOverrides.TryGetValue(docId, out value)) ? _linkOverrides.First().Value.FiltersOverrides : value.FiltersOverrides);
				LinkOverrides value2;
				Dictionary<ElementId, MaterialDesc> dictionary3 = ((!_linkOverrides.TryGetValue(docId, out value2)) ? _linkOverrides.First().Value.CategoriesOverrides : value2.CategoriesOverrides);
				foreach (KeyValuePair<ParameterFilterElement, MaterialDesc> item in dictionary)
				{
					ParameterFilterElement key = item.Key;
					ElementFilter filter = item.Value.Filter;
					// A filter applies only when its categories include the element's; with no
					// stored rule the category match is enough, otherwise the rule must also pass.
					// The first match in enumeration wins over any category override.
					bool flag = key.GetCategories().Contains(element.Category.Id);
					if (flag && filter == null)
					{
						return item.Value;
					}
					if (filter != null && flag && filter.PassesFilter(doc, element.Id))
					{
						return item.Value;
					}
				}
				MaterialDesc value3;
				if (dictionary3.TryGetValue(element.Category.Id, out value3))
				{
					return value3;
				}
			}
			catch (Exception ex)
			{
				Log.Warning("Warning! in Method TryFindOverrides exception occurred : " + ex.Message);
			}
			return null;
		}
	}
}
