/*
 * Immutable outcome of a scene match: a result code and info, plus an optional model-path-to-UUID
 * map, access rights and creation/positioning flags.
 */
using amazon.lib;

namespace Scheduler.Library.Tasks.ScenesMerge;

public record ScenesMatchResult(
	MatchSceneAndMergeLogic.MatchScenesResultCode ResultCode,
	ResultInfo ResultInfo,
	Dictionary<string, string>? ModelPathToUuidMapping = null,
	SceneAccessRights? SceneAccessRights = null,
	bool NewScenesCreated = false,
	bool HasRightsToChangePositioning = false
);
