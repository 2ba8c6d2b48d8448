/*
 * Turns the configuration of clash-test metadata sources (levels models, grid models, a zones
 * search set, ignore-rule search sets, appearance templates and watchers) into status values and
 * user-facing warning or info strings. Most areas follow the same path: a raw lookup classifies a
 * reference, a state method folds that into a small enum, and message methods pick a UserText
 * format, optionally wrapping names in color rich-text tags. The metadata-warning methods choose
 * between two checks. The "broken" check is used when everything is collected, and the "can't use"
 * check when only that kind is collected; in the second, having no configuration at all counts as
 * broken. Where both a clash-test and a project setting exist, the clash-test setting is checked
 * first, and the project one only when the clash test has none.
 */
using JetBrains.Annotations;
using project.settings;
using Evvirel.Clashes;
using services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Pool;
using ralveto;
using static ralveto.Project.Props5;
using static ralveto.Project.Props5.Search;
using vim;
using static vim.Marker;

namespace aux {
	
	/// <summary>
	/// Holds no fields. Results depend only on the arguments and on the scene, project, search
	/// sets, appearance sets and accounts that the methods query on each call, so repeated calls
	/// can give different answers after those change.
	/// </summary>
	public static class ModelStateHelper {

		/// <summary>
		/// Six states for one model reference. GetGridModelsState treats only MISSING as a fault,
		/// while the levels mapping below also counts ID_ALL_MODELS as loaded.
		/// </summary>
		public enum ModelIdState { NOT_SET, ID_EMPTY, ID_ALL_MODELS, MISSING, EXISTS_NOT_LOADED, EXISTS_LOADED }
		/// <summary>
		/// The null check must stay first, since the nullable is read through Value afterwards. The
		/// all-models flag is tested before the id, so such an entry never reaches the id lookup.
		/// </summary>
		public static ModelIdState GetModelState(EntityIdNamed? model) {
			if (model == null)
				return ModelIdState.NOT_SET;
			if (model.Value.IsAllModels)
				return ModelIdState.ID_ALL_MODELS;
			return GetModelState(model.Value.EntityId);
		}
		/// <summary>
		/// An empty id is reported before the scene is consulted. If the scene description is not
		/// valid, every non-empty id is MISSING, even one that would otherwise resolve. A valid id
		/// is EXISTS_LOADED only when the scene reports its link as loaded.
		/// </summary>
		public static ModelIdState GetModelState(EntityID id) {
			if (id.IsEmpty)
				return ModelIdState.ID_EMPTY;
			if (ProjectHelperShared.IsSceneDescriptionValid) {
				if (id.IsValid) {
					if (!SceneProps.Instance.IsLinkLoaded(id))
						return ModelIdState.EXISTS_NOT_LOADED;
					return ModelIdState.EXISTS_LOADED;
				} else
					return ModelIdState.MISSING;
			} else
				return ModelIdState.MISSING;
		}

		/// <summary>
		/// Coarser view used for levels: NO_CONFIG covers both an unset reference and an empty id.
		/// </summary>
		public enum LevelsState { NO_CONFIG, MISSING, EXISTS_NOT_LOADED, EXISTS_LOADED }
		/// <summary>
		/// ID_ALL_MODELS maps to EXISTS_LOADED, so selecting all models counts as a loaded levels
		/// source. The default branch covers any ModelIdState value not listed.
		/// </summary>
		public static LevelsState GetLevelsModelState(EntityIdNamed? model) {
			switch (GetModelState(model)) {
				case ModelIdState.NOT_SET:
				case ModelIdState.ID_EMPTY:
					return LevelsState.NO_CONFIG;
				case ModelIdState.MISSING:
					return LevelsState.MISSING;
				case ModelIdState.EXISTS_NOT_LOADED:
					return LevelsState.EXISTS_NOT_LOADED;
				case ModelIdState.ID_ALL_MODELS:
				case ModelIdState.EXISTS_LOADED:
					return LevelsState.EXISTS_LOADED;
				default:
					return LevelsState.NO_CONFIG;
			}
		}
		/// <summary>
		/// Project variant: passes true for isProjectCustomization so the not-configured text is
		/// the project one, then reduces the state to whether it is MISSING.
		/// </summary>
		public static (bool isMissing, string levelsMsg, string warningMsg) GetProjectLevelsMessage(EntityIdNamed? projectModel, bool isUseLevelAbovePoint, string existColor, string missingColor) {
			var (levelsState, levelsMsg, warningMsg) = GetLevelsMessage(projectModel, true, isUseLevelAbovePoint, existColor, missingColor);
			return (levelsState == LevelsState.MISSING, levelsMsg, warningMsg);
		}
		/// <summary>
		/// Same as the project variant but with isProjectCustomization false, which picks the
		/// custom not-configured text.
		/// </summary>
		public static (bool isMissing, string levelsMsg, string warningMsg) GetCustomLevelsMessage(EntityIdNamed? projectModel, bool isUseLevelAbovePoint, string existColor, string missingColor) {
			var (levelsState, levelsMsg, warningMsg) = GetLevelsMessage(projectModel, false, isUseLevelAbovePoint, existColor, missingColor);
			return (levelsState == LevelsState.MISSING, levelsMsg, warningMsg);
		}

