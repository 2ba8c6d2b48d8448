/*
 * Level and grid tagging options for clash results, each held in an IEventedProperty so changes
 * can be observed.
 */
using System.Collections.Generic;
using static ralveto.Project.Props5;

namespace clashes
{
    public enum WayOfLevelTaggingEnum
    {
        /// <summary>
        /// Default is declared before the member it aliases and still resolves to
        /// UseTheLevelOfTheArtifact, 0; since two names share 0, Enum.ToString on that value may
        /// return either one.
        /// </summary>
        Default = UseTheLevelOfTheArtifact,
        UseTheLevelOfTheArtifact = 0,
        /// <summary>
        /// Follows the member set to 0, so it is implicitly 1.
        /// </summary>
        UseTheLevelAboveTheArtifact
    }

    public enum WayOfGridTaggingEnum
    {
        /// <summary>
        /// Default aliases StoreTheClosestGridIntersection, 0, and
        /// StoreGridIntersectionsInProximity after it is 1.
        /// </summary>
        Default = StoreTheClosestGridIntersection,
        StoreTheClosestGridIntersection = 0,
        StoreGridIntersectionsInProximity
    }

    public interface ILevelCustomization
    {
        IEventedProperty<string> ClashTitle { get; }
        IEventedProperty<WayOfLevelTaggingEnum> WayOfTagging { get; }
        IEventedProperty<IReadOnlyList<EntityIdNamed>> OrderedLinkedModels { get; }
        IEventedProperty<EntityIdNamed> AppliedLinkedModelId { get; }
        IEventedProperty<IReadOnlyList<SceneBuilder.LevelMem>> LevelsPreview { get; }
    }

    public interface IGridCustomization
    {
        IEventedProperty<string> ClashTitle { get; }
        IEventedProperty<WayOfGridTaggingEnum> WayOfTagging { get; }
        IEventedProperty<float> IntersectionWithin { get; }
    }
}
