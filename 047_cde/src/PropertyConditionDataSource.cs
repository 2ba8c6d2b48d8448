/*
 * Feeds the search condition editor with categories, properties and values from the scene's tree
 * model, and keeps short recent-use lists. Each loading method sends an asynchronous request
 * tagged with the caller's cancellation token. It always hands the caller a list, empty on cancel
 * or error, together with that same cancellation object. Recent categories are kept here and
 * recent properties in a RecentPropertyTracker; DropCache clears both, and HandleUserAttribsRemove
 * prunes them when user attributes are deleted.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using static SceneBuilder;
using static ralveto.Project.Props5.Search;
using static ralveto.Project;

public class PropertyConditionDataSource
{
	public bool IsBusy => SceneBuilder.Instance.TreeModel.IsBusy;





	/// <summary>
	/// Kept in insertion order; trimming removes from the front.
	/// </summary>
	private List<CategoryData> recentCategories = new List<CategoryData>();
	private const int MaxRecentCategories = 5;

	private RecentPropertyTracker recentProperties = new RecentPropertyTracker();


	public void DropCache()
	{
		recentCategories.Clear();
		recentProperties.Clear();
	}


	public void GetAllCategories(Action<List<CategoryData>, TreeModelCancelation> callback, TreeModelCancelation cancelation)
	{
		var dataSourceCallback = new Action<TreeModelResultCategories>(result =>
		{
			var list = new List<CategoryData>();
			if (result.Result == TreeModelResult.Ok)
			{
				foreach (var nameAndType in result.Categories)
				{
					var category = new CategoryData(nameAndType);

					// Force-recent categories join the recent list while loading, without the size
					// limit that MarkCategoryAsRecent applies.
					if (category.IsForceRecent)
					{
						var alreadyAdded = recentCategories.Any(x => x.IsSame(category));
						if (!alreadyAdded)
							recentCategories.Add(category);
					}
					list.Add(category);
				}
			}
			else if (result.Result == TreeModelResult.UserCancel)
			{
				Debug.LogError("Canceled loading categories");
			}
			else
			{
				Debug.LogError("Error loading categories");
			}
			// Runs on every outcome, so the caller can always stop waiting; it receives whatever
			// was built, which is empty unless the result was Ok.
			callback?.Invoke(list, cancelation);
		});

		SceneBuilder.Instance.TreeModel.RequestCategories(dataSourceCallback, cancelation.Token);
	}

	public List<CategoryData> GetRecentCategories()
	{
		// Returns the field itself, not a copy, so callers see later changes.
		return recentCategories;
	}

	public void MarkCategoryAsRecent(CategoryData category)
	{
		if (category is null) return;

		var alreadyAdded = recentCategories.Any(x => x.IsSame(category));
		if (!alreadyAdded)
			recentCategories.Add(category);

		// One removal per call is enough since at most one entry was added; for example, six
		// entries drop the oldest one that is not force-recent. If all entries are force-recent,
		// nothing is removed and the list stays above five.
		if (recentCategories.Count > MaxRecentCategories)
		{
			var toRemove = recentCategories.FirstOrDefault(x => !x.IsForceRecent);
			if (toRemove != null)
				recentCategories.Remove(toRemove);
		}
	}

	/// <summary>
	/// Removed attributes are dropped from recent properties. A category leaves recent categories
	/// only when reloading shows its hash no longer exists, since other attributes may still keep
	/// it.
	/// </summary>
	public void HandleUserAttribsRemove(List<ralveto.db.UserAttrib> attribs)
	{
		var affectedHashs = new HashSet<long>();
		foreach (var attrib in attribs)
		{
			var categoryHash = attrib.CategoryAsNameType.Hash;
			affectedHashs.Add(categoryHash);

			var recentAttrib = new UserPropertyData(attrib);
			recentProperties.Remove(recentAttrib);
		}

		// If the category list can't be read, there is no way to tell which categories vanished,
		// so all recent categories are cleared.
		var allCategories = UserProps.DataUtil.LoadCategories(out var error);
		var removedHashes = new List<long>();

		if (string.IsNullOrEmpty(error))
		{
			foreach (var affectedHash in affectedHashs)
			{
				var isAffectedHashExists = allCategories.Any(x => x.Hash == affectedHash);
				if (!isAffectedHashExists) removedHashes.Add(affectedHash);
			}

			foreach (var removedHash in removedHashes)
			{
				recentCategories.RemoveAll(x => x.Hash == removedHash);
			}
		}
		else
		{
			Debug.LogError($"Recent Categories: Failed to check if some User Categories were removed - clearing list");
			recentCategories.Clear();
		}
	}

	public void GetAllProperties(
		CategoryData category,
		Action<List<PropertyData>, TreeModelCancelation> callback,
		TreeModelCancelation cancelation)
	{
		var dataSourceCallback = new Action<TreeModelResultAttribs>(result =>
		{
			var list = new List<PropertyData>();
			if (result.Result == TreeModelResult.Ok)
			{
				foreach (var attrib in result.Attribs)
				{
					var data = new PropertyData(attrib);
					list.Add(data);
				}
			}
			else if (result.Result == TreeModelResult.UserCancel)
			{
				Debug.LogError("Canceled loading properties");
			}
			else
			{
				Debug.LogError("Error loading properties");
			}
			callback?.Invoke(list, cancelation);
		});

		SceneBuilder.Instance.TreeModel.RequestAttribs(category.NameType, dataSourceCallback, cancelation.Token);
	}

	public void GetPropertiesBySearch(
		string searchString,
		Action<List<PropertyData>, TreeModelCancelation> callback,
		TreeModelCancelation cancelation)
	{
		var dataSourceCallback = new Action<TreeModelResultAttribsByNameContains>(result =>
		{
			var list = new List<PropertyData>();
			if (result.Result == TreeModelResult.Ok)
			{
				foreach (var attrib in result.Attribs)
				{
					var data = new PropertyData(attrib);
					list.Add(data);
				}
			}
			else if (result.Result == TreeModelResult.UserCancel)
			{
				Debug.LogError("Canceled searching properties");
			}
			else
			{
				Debug.LogError("Error searching properties");
			}
			callback?.Invoke(list, cancelation);
		});

		SceneBuilder.Instance.TreeModel.RequestAttribsByNameContains(
			searchString,
			dataSourceCallback,
			cancelation.Token);
	}

	public List<PropertyData> GetRecentProperties(CategoryData category)
	{
		// A null category gets a fresh empty list rather than a lookup.
		if (category is null)
			return new List<PropertyData>();

		return recentProperties.GetValues(category);
	}

	public void MarkPropertyAsRecent(PropertyData property)
	{
		recentProperties.Add(property);
	}


	/// <summary>
	/// Values loading lives in TreeModelValuesLoader; this class only forwards.
	/// </summary>
	public void TryGetAllValuesAccess(PropertyData property, Action<IValuesAccessor, TreeModelCancelation> callback, TreeModelCancelation cancelation, double timeoutSeconds = 0)
	{
		TreeModelValuesLoader.TryGetAllValuesAccess(property, callback, cancelation, timeoutSeconds);
	}

	public void TryGetValuesAccessBySearch(
		string searchString,
		PropertyData property,
		Action<IValuesAccessor, TreeModelCancelation> callback,
		TreeModelCancelation cancelation,
		double timeoutSeconds = 0)
	{
		TreeModelValuesLoader.TryGetValuesAccessBySearch(searchString, property, callback, cancelation, timeoutSeconds);
	}

}
