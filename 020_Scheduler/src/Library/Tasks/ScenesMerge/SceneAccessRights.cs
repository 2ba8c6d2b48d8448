/*
 * Immutable flags for whether 3D, 2D and viewpoints are enabled; all default to off.
 */
namespace Scheduler.Library.Tasks.ScenesMerge;

public record SceneAccessRights(bool Enable3D = false, bool Enable2D = false, bool EnableViewpoints = false);