		/// <summary>
		/// Reading projectModel.Value in the MISSING and EXISTS branches cannot hit a null, because
		/// a null model always maps to NO_CONFIG. Only configured, existing models get a second
		/// warning line, chosen by isUseLevelAbovePoint; NO_CONFIG and MISSING leave warningMsg
		/// empty. Colors apply to the model name only.
		/// </summary>
		public static (LevelsState levelsState, string levelsMsg, string warningMsg) GetLevelsMessage(EntityIdNamed? projectModel, bool isProjectCustomization, bool isUseLevelAbovePoint, string existColor, string missingColor) {
			string levelsMsg = string.Empty;
			string warningMsg = string.Empty;
			LevelsState levelsState = GetLevelsModelState(projectModel);
			switch (levelsState) {
				case LevelsState.NO_CONFIG:
					levelsMsg = isProjectCustomization ? UserText.ProjectLevelsAreNotConfigured : UserText.CustomLevelsAreNotConfigured;
					break;
				case LevelsState.MISSING:
					levelsMsg = GetMsgMissingLevel(projectModel.Value, missingColor);
					break;
				case LevelsState.EXISTS_NOT_LOADED:
				case LevelsState.EXISTS_LOADED:
					levelsMsg = GetMsgUsingLevels(projectModel.Value, existColor);
					warningMsg = isUseLevelAbovePoint ? UserText.LevelAboveTheClash : UserText.LevelOfTheClash;
					break;
			}
			return (levelsState, levelsMsg, warningMsg);
		}
		/// <summary>
		/// Unpacks the metadata flags CollectAll and IsLevel and forwards them to the flag-based
		/// overload.
		/// </summary>
		public static (bool collectSomething, bool isBroken, string message, bool hasProblem) GetLevelInfoMetadataWarning(SClashesTestClashMetadata metadata, EntityIdNamed? clashTestModel, EntityIdNamed? projectModel) {
			return GetLevelInfoMetadataWarning(metadata.CollectAll, metadata.IsLevel, clashTestModel, projectModel);
		}
		/// <summary>
		/// collectAll wins over collectLevels: with both true, the looser broken check runs. With
		/// neither set, nothing is collected, every flag stays false and the message is empty.
		/// </summary>
		public static (bool collectSomething, bool isBroken, string message, bool hasProblem) GetLevelInfoMetadataWarning(bool collectAll, bool collectLevels, EntityIdNamed? clashTestModel, EntityIdNamed? projectModel) {
			bool collectSomething = false;
			bool isBroken = false;
			string warningMsg = string.Empty;
			bool hasProblem;
			if (collectAll) {
				collectSomething = true;
				(isBroken, warningMsg, hasProblem) = GetLevelsBrokenWarning(clashTestModel, projectModel);
			} else if (collectLevels) {
				collectSomething = true;
				(isBroken, warningMsg, hasProblem) = GetCantUseLevelsWarning(clashTestModel, projectModel);
			} else {
				hasProblem = false;
			}
			return (collectSomething, isBroken, warningMsg, hasProblem);
		}
		/// <summary>
		/// Used when all metadata is collected, so having no levels model anywhere is not broken.
		/// The clash-test model overrides the project model: once it is configured, the project
		/// model is not examined even if MISSING. Example: clash test NO_CONFIG and project MISSING
		/// gives isBroken true with the project model's message. hasProblem is true whenever either
		/// side is configured at all, independent of isBroken. Messages are built without color.
		/// </summary>
		public static (bool isBroken, string warningMsg, bool hasProblem) GetLevelsBrokenWarning(EntityIdNamed? clashTestModel, EntityIdNamed? projectModel) {
			bool isBroken = false;
			string warningMsg = string.Empty;
			LevelsState clashTestModelState = GetLevelsModelState(clashTestModel);
			LevelsState projectModelState = GetLevelsModelState(projectModel);
			if (clashTestModelState != LevelsState.NO_CONFIG) {
				if (clashTestModelState == LevelsState.MISSING) {
					isBroken = true;
					warningMsg = GetMsgMissingLevel(clashTestModel.Value, null);
				}
			} else if (projectModelState == LevelsState.MISSING) {
				isBroken = true;
				warningMsg = GetMsgMissingLevel(projectModel.Value, null);
			}
			bool hasProblem = clashTestModelState != LevelsState.NO_CONFIG || projectModelState != LevelsState.NO_CONFIG;
			return (isBroken, warningMsg, hasProblem);
		}
		/// <summary>
		/// Used when only levels are collected, so levels are required. The override order matches
		/// the broken check. When neither model is configured, the result is broken with
		/// NoLevelsModelSpecified, while hasProblem stays false in that case.
		/// </summary>
		public static (bool isBroken, string warningMsg, bool hasProblem) GetCantUseLevelsWarning(EntityIdNamed? clashTestModel, EntityIdNamed? projectModel) {
			bool isBroken = false;
			string warningMsg = string.Empty;
			LevelsState clashTestModelState = GetLevelsModelState(clashTestModel);
			LevelsState projectModelState = GetLevelsModelState(projectModel);
			if (clashTestModelState != LevelsState.NO_CONFIG) {
				if (clashTestModelState == LevelsState.MISSING) {
					isBroken = true;
					warningMsg = GetMsgMissingLevel(clashTestModel.Value, null);
				}
			} else if (projectModelState != LevelsState.NO_CONFIG) {
				if (projectModelState == LevelsState.MISSING) {
					isBroken = true;
					warningMsg = GetMsgMissingLevel(projectModel.Value, null);
				}
			} else {
				isBroken = true;
				warningMsg = UserText.NoLevelsModelSpecified;
			}
			bool hasProblem = clashTestModelState != LevelsState.NO_CONFIG || projectModelState != LevelsState.NO_CONFIG;
			return (isBroken, warningMsg, hasProblem);
		}

