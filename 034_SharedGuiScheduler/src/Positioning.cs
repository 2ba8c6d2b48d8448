// Written for the build: the positioning the scene merge resolver (ScenesMergeResolver) asks for when new
// scenes are created - the positioning type and its grounded path part (the custom positioning's name) -
// which TaskDetailsViewModelExtensions copies into the export parameters. Declared nowhere in the tree.
namespace SharedGui.Scheduler;

public record Positioning(vim.PositioningType Type, string GroundedPathPart);
