/*
 * Lets the user pick default stamp templates in a popup, then loads each chosen template file from
 * platform storage and passes the parsed presets to StampsImporter. A stat is recorded for each
 * template that imported. ImportStampsIntoProject refuses to run when the project already has
 * user-made stamps or categories, and it stops between templates once the project or app token is
 * cancelled. ImportPresets only reads and parses; registering the presets is left to the importer.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using aux;
using ui5;
using ui6;
using ui6.ImporterLogic;
using UnityEngine;
using vim;
using Object = UnityEngine.Object;

public static class StampsHelper
{
	/// <summary>
	/// Returns the popup result even when no template imported; stats are written only for
	/// descriptors that imported.
	/// </summary>
	public static async Task<Result> ImportStampsIntoProject_WithMessageAsync()
	{
		var (result, descriptors) = await SelectDefaultStampPopupController.Instance.ShowPopupAsync();
		if (result == Result.Ok)
		{
			// A token bound to the project or app lifetime, so unloading stops the loop below.
			var projectDestroyCancellationToken = ProjectHelperShared.ProjectOrAppCancellationToken;
			var stampTemplateDescriptors = await ImportStampsIntoProject(descriptors, projectDestroyCancellationToken);
			foreach (var descriptor in stampTemplateDescriptors)
			{
				string stampTypeValue = descriptor.titleLocalizationKey;
				Statistics.AddStat(StatActionType.StampAdded, "name", stampTypeValue);;
			}
		}

		return result;
	}

	/// <summary>
	/// Returns only the descriptors whose files parsed; the list is empty when the project already
	/// holds user data.
	/// </summary>
	private static async Task<List<StampTemplateDescriptor>> ImportStampsIntoProject(IEnumerable<StampTemplateDescriptor> descriptors, CancellationToken cancellationToken)
	{
		var importedStampTemplates = new List<StampTemplateDescriptor>();
		if (LSingleton<Stamps>.Instance.HasStampOrCategoryCreatedByUser())
		{
			Debug.LogError($"Can't add default stamps to project because it already has some templates");
			return importedStampTemplates;
		}

		foreach (var descriptor in descriptors)
		{
			// Cancellation is checked only before each template; a template already importing gets
			// the token itself.
			if (cancellationToken.IsCancellationRequested)
			{
				break;
			}
			
			// A file that fails to parse is logged and skipped, and later templates still run.
			var (result, presets) = ImportPresets(descriptor.fileName);
			if (result.IsOk)
			{
				await Singleton<StampsImporter>.Instance.ImportPresets(presets, cancellationToken);
				importedStampTemplates.Add(descriptor);
			}
			else
			{
				Debug.LogError($"could not add template preset: {descriptor.titleLocalizationKey}, result: {result.ToString()}");
			}
		}

		return importedStampTemplates;
	}

	/// <summary>
	/// Starts as an error with null presets, so any path that never reaches Import reports failure.
	/// </summary>
	private static (ResultInfo, List<MarkerPreset>) ImportPresets(string fileName)
	{
		List<MarkerPreset> presets = null;
		var result = new ResultInfo(Result._Error, "UnexpectedError"); 
		var defaultStampTemplatesPath = "/stamp_templates";
		// On Android the templates sit inside the package archive at Application.dataPath, so they
		// are read as zip entries under "assets/stamp_templates/".
		if (RuntimePropertiesShared.IsAndroid.Value)
		{
			try
			{
				using (var zip = ZipFile.OpenRead(Application.dataPath))
				{
					var androidPathToTemplates = Path.Combine("assets" + defaultStampTemplatesPath, fileName);
					Debug.LogWarning("add android stamp templates: " + androidPathToTemplates);
					var entry = zip.GetEntry(androidPathToTemplates);
					if (entry != null)
					{
						using (var stream = entry.Open())
						{
							result = Marker.api.Presets.Import(stream, out presets);
						}
					}
					else
					{
						Debug.LogError("could not find android stamp templates: " + androidPathToTemplates);
					}
				}
			}
			catch (System.Exception exception)
			{
				// Any exception, such as an unreadable archive, becomes an error result instead of
				// escaping.
				result = new ResultInfo(Result._Error, exception.Message, exception);
			}
		}
		else
		{
			string templateFilesBasePath = null;
			// For example, fileName "a" on standalone gives streamingAssetsPath +
			// "/stamp_templates/a", and on iOS dataPath + "/Raw/stamp_templates/a"; other
			// platforms keep a null path and fail.
			if (RuntimePropertiesShared.IsStandalone.Value)
			{
				templateFilesBasePath = Application.streamingAssetsPath + defaultStampTemplatesPath;
			}
			else if (RuntimePropertiesShared.IsIOs.Value)
			{
				templateFilesBasePath = Application.dataPath + "/Raw" + defaultStampTemplatesPath;
			}

			if (templateFilesBasePath != null)
			{
				templateFilesBasePath = Path.Combine(templateFilesBasePath, fileName);
				Debug.LogWarning("add default stamp templates: " + templateFilesBasePath);
				result = Marker.api.Presets.Import(templateFilesBasePath, out presets);
			}
			else
			{
				Debug.LogError("could not add stamp templates: null path");
			}
		}

		return (result, presets);
	}

	/// <summary>
	/// Gives presets new GUIDs and returns the categories first, then the stamps, in one sequence.
	/// </summary>
	private static IEnumerable<MarkerPreset> AssignNewGuids(IEnumerable<MarkerPreset> presets)
	{
		var (categoryPresets, stampsPresets) = StampsHelperShared.AssignNewGuidsForCategoriesAndStamps(presets);
		categoryPresets.AddRange(stampsPresets);
		return categoryPresets;
	}
}