		/// <summary>
		/// The proximity is forwarded only when storing grid intersections in proximity is enabled;
		/// otherwise null makes the tagging message empty.
		/// </summary>
		public static (bool isMissing, string gridsMsg, string wayOfTaggingMsg) GetProjectGridsMessage(GridModels grids, string color) {
			(GridsState state, string gridsMsg, string wayOfTaggingMsg) = GetGridsMessage(grids.LinkIdNameds, grids.IsStoreGridIntersectionsInProximity ? grids.ProximityOfGridIntersections : null, true, color);
			return (state == GridsState.ANY_MISSING, gridsMsg, wayOfTaggingMsg);
		}
		/// <summary>
		/// NO_CONFIG means a null or empty list; ANY_MISSING means at least one entry resolved to
		/// MISSING.
		/// </summary>
		public enum GridsState { NO_CONFIG, ANY_MISSING, OK }
		/// <summary>
		/// State is computed without collecting missing models, so the scan stops at the first
		/// missing one and only the short missing text is used here. For OK, the names of all
		/// descriptors are listed and the tagging message is added.
		/// </summary>
		public static (GridsState gridsState, string gridsMsg, string wayOfTaggingMsg) GetGridsMessage(
				IReadOnlyCollection<EntityIdNamed> descriptors,
				float? proximity,
				bool isProjectCustomization,
				string color) {
			string gridsMsg = string.Empty;
			string wayOfTaggingMsg = string.Empty;
			GridsState gridsState = GetGridModelsState(descriptors, false).gridsState;
			switch (gridsState) {
				case GridsState.NO_CONFIG:
					gridsMsg = isProjectCustomization ? UserText.ProjectGridsAreNotConfigured : UserText.CustomGridsAreNotConfigured;
					break;
				case GridsState.ANY_MISSING:
					gridsMsg = UserText.GridsModelsAreMissingShort;
					break;
				case GridsState.OK:
					gridsMsg = GetMsgUsingGrids(descriptors, color);
					wayOfTaggingMsg = GetWayOfTaggingMessage();
					break;
			}
			return (gridsState, gridsMsg, wayOfTaggingMsg);
			// Local function that reads the captured proximity. It formats the length through
			// UnitsConverter into the ProximityForTagging text, and yields empty when no proximity
			// was passed.
			string GetWayOfTaggingMessage() {
				if (proximity == null)
					return string.Empty;
				string distanceStr = UnitsConverter.FormatLengthToString(proximity.Value);
				return string.Format(UserText.ProximityForTagging, distanceStr);
			}
		}
		/// <summary>
		/// Forwards CollectAll and IsGrid from the metadata. shortWaring defaults to false, which
		/// requests the long form listing missing model names.
		/// </summary>
		public static (bool collectSomething, bool isBroken, string message, bool hasProblem) GetGridInfoMetadataWarning(SClashesTestClashMetadata metadata, IEnumerable<EntityIdNamed> clashTestModels, IEnumerable<EntityIdNamed> projectModels, bool shortWaring = false) {
			return GetGridInfoMetadataWarning(metadata.CollectAll, metadata.IsGrid, clashTestModels, projectModels, shortWaring);
		}
		/// <summary>
		/// Same shape as the levels version: collectAll takes precedence over collectGrids, and
		/// with neither set nothing is collected and no problem is reported.
		/// </summary>
		public static (bool collectSomething, bool isBroken, string message, bool hasProblem) GetGridInfoMetadataWarning(bool collectAll, bool collectGrids, IEnumerable<EntityIdNamed> clashTestModels, IEnumerable<EntityIdNamed> projectModels, bool shortWaring) {
			bool collectSomething = false;
			bool isBroken = false;
			string warningMsg = string.Empty;
			bool hasProblem;
			if (collectAll) {
				collectSomething = true;
				(isBroken, warningMsg, hasProblem) = GetGridsBrokenWarning(clashTestModels, projectModels, shortWaring);
			} else if (collectGrids) {
				collectSomething = true;
				(isBroken, warningMsg, hasProblem) = GetCantUseGridsWarning(clashTestModels, projectModels, shortWaring);
			} else {
				hasProblem = false;
			}
			return (collectSomething, isBroken, warningMsg, hasProblem);
		}
		/// <summary>
		/// Missing models are gathered only for the long form (!shortWaring); the short form uses a
		/// fixed text, so the set is not needed and may be null. The override order matches levels:
		/// a non-empty clash-test list hides the project list. hasProblem is true when either list
		/// is non-empty.
		/// </summary>
		public static (bool isBroken, string warningMsg, bool hasProblem) GetGridsBrokenWarning(IEnumerable<EntityIdNamed> clashTestModels, IEnumerable<EntityIdNamed> projectModels, bool shortWaring) {
			bool isBroken = false;
			string warningMsg = string.Empty;
			var (clashTestModelState, clashTestModelMissings) = GetGridModelsState(clashTestModels, !shortWaring);
			var (projectModelState, projectModelMissings) = GetGridModelsState(projectModels, !shortWaring);
			if (clashTestModelState != GridsState.NO_CONFIG) {
				if (clashTestModelState == GridsState.ANY_MISSING) {
					isBroken = true;
					warningMsg = shortWaring ? UserText.GridsModelsAreMissingShort : GetMsgMissingGrids(clashTestModelMissings);
				}
			} else if (projectModelState == GridsState.ANY_MISSING) {
				isBroken = true;
				warningMsg = shortWaring ? UserText.GridsModelsAreMissingShort : GetMsgMissingGrids(projectModelMissings);
			}
			bool hasProblem = clashTestModelState != GridsState.NO_CONFIG || projectModelState != GridsState.NO_CONFIG;
			return (isBroken, warningMsg, hasProblem);
		}
		/// <summary>
		/// Like the broken check, but grids are required. When both lists are null or empty, the
		/// result is broken with NoGridsModelSpecified and hasProblem false.
		/// </summary>
		public static (bool isBroken, string warningMsg, bool hasProblem) GetCantUseGridsWarning(IEnumerable<EntityIdNamed> clashTestModels, IEnumerable<EntityIdNamed> projectModels, bool shortWaring = false) {
			bool isBroken = false;
			string warningMsg = string.Empty;
			var (clashTestModelState, clashTestModelMissings) = GetGridModelsState(clashTestModels, !shortWaring);
			var (projectModelState, projectModelMissings) = GetGridModelsState(projectModels, !shortWaring);
			if (clashTestModelState != GridsState.NO_CONFIG) {
				if (clashTestModelState == GridsState.ANY_MISSING) {
					isBroken = true;
					warningMsg = shortWaring ? UserText.GridsModelsAreMissingShort : GetMsgMissingGrids(clashTestModelMissings);
				}
			} else if (projectModelState != GridsState.NO_CONFIG) {
				if (projectModelState == GridsState.ANY_MISSING) {
					isBroken = true;
					warningMsg = shortWaring ? UserText.GridsModelsAreMissingShort : GetMsgMissingGrids(projectModelMissings);
				}
			} else {
				isBroken = true;
				warningMsg = UserText.NoGridsModelSpecified;
			}
			bool hasProblem = clashTestModelState != GridsState.NO_CONFIG || projectModelState != GridsState.NO_CONFIG;
			return (isBroken, warningMsg, hasProblem);
		}
		/// <summary>
		/// Checks project models alone. Unlike the clash-test variants, an empty configuration is
		/// itself broken, and the result carries no hasProblem flag.
		/// </summary>
		public static (bool isBroken, string warningMsg) GetMapGridMissingOrNoModelWarning(IEnumerable<EntityIdNamed> projectModels, bool shortWaring) {
			bool isBroken = false;
			string warningMsg = string.Empty;
			var (projectModelState, projectModelMissings) = GetGridModelsState(projectModels, !shortWaring);
			switch (projectModelState) {
				case GridsState.NO_CONFIG:
					isBroken = true;
					warningMsg = UserText.NoGridsModelSpecified;
					break;
				case GridsState.ANY_MISSING:
					isBroken = true;
					warningMsg = shortWaring ? UserText.GridsModelsAreMissingShort : GetMsgMissingGrids(projectModelMissings);
					break;
				case GridsState.OK:
					break;
			}
			return (isBroken, warningMsg);
		}

		/// <summary>
		/// The sequence is enumerated twice, once by Any and once by foreach, so it should be a
		/// repeatable collection. Only a MISSING model changes the state; empty ids, all-models
		/// entries and existing but unloaded models still count as OK. Without collectMissings, the
		/// loop breaks at the first miss and the returned set stays null. Example: three models
		/// with the second missing and collectMissings true give ANY_MISSING with a one-element
		/// set; equal entries are stored once.
		/// </summary>
		public static (GridsState gridsState, HashSet<EntityIdNamed> missingGridModels) GetGridModelsState(IEnumerable<EntityIdNamed> models, bool collectMissings) {
			if (models != null && models.Any()) {
				GridsState state = GridsState.OK;
				HashSet<EntityIdNamed> missingGridModels = null;
				foreach (EntityIdNamed model in models) {
					if (GetModelState(model) == ModelIdState.MISSING) {
						state = GridsState.ANY_MISSING;
						if (collectMissings) {
							// Created lazily, so a result with no missing models returns null
							// rather than an empty set.
							missingGridModels ??= new HashSet<EntityIdNamed>();
							missingGridModels.Add(model);
						} else
							break;
					}
				}
				return (state, missingGridModels);
			} else
				return (GridsState.NO_CONFIG, null);
		}
		/// <summary>
		/// Joins entity names through TypeHelperShared for the message methods below.
		/// </summary>
		private static string AllNames(IReadOnlyCollection<EntityIdNamed> collection) =>
			TypeHelperShared.AllNames(collection, entity => entity.Name);

