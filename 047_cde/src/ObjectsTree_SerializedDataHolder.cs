/*
 * Holds sprites assigned in the Unity inspector and picks one for a hierarchy tree node by its
 * HierarchyNodeType. Most node types map straight to a fixed sprite. Model nodes are resolved
 * through the SceneProps singleton, which chooses between the top-file, child-file and
 * unloaded-link icons. A node type with no case is logged as an error and gets the default sprite.
 */
using UnityEngine;

using static SceneBuilder;
using ralveto.db;
using static ralveto.Project.Props5;

/// <summary>
/// Class stores serialized refs to required unity objects
/// </summary>
public class ObjectsTree_SerializedDataHolder : MonoBehaviour
{
    [SerializeField] public Sprite topFileSprite;
    [SerializeField] public Sprite childFileSprite;
    [SerializeField] public Sprite layerSprite;
    [SerializeField] public Sprite collectionSprite;
    [SerializeField] public Sprite groupObjectSprite;
    [SerializeField] public Sprite compositeObjectSprite;
    [SerializeField] public Sprite insertGroupSprite;
    [SerializeField] public Sprite geometrySprite;
    [SerializeField] public Sprite defaultSprite;
    [SerializeField] public Sprite unloadedLinkSprite;

    /// <summary>
    /// Returns the icon for a node; entityId and allowUnloadedLinkIcon are read only for Model
    /// nodes.
    /// </summary>
    public Sprite GetSprite(HierarchyNodeType nodeType, EntityID entityId, bool allowUnloadedLinkIcon)
    {
        switch (nodeType)
        {
            case HierarchyNodeType.Unknown:
                {
                    return defaultSprite;
                }
            case HierarchyNodeType.Model:
                {
                    return GetHeadsLevelsSprite(entityId, allowUnloadedLinkIcon);
                }
            case HierarchyNodeType.Layer:
                {
                    return layerSprite;
                }
            case HierarchyNodeType.Collection:
                {
                    return collectionSprite;
                }
            case HierarchyNodeType.Insert:
                {
                    return insertGroupSprite;
                }
            case HierarchyNodeType.Group:
                {
                    return groupObjectSprite;
                }
            case HierarchyNodeType.Composite:
                {
                    return compositeObjectSprite;
                }
            case HierarchyNodeType.Geometry:
                {
                    return geometrySprite;
                }
        }

        // Reached only for an enum value with no case above; returning the default sprite still
        // gives the tree row an icon.
        Debug.LogError($"Exception: nknown node type: {nodeType}");
        return defaultSprite;
    }

    /// <summary>
    /// Picks among the three file-level icons for a Model node, asking the scene properties whether
    /// the entity is a head, whether it is loaded and whether it is the top head.
    /// </summary>
    private Sprite GetHeadsLevelsSprite(EntityID entityId, bool allowUnloadedLinkIcon)
    {
        ISceneProps sceneProps = SceneProps.Instance;
        if (sceneProps != null)
        {
            // An unloaded head gets the unloaded-link icon only when the caller allows it;
            // otherwise it falls through to the top or child file checks.
            if (allowUnloadedLinkIcon && sceneProps.IsHead(entityId) && !sceneProps.IsHeadLoaded(entityId))
            {
                return unloadedLinkSprite;
            }

            if (sceneProps.IsTopHead(entityId))
            {
                return topFileSprite;
            }

            return childFileSprite;
        }

        // With no scene properties instance, every Model node gets the unloaded-link icon.
        return unloadedLinkSprite;
    }
}
