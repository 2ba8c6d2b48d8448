/*
 * Imports marker presets in two stages, categories first and then stamps. Both strategies share
 * one RegisterPresetStrategy and get their conflict finder and resolver. They are built in Awake,
 * so ImportPresets relies on Awake having run.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ui6;
using ui6.ImporterLogic;
using UnityEngine;
using vim;

public sealed class StampsImporter : StampsImporterBase
{
	[SerializeField] private CategoryConflictFinder categoryConflictFinder;
	[SerializeField] private StampConflictFinder stampConflictFinder;

	private CategoryImportStrategy categoryImportStrategy;
	private StampImportStrategy stampImportStrategy;

	private void Awake()
	{
		var registerPresetStrategy = new RegisterPresetStrategy();
		
		categoryImportStrategy = new CategoryImportStrategy(registerPresetStrategy, categoryConflictFinder, new CategoriesConflictResolver(registerPresetStrategy));
		stampImportStrategy = new StampImportStrategy(registerPresetStrategy, stampConflictFinder, new StampConflictResolver(registerPresetStrategy));
	}

	public override async Task ImportPresets(List<MarkerPreset> presets, CancellationToken cancellationToken)
	{
		// A null or empty list returns at once.
		if (presets == null || presets.Count == 0)
		{
			return;
		}
		// Fresh GUIDs are assigned before import, split into category and stamp presets.
		var (categoryPresets, stampsPresets) = StampsHelperShared.AssignNewGuidsForCategoriesAndStamps(presets);

		var categoriesImportResult = await categoryImportStrategy.Import(categoryPresets, presets, cancellationToken);
		// Stamps are skipped unless the category stage completed, because they are imported
		// against the categories that stage produced.
		if (!categoriesImportResult.IsCompleted)
		{
			return;
		}
		
		await stampImportStrategy.Import(categoriesImportResult.ImportedPresets, stampsPresets, presets, cancellationToken);
	}
}