		/// <summary>
		/// Classification of a single search-set reference; LINK_TO_LOCAL, RECURSIVE and
		/// LINK_TO_DELETED mirror the loaded set's own status.
		/// </summary>
		public enum SearchsetSettingStatus { NOT_SET, NOT_FOUND, RECURSIVE, LINK_TO_DELETED, LINK_TO_LOCAL, OK }
		/// <summary>
		/// A null reference is NOT_SET, and a reference the loaded search sets cannot resolve is
		/// NOT_FOUND; both come with a null set. Any status other than Delete, NestedLoop and
		/// LocalLink is OK. The found set is returned alongside so callers can read its name and
		/// sharing.
		/// </summary>
		public static (SearchsetSettingStatus searchsetSettingStatus, MarkerSearchSet ss) GetSearchsetStatus(SetRef searchset) {
			if (searchset != null) {
				MarkerSearchSet ss = api.SearchSets.GetLoaded(searchset);
				if (ss != null) {
					switch (ss.Status) {
						case MarkerSearchSet.SearchSetStatus.Delete:
							return (SearchsetSettingStatus.LINK_TO_DELETED, ss);
						case MarkerSearchSet.SearchSetStatus.NestedLoop:
							return (SearchsetSettingStatus.RECURSIVE, ss);
						case MarkerSearchSet.SearchSetStatus.LocalLink:
							return (SearchsetSettingStatus.LINK_TO_LOCAL, ss);
						default:
							return (SearchsetSettingStatus.OK, ss);
					}
				} else
					return (SearchsetSettingStatus.NOT_FOUND, null);
			} else
				return (SearchsetSettingStatus.NOT_SET, null);
		}
		/// <summary>
		/// An unset reference is not a problem and just yields NoZonesSet. Any broken status, and a
		/// private set on a cloud project, both produce the generic problem text. Only a usable set
		/// yields the found-objects text, with color applied to the name when given.
		/// </summary>
		public static (bool hasProblem, string text) GetProjectZonesMessage(SetRef searchsetRef, [CanBeNull] string color = null) {
			bool hasProblem = false;
			var (searchsetSettingStatus, ss) = GetSearchsetStatus(searchsetRef);
			string message;
			switch (searchsetSettingStatus) {
				case SearchsetSettingStatus.NOT_SET:
					message = UserText.NoZonesSet;
					break;
				case SearchsetSettingStatus.NOT_FOUND:
				case SearchsetSettingStatus.RECURSIVE:
				case SearchsetSettingStatus.LINK_TO_DELETED:
				case SearchsetSettingStatus.LINK_TO_LOCAL:
					hasProblem = true;
					message = GetMsgProblemWithASearchSet(ss, searchsetRef, color);
					break;
				case SearchsetSettingStatus.OK:
					if (IsPersonalSearchsetOnCloudProject(ss)) {
						hasProblem = true;
						message = GetMsgProblemWithASearchSet(ss, searchsetRef, color);
					} else
						message = GetMsgObjectsFoundBySearchset(ss, color);
					break;
				default:
					hasProblem = true;
					message = "unexpected error";
					break;
			}
			return (hasProblem, message);
		}
		/// <summary>
		/// Only matters when a project is loaded and it is not local. On a local project, with no
		/// project, or for a null set, this is always false.
		/// </summary>
		private static bool IsPersonalSearchsetOnCloudProject(MarkerSearchSet searchset) {
			if (LoadedProject.Instance != null && !LoadedProject.Instance.IsLocal) {
				if (searchset == null)
					return false; // the nothing isn't shared
				return searchset.share == MarkerSearchSet.ShareEnum.Private;
			}
			return false;
		}
		/// <summary>
		/// Forwards CollectAll and IsZone from the metadata.
		/// </summary>
		public static (bool collectSomething, bool isBroken, string message, bool hasProblem) GetZoneInfoMetadataWarning(SClashesTestClashMetadata metadata, SetRef searchsetRef, bool shortWaring = false) {
			return GetZoneInfoMetadataWarning(metadata.CollectAll, metadata.IsZone, searchsetRef, shortWaring);
		}
		/// <summary>
		/// Unlike levels and grids, collectAll with no search-set reference collects nothing, so
		/// the zone entry counts as not collected. With only collectZones set, a null reference
		/// still goes on to the can't-use check, which reports it as broken.
		/// </summary>
		public static (bool collectSomething, bool isBroken, string message, bool hasProblem) GetZoneInfoMetadataWarning(bool collectAll, bool collectZones, SetRef searchsetRef, bool shortWaring) {
			bool collectSomething = false;
			bool isBroken = false;
			string warningMsg = string.Empty;
			bool hasProblem;
			if (collectAll) {
				if (searchsetRef != null) {
					collectSomething = true;
					(isBroken, warningMsg, hasProblem) = GetZoneBrokenWarning(searchsetRef, shortWaring);
				} else {
					hasProblem = false;
				}
			} else if (collectZones) {
				collectSomething = true;
				(isBroken, warningMsg, hasProblem) = GetCantUseZonesWarning(searchsetRef, shortWaring);
			} else {
				hasProblem = false;
			}
			return (collectSomething, isBroken, warningMsg, hasProblem);
		}
		/// <summary>
		/// NOT_SET is left unbroken here. NOT_FOUND always uses the missing text; there ss is null
		/// and the name comes from the reference. For the other broken statuses, and for a private
		/// set on a cloud project, the short form uses the generic problem text, while the long
		/// form uses the node status string or the not-shared text. hasProblem means the reference
		/// is set, whatever its status.
		/// </summary>
		public static (bool isBroken, string warningMsg, bool hasProblem) GetZoneBrokenWarning(SetRef searchsetRef, bool shortWaring) {
			bool isBroken = false;
			string warningMsg = string.Empty;
			var (searchsetSettingStatus, ss) = GetSearchsetStatus(searchsetRef);
			switch (searchsetSettingStatus) {
				case SearchsetSettingStatus.NOT_FOUND:
					isBroken = true;
					warningMsg = GetMsgZonesSetIsMissing(ss, searchsetRef);
					break;
				case SearchsetSettingStatus.RECURSIVE:
				case SearchsetSettingStatus.LINK_TO_DELETED:
				case SearchsetSettingStatus.LINK_TO_LOCAL:
					isBroken = true;
					warningMsg = shortWaring ? GetMsgProblemWithASearchSet(ss, searchsetRef, null) : HelperV5.searchSetStatusUtil.GetNodeStatusString(ss);
					break;
				case SearchsetSettingStatus.OK:
					if (IsPersonalSearchsetOnCloudProject(ss)) {
						isBroken = true;
						warningMsg = shortWaring ? GetMsgProblemWithASearchSet(ss, searchsetRef, null) : GetMsgZonesSetIsNotShared(ss);
					}
					break;
			}
			bool hasProblem = searchsetSettingStatus != SearchsetSettingStatus.NOT_SET;
			return (isBroken, warningMsg, hasProblem);
		}
		/// <summary>
		/// Identical to the broken check, except that NOT_SET is broken with NoZonesSet and any
		/// other unlisted status reports a fixed error text.
		/// </summary>
		public static (bool isBroken, string warningMsg, bool hasProblem) GetCantUseZonesWarning(SetRef searchsetRef, bool shortWaring = false) {
			bool isBroken = false;
			string warningMsg = string.Empty;
			var (searchsetSettingStatus, ss) = GetSearchsetStatus(searchsetRef);
			switch (searchsetSettingStatus) {
				case SearchsetSettingStatus.NOT_SET:
					isBroken = true;
					warningMsg = UserText.NoZonesSet;
					break;
				case SearchsetSettingStatus.NOT_FOUND:
					isBroken = true;
					warningMsg = GetMsgZonesSetIsMissing(ss, searchsetRef);
					break;
				case SearchsetSettingStatus.RECURSIVE:
				case SearchsetSettingStatus.LINK_TO_DELETED:
				case SearchsetSettingStatus.LINK_TO_LOCAL:
					isBroken = true;
					warningMsg = shortWaring ? GetMsgProblemWithASearchSet(ss, searchsetRef, null) : HelperV5.searchSetStatusUtil.GetNodeStatusString(ss);
					break;
				case SearchsetSettingStatus.OK:
					if (IsPersonalSearchsetOnCloudProject(ss)) {
						isBroken = true;
						warningMsg = shortWaring ? GetMsgProblemWithASearchSet(ss, searchsetRef, null) : GetMsgZonesSetIsNotShared(ss);
					}
					break;
				default:
					isBroken = true;
					warningMsg = "unexpected error";
					break;
			}
			bool hasProblem = searchsetSettingStatus != SearchsetSettingStatus.NOT_SET;
			return (isBroken, warningMsg, hasProblem);
		}
		/// <summary>
		/// Flattened status that folds the cloud sharing check into NOT_SHARED. The declaration
		/// order matters: GetAnySearchsetABHasAProblem treats every value up to NOT_SHARED as a
		/// problem, so OK must stay last.
		/// </summary>
		public enum SearchsetSettingStatus2 { NOT_SET, NOT_FOUND, RECURSIVE, LINK_TO_DELETED, LINK_TO_LOCAL, NOT_SHARED, OK }
		/// <summary>
		/// Maps one-to-one from SearchsetSettingStatus, splitting OK into NOT_SHARED for a private
		/// set on a cloud project. The return after the switch is only reached for a value the
		/// switch does not list.
		/// </summary>
		public static SearchsetSettingStatus2 GetSearchsetStatus2(SetRef searchsetRef) {
			var (searchsetSettingStatus, ss) = GetSearchsetStatus(searchsetRef);
			switch (searchsetSettingStatus) {
				case SearchsetSettingStatus.NOT_SET:
					return SearchsetSettingStatus2.NOT_SET;
				case SearchsetSettingStatus.NOT_FOUND:
					return SearchsetSettingStatus2.NOT_FOUND;
				case SearchsetSettingStatus.RECURSIVE:
					return SearchsetSettingStatus2.RECURSIVE;
				case SearchsetSettingStatus.LINK_TO_DELETED:
					return SearchsetSettingStatus2.LINK_TO_DELETED;
				case SearchsetSettingStatus.LINK_TO_LOCAL:
					return SearchsetSettingStatus2.LINK_TO_LOCAL;
				case SearchsetSettingStatus.OK:
					if (IsPersonalSearchsetOnCloudProject(ss))
						return SearchsetSettingStatus2.NOT_SHARED;
					return SearchsetSettingStatus2.OK;
			}
			return SearchsetSettingStatus2.OK;
		}
		/// <summary>
		/// Info variant: a problem yields the ClashingSearchsetsProblem text.
		/// </summary>
		public static (bool isBroken, string warningMsg) GetSearchsetABWarning_Info(IEnumerable<SetRef> searchsets) {
			return GetAnySearchsetABHasAProblem(searchsets, false);
		}
		public static (bool isBroken, string warningMsg) GetSearchsetABWarning_Info(IEnumerable<SetRef> searchsetsA, IEnumerable<SetRef> searchsetsB) {
			return GetAnySearchsetABHasAProblem(join(searchsetsA, searchsetsB), false);
		}
		/// <summary>
		/// CD variant: same check, but with the ClashingSearchsetsProblemCD text.
		/// </summary>
		public static (bool isBroken, string warningMsg) GetSearchsetABWarning_CD(IEnumerable<SetRef> searchsets) {
			return GetAnySearchsetABHasAProblem(searchsets, true);
		}
		public static (bool isBroken, string warningMsg) GetSearchsetABWarning_CD(IEnumerable<SetRef> searchsetsA, IEnumerable<SetRef> searchsetsB) {
			return GetAnySearchsetABHasAProblem(join(searchsetsA, searchsetsB), true);
		}
		/// <summary>
		/// Lazily yields all of A, then all of B, skipping a null side. The two-list overloads can
		/// therefore stop early without enumerating B when A already has a problem.
		/// </summary>
		private static IEnumerable<SetRef> join(IEnumerable<SetRef> searchsetsA, IEnumerable<SetRef> searchsetsB) {
			if (searchsetsA != null) { foreach (SetRef searchsetRef in searchsetsA) yield return searchsetRef; }
			if (searchsetsB != null) { foreach (SetRef searchsetRef in searchsetsB) yield return searchsetRef; }
		}
		/// <summary>
		/// Stops at the first reference whose status is anything but OK. An unset (null) entry
		/// counts as a problem too, because NOT_SET is below NOT_SHARED. A null or all-OK sequence
		/// gives (false, empty). The message names no set, only the CD or info text.
		/// </summary>
		public static (bool isBroken, string warningMsg) GetAnySearchsetABHasAProblem(IEnumerable<SetRef> searchsets, bool duringCD) {
			if (searchsets != null) {
				foreach (SetRef searchsetRef in searchsets) {
					SearchsetSettingStatus2 state = GetSearchsetStatus2(searchsetRef);
					if (state <= SearchsetSettingStatus2.NOT_SHARED) { // from bad to less bad
						if (duringCD)
							return (true, UserText.ClashingSearchsetsProblemCD);
						else
							return (true, UserText.ClashingSearchsetsProblem);
					}
				}
			}
			return (false, string.Empty);
		}
		/// <summary>
		/// Same mapping as the SetRef overload, for the nullable struct reference type.
		/// </summary>
		public static SearchsetSettingStatus2 GetSearchsetStatus2(SSearchSetRef? searchsetRef) {
			var (searchsetSettingStatus, ss) = GetSearchsetStatus(searchsetRef);
			switch (searchsetSettingStatus) {
				case SearchsetSettingStatus.NOT_SET:
					return SearchsetSettingStatus2.NOT_SET;
				case SearchsetSettingStatus.NOT_FOUND:
					return SearchsetSettingStatus2.NOT_FOUND;
				case SearchsetSettingStatus.RECURSIVE:
					return SearchsetSettingStatus2.RECURSIVE;
				case SearchsetSettingStatus.LINK_TO_DELETED:
					return SearchsetSettingStatus2.LINK_TO_DELETED;
				case SearchsetSettingStatus.LINK_TO_LOCAL:
					return SearchsetSettingStatus2.LINK_TO_LOCAL;
				case SearchsetSettingStatus.OK:
					if (IsPersonalSearchsetOnCloudProject(ss))
						return SearchsetSettingStatus2.NOT_SHARED;
					return SearchsetSettingStatus2.OK;
			}
			return SearchsetSettingStatus2.OK;
		}
		/// <summary>
		/// Mirrors the SetRef overload, unwrapping the nullable before the lookup; a null value is
		/// NOT_SET.
		/// </summary>
		public static (SearchsetSettingStatus searchsetSettingStatus, MarkerSearchSet ss) GetSearchsetStatus(SSearchSetRef? searchset) {
			if (searchset != null) {
				MarkerSearchSet ss = vim.Marker.api.SearchSets.GetLoaded(searchset.Value);
				if (ss != null) {
					switch (ss.Status) {
						case MarkerSearchSet.SearchSetStatus.Delete:
							return (SearchsetSettingStatus.LINK_TO_DELETED, ss);
						case MarkerSearchSet.SearchSetStatus.NestedLoop:
							return (SearchsetSettingStatus.RECURSIVE, ss);
						case MarkerSearchSet.SearchSetStatus.LocalLink:
							return (SearchsetSettingStatus.LINK_TO_LOCAL, ss);
						default:
							return (SearchsetSettingStatus.OK, ss);
					}
				} else
					return (SearchsetSettingStatus.NOT_FOUND, null);
			} else
				return (SearchsetSettingStatus.NOT_SET, null);
		}
		
		/// <summary>
		/// Returns null when there are no rules or when every referenced set is usable.
		/// </summary>
		[CanBeNull]
		public static string GetIgnoreClashesSearchSetWarningCaption([CanBeNull] List<ClashesAPI.ClashTestIgnoreRule> ignoreRules, bool isShortWarning = false) {
			if (ignoreRules.IsNullOrEmpty())
				return null;
			return GetIgnoreClashesSearchSetWarningCaption(join(), isShortWarning);
			// For each rule in list order, yields its SearchSets and then its SearchSetsB. A null
			// or empty collection is skipped, because the lifted comparison on a null Count is
			// false. This order feeds the captions below, so it decides which names appear first.
			IEnumerable<SetRef> join() {
				// !!! preserve there the same order as it was in
				foreach (ClashesAPI.ClashTestIgnoreRule ignoreRule in ignoreRules) {
					if (ignoreRule.SearchSets?.Count > 0)
						foreach (SetRef searchsetRef in ignoreRule.SearchSets)
							yield return searchsetRef;
					if (ignoreRule.SearchSetsB?.Count > 0)
						foreach (SetRef searchsetRef in ignoreRule.SearchSetsB)
							yield return searchsetRef;
				}
			}
		}
		/// <summary>
		/// Null input returns null. Each reference is sorted into one of three caption lists by its
		/// flattened status: NOT_FOUND goes to missing, NOT_SHARED to non-shared, OK is skipped,
		/// and everything else, including NOT_SET, goes to problematic. Lists are created only when
		/// needed, and duplicates are kept.
		/// </summary>
		[CanBeNull]
		public static string GetIgnoreClashesSearchSetWarningCaption([CanBeNull] IEnumerable<SetRef> searchSets, bool isShortWarning) {
			if (searchSets == null)
				return null;
			List<string> missingSetsCaptions = null;
			List<string> problematicSetsCaptions = null;
			List<string> nonSharedSetsCaptions = null;
			foreach (SetRef searchSetRef in searchSets) { // IMPORTANT: please preserve the order of searchsets here - don't put them into HashSets or like that
				SearchsetSettingStatus2 setModelState = GetSearchsetStatus2(searchSetRef);
				switch (setModelState) {
					case SearchsetSettingStatus2.NOT_FOUND:
						missingSetsCaptions ??= new List<string>();
						missingSetsCaptions.Add(HelperV5.GetSearchSetName(searchSetRef));
						break;
					case SearchsetSettingStatus2.NOT_SHARED:
						nonSharedSetsCaptions ??= new List<string>();
						nonSharedSetsCaptions.Add(HelperV5.GetSearchSetName(searchSetRef));
						break;
					case SearchsetSettingStatus2.OK:
						break;
					default:
						problematicSetsCaptions ??= new List<string>();
						problematicSetsCaptions.Add(HelperV5.GetSearchSetName(searchSetRef));
						break;
				}
			}
			return GetIgnoreClashesSearchSetsWarningMessage(missingSetsCaptions, nonSharedSetsCaptions, problematicSetsCaptions, isShortWarning);
		}
		
		/// <summary>
		/// Builds up to three sections in the order missing, non-shared, problematic, separated by
		/// line breaks only when an earlier section was written. One caption uses the singular
		/// format. Several use the counted format with a shortened list, except non-shared, which
		/// lists all names. Returns null when all three are empty.
		/// </summary>
		private static string GetIgnoreClashesSearchSetsWarningMessage(
				[CanBeNull] List<string> missingSetsCaptions,
				[CanBeNull] List<string> nonSharedSetsCaptions,
				[CanBeNull] List<string> problematicSetsCaptions,
				bool isShortWarning) {
			bool hasMissings = missingSetsCaptions.IsNotNullAndNotEmpty();
			bool hasNonShareds = nonSharedSetsCaptions.IsNotNullAndNotEmpty();
			bool hasProblems = problematicSetsCaptions.IsNotNullAndNotEmpty();
			if (!hasMissings && !hasNonShareds && !hasProblems)
				return null;
			// The short form has no separate non-shared section: those names are appended after
			// any problematic ones, mutating the problematic list in place. Example: problematic
			// [X] and non-shared [Y, Z] become problematic [X, Y, Z], reported with the counted
			// format and a count of 3.
			if (isShortWarning && hasNonShareds) {
				if (!hasProblems) {
					problematicSetsCaptions = new List<string>();
					hasProblems = true;
				}
				problematicSetsCaptions.AddRange(nonSharedSetsCaptions);
				nonSharedSetsCaptions = null;
				hasNonShareds = false;
			}
			var sb = new StringBuilder();
			if (hasMissings) {
				if (missingSetsCaptions.Count == 1) {
					sb.AppendFormat(UserText.SearchSetIsMissing, missingSetsCaptions[0]);
				} else {
					string setsListString = ListUtil.GetGenericShortCaptionForList(missingSetsCaptions);
					sb.AppendFormat(UserText.XSearchSetIsMissing, missingSetsCaptions.Count, setsListString);
				}
			}
			if (hasNonShareds) {
				if (hasMissings)
					sb.AppendLine();
				if (nonSharedSetsCaptions.Count == 1) {
					sb.AppendFormat(UserText.IgnoreClashes_NotSharedSearchsetFormat, nonSharedSetsCaptions[0]);
				} else {
					string setsListString = ListUtil.FormString(nonSharedSetsCaptions);
					sb.AppendFormat(UserText.IgnoreClashes_XNotSharedSearchsetsFormat, nonSharedSetsCaptions.Count, setsListString);
				}
			}
			if (hasProblems) {
				if (hasMissings || hasNonShareds)
					sb.AppendLine();
				if (problematicSetsCaptions.Count == 1) {
					// The long form uses formats whose names refer to the picker; the short form
					// omits that.
					string message = isShortWarning ? UserText.IgnoreClashes_ProblematicSearchsetFormat : UserText.IgnoreClashes_ProblematicSearchsetReferToPickerFormat;
					sb.AppendFormat(message, problematicSetsCaptions[0]);
				} else {
					string message = isShortWarning ? UserText.IgnoreClashes_XProblematicSearchsetsFormat : UserText.IgnoreClashes_XProblematicSearchsetsReferToPickerFormat;
					var setsListString = ListUtil.GetGenericShortCaptionForList(problematicSetsCaptions);
					sb.AppendFormat(message, problematicSetsCaptions.Count, setsListString);
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// LOCAL flags a personal template on a cloud project; the LINK_ values come from the
		/// template's own link status.
		/// </summary>
		public enum CDAppearanceTemplateStatus { NOT_FOUND, LINK_TO_MISSING_SEARCHSET, LINK_TO_RECURSIVE_SEARCHSET, LINK_TO_LOCAL_SEARCHSET, LOCAL, OK }
		/// <summary>
		/// The set is looked up here only to show its current name, falling back to the stored
		/// AtName when it cannot be found; GetAppearanceStatus repeats the lookup. Each non-OK
		/// status has its own format. An unlisted value is logged as an error but not reported as a
		/// problem.
		/// </summary>
		public static (bool hasProblem, string message) GetAppearenceTemplateWarning(SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct appearance) {
			AppearSet at = HelperV5.FindAppearSetByGuidOrName(appearance.AtGUID, appearance.AtName);
			string atName = (at != null) ? at.Name : appearance.AtName;
			CDAppearanceTemplateStatus status = GetAppearanceStatus(appearance);
			switch (status) {
				case CDAppearanceTemplateStatus.NOT_FOUND:
					return (true, string.Format(UserText.ClashDetection_AT_NotFound, atName));
				case CDAppearanceTemplateStatus.LINK_TO_MISSING_SEARCHSET:
					return (true, string.Format(UserText.ClashDetection_AT_LinkToMissingSearchSet, atName));
				case CDAppearanceTemplateStatus.LINK_TO_RECURSIVE_SEARCHSET:
					return (true, string.Format(UserText.ClashDetection_AT_LinkToRecursiveSearchSet, atName));
				case CDAppearanceTemplateStatus.LINK_TO_LOCAL_SEARCHSET:
					return (true, string.Format(UserText.ClashDetection_AT_LinkToLocalSearchSet, atName));
				case CDAppearanceTemplateStatus.LOCAL:
					return (true, string.Format(UserText.ClashDetection_AT_IsLocal, atName));
				case CDAppearanceTemplateStatus.OK:
					return (false, string.Empty);
				default:
					Debug.LogError("Unhandled appearance status. Status: " + status.ToString());
					return (false, string.Empty);
			}
		}
		/// <summary>
		/// Sync variant: any non-OK status collapses into one common broken message with the
		/// template name.
		/// </summary>
		public static (bool hasProblem, string message) GetAppearenceTemplateWarning_CD_Sync(SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct appearance) {
			AppearSet at = HelperV5.FindAppearSetByGuidOrName(appearance.AtGUID, appearance.AtName);
			string atName = (at != null) ? at.Name : appearance.AtName;
			CDAppearanceTemplateStatus status = GetAppearanceStatus(appearance);
			if (status != CDAppearanceTemplateStatus.OK) {
				return (true, string.Format(UserText.ClashDetection_AT_Broken_CommonMessage, atName));
			} else {
				return (false, string.Empty);
			}
		}
		/// <summary>
		/// Only appearances whose Type equals 2 are examined; every other Type is OK. A missing set
		/// is NOT_FOUND, and NotFound and Broken links both map to LINK_TO_MISSING_SEARCHSET. A
		/// non-Ok link status not listed in the switch falls through to OK. The personal-on-cloud
		/// check runs only when the link status is Ok.
		/// </summary>
		public static CDAppearanceTemplateStatus GetAppearanceStatus(SClashesTestIssueViewSettings.ScreenshotSettings.AppearenceStruct appearance) {
			if (appearance.Type == 2) {
				AppearSet at = HelperV5.FindAppearSetByGuidOrName(appearance.AtGUID, appearance.AtName);
				if (at == null)
					return CDAppearanceTemplateStatus.NOT_FOUND;
				if (at.LinkFoundStatus != LinkFoundStatusEnum.Ok) {
					switch (at.LinkFoundStatus) {
						case LinkFoundStatusEnum.NotFound:
						case LinkFoundStatusEnum.Broken:
							return CDAppearanceTemplateStatus.LINK_TO_MISSING_SEARCHSET;
						case LinkFoundStatusEnum.Recursive:
							return CDAppearanceTemplateStatus.LINK_TO_RECURSIVE_SEARCHSET;
						case LinkFoundStatusEnum.SharedToPersonal:
							return CDAppearanceTemplateStatus.LINK_TO_LOCAL_SEARCHSET;
					}
				} else if (IsPersonalATOnCloudProject(at)) {
					return CDAppearanceTemplateStatus.LOCAL;
				}
			}
			return CDAppearanceTemplateStatus.OK;
		}
		/// <summary>
		/// Same rule as for search sets: true only for a Personal share on a loaded, non-local
		/// project; null counts as not personal.
		/// </summary>
		private static bool IsPersonalATOnCloudProject(AppearSet at) {
			if (LoadedProject.Instance != null && !LoadedProject.Instance.IsLocal) {
				if (at == null)
					return false; // the nothing isn't shared
				return at.share == AppearSet.ShareEnum.Personal;
			}
			return false;
		}
		
		/// <summary>
		/// Counts missing users first, then takes at most the first two of them for display, using
		/// a pooled list that returns to the pool when the method exits. Example: five missing give
		/// the two names plus a remainder of 3 in the many-missing text; one or two missing use the
		/// few-missing text. Null or all-present lists give (false, empty). IsUserMissing is
		/// evaluated again for the Where pass.
		/// </summary>
		public static (bool hasProblem, string message) GetWatchersWarning(List<string> watchersEmails) {
			if (watchersEmails != null) {
				int missingUsersCount = watchersEmails.Count(userEmail => AccountController.IsUserMissing(userEmail));
				if (missingUsersCount > 0) {
					var missingWatchers = watchersEmails.Where(userEmail => AccountController.IsUserMissing(userEmail));
					using var _ = ListPool<string>.Get(out var firstTwoMissingWatchers);
					int c = 0;
					foreach (string userEmail in missingWatchers) {
						c++;
						firstTwoMissingWatchers.Add(userEmail);
						if (c >= 2)
							break;
					}
					if (missingUsersCount - c > 0) // exists more missings
						return (true, string.Format(UserText.ClashDetection_ManyWatchersMissing, ListUtil.FormStringWithQuotes(firstTwoMissingWatchers), (missingUsersCount - c)));
					else
						return (true, string.Format(UserText.ClashDetection_FewWatchersMissing, ListUtil.FormStringWithQuotes(firstTwoMissingWatchers)));
				}
			}
			return (false, string.Empty);
		}

		/// <summary>
		/// Wraps the model name in color and formats it into UsingLevelsFromModel.
		/// </summary>
		public static string GetMsgUsingLevels(EntityIdNamed model, string color) {
			return FormatByColor(UserText.UsingLevelsFromModel, model.Name, color);
		}
		/// <summary>
		/// A model without a name gets the no-name text, which ignores color; otherwise the name is
		/// colored when a color is given.
		/// </summary>
		public static string GetMsgMissingLevel(EntityIdNamed model, [CanBeNull] string color = null) {
			if (string.IsNullOrEmpty(model.Name))
				return UserText.LevelsModelIsMissing_NoName;
			else
				return FormatByColor(UserText.LevelsModelIsMissing_WithName, model.Name, color);
		}
		/// <summary>
		/// Returns empty when the set is null or empty, or when the joined names are empty.
		/// Otherwise the count is inserted uncolored and only the names receive the color.
		/// </summary>
		public static string GetMsgMissingGrids(IReadOnlyCollection<EntityIdNamed> missingGridModels, [CanBeNull] string color = null) {
			string missingNames = missingGridModels != null && missingGridModels.Count > 0 ? AllNames(missingGridModels) : string.Empty;
			if (string.IsNullOrEmpty(missingNames))
				return string.Empty;
			return FormatByColor(UserText.GridsModelsAreMissing, (missingGridModels.Count.ToString(), null), (missingNames, color));
		}
		/// <summary>
		/// One model shows its name alone; several show the count uncolored and all names colored;
		/// null or empty gives an empty string.
		/// </summary>
		public static string GetMsgUsingGrids(IReadOnlyCollection<EntityIdNamed> gridModels, [CanBeNull] string color = null) {
			if (gridModels != null && gridModels.Count == 1) {
				string firstModelName = AllNames(gridModels);
				return FormatByColor(UserText.UsingGridsFromModel, firstModelName, color);
			} else if (gridModels != null && gridModels.Count > 1) {
				string allNames = AllNames(gridModels);
				return FormatByColor(UserText.UsingGridsFromModels, (gridModels.Count.ToString(), null), (allNames, color));
			}
			return string.Empty;
		}
		/// <summary>
		/// The display name comes from HelperV5 using both the loaded set and the reference, since
		/// the zone checks pass a null set when the reference did not resolve.
		/// </summary>
		public static string GetMsgZonesSetIsMissing(MarkerSearchSet searchset, SetRef searchsetRef) {
			return string.Format(UserText.ZonesSsetMissing, HelperV5.TryGetSearchSetDisplayName(searchset, searchsetRef));
		}
		/// <summary>
		/// Reads the name from the loaded set, so a null set would throw; the zone checks call it
		/// only for the OK status, where a set was found.
		/// </summary>
		public static string GetMsgZonesSetIsNotShared(MarkerSearchSet searchset) {
			return string.Format(UserText.ZonesSsetIsNotShared, searchset.Name);
		}
		public static string GetMsgProblemWithASearchSet(MarkerSearchSet searchset, SetRef searchsetRef, [CanBeNull] string color) {
			return FormatByColor(UserText.SomeProblemWithASearchSet, HelperV5.TryGetSearchSetDisplayName(searchset, searchsetRef), color);
		}
		/// <summary>
		/// Also reads the name directly from the set; GetProjectZonesMessage calls it only for the
		/// OK status, where a set was found.
		/// </summary>
		public static string GetMsgObjectsFoundBySearchset(MarkerSearchSet searchset, [CanBeNull] string color) {
			return FormatByColor(UserText.ObjectsFoundBySearchset, searchset.Name, color);
		}
		/// <summary>
		/// Colors the single value, then formats it into formatString as argument 0.
		/// </summary>
		private static string FormatByColor(string formatString, string value, [CanBeNull] string color) {
			return string.Format(formatString, FormatByColor(value, color));
		}
		/// <summary>
		/// Each tuple is a value and its own color, so one argument can stay plain (null color)
		/// while another is colored; they become arguments 0 and 1.
		/// </summary>
		private static string FormatByColor(string formatString, (string, string) config1, (string, string) config2) {
			return string.Format(formatString, FormatByColor(config1.Item1, config1.Item2), FormatByColor(config2.Item1, config2.Item2));
		}
		/// <summary>
		/// Emits Unity rich-text color tags. The color is written after '#', so it is passed
		/// without one. A null or empty color returns the value unchanged.
		/// </summary>
		public static string FormatByColor(string value, [CanBeNull] string color) {
			if (!string.IsNullOrEmpty(color)) {
				return "<color=#" + color + ">" + value + "</color>";
			}
			return value;
		}
		/// <summary>
		/// The format string supplies the tag positions as {0} (opening) and {1} (closing), so the
		/// text between them is colored. With no color, both are replaced by empty strings.
		/// </summary>
		[StringFormatMethod(nameof(formatString))]
		public static string FormatByColorPartly(string formatString, string color) {
			if (!string.IsNullOrEmpty(color)) {
				return string.Format(formatString, "<color=#" + color + ">", "</color>");
			}
			return string.Format(formatString, string.Empty, string.Empty);
		}
		/// <summary>
		/// Wraps a non-empty value in bold rich-text tags; null or empty comes back unchanged.
		/// </summary>
		[StringFormatMethod(nameof(value))]
		public static string FormatByBold(string value) {
			if (!string.IsNullOrEmpty(value)) {
				return "<b>" + value + "</b>";
			}
			return value;
		}
	}
}
