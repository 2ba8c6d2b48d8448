/*
 * Maps a selected entity to the entity the selection should target, according to a resolution
 * mode. Each resolver fetches the entity's path from the database connection and walks it from the
 * last element toward the first, stopping at container node types such as Model, Layer or
 * Collection. When no stop applies, it returns the path's last element. The last-object resolver
 * reads node types from the connection and the others read them from the SceneProps singleton.
 */
using System.Collections.Generic;
using System.Linq;
using ralveto.db;
using static ralveto.Project.Props5;

public static class SelectionResolver
{
    public enum SelectionResolutionType
    {
        LastObject,
        FirstObject,
        Geometry,
        Layer,
        File,
        HighestParent
    }
    /// <summary>
    /// A public static field, so code can reassign the default mode at runtime.
    /// </summary>
    public static SelectionResolutionType DEFAULT_SELECTON_RESOLUTION = SelectionResolutionType.FirstObject;

    public static EntityID ResolveParentOfSelectedEntity(SelectionResolutionType type, EntityID entity, DBConnection dbc)
    {
        switch (type)
        {
            case SelectionResolutionType.FirstObject: return resolveFirstObjectSelection(entity, dbc);
            // HighestParent shares the LastObject resolver; Geometry and any other value fall to
            // the default case and return the entity unchanged.
            case SelectionResolutionType.LastObject:
            case SelectionResolutionType.HighestParent: return resolveLastObjectSelection(entity, dbc);
            case SelectionResolutionType.Layer: return resolveLayerSelection(entity, dbc);
            case SelectionResolutionType.File: return resolveFileSelection(entity, dbc);
            default: return entity;
        }
    }


    /// <summary>
    /// Returns the nearest Composite met before any Collection, Layer or Model. Example: [Model,
    /// Layer, Composite, Geometry] yields the Composite at i=2, while [Model, Layer, Geometry]
    /// breaks at the Layer and yields Geometry.
    /// </summary>
    private static EntityID resolveLastObjectSelection(EntityID entity, DBConnection dbc)
    {
        List<EntityID> path = dbc.EntityPath(entity);
        for (int i = path.Count - 1; i >= 0; i--)
        {
            EntityID item = path[i];
            HierarchyNodeType nodeType = dbc.EntityNodeType(item);
            if (nodeType == HierarchyNodeType.Composite)
            {
                return item;
            }
            if (nodeType == HierarchyNodeType.Collection || nodeType == HierarchyNodeType.Layer
                || nodeType == HierarchyNodeType.Model)
            {
                break;
            }
        }

        // An empty path makes Last throw InvalidOperationException.
        return path.Last();
    }

    /// <summary>
    /// Returns the entity just below the first container met. Example: [Model, Layer, Group,
    /// Geometry] returns Group, because the Layer is hit at i=1 while previousEntity holds Group.
    /// </summary>
    private static EntityID resolveFirstObjectSelection(EntityID entity, DBConnection dbc)
    {
        List<EntityID> path = dbc.EntityPath(entity);
        // Starting at the last entity means a container at the end of the path returns itself.
        EntityID previousEntity = path.Last();
        for (int i = path.Count - 1; i >= 0; i--)
        {
            EntityID item = path[i];
            HierarchyNodeType nodeType = SceneProps.Instance.GetNodeType(item);
            if (nodeType == HierarchyNodeType.Collection || nodeType == HierarchyNodeType.Layer
                || nodeType == HierarchyNodeType.Model)
            {
                return previousEntity;
            }
            previousEntity = item;
        }

        return path.Last();
    }

    /// <summary>
    /// Prefers the nearest Layer. If a Model comes first, it returns the entity just below that
    /// Model, so [Model, Group, Geometry] yields Group.
    /// </summary>
    private static EntityID resolveLayerSelection(EntityID entity, DBConnection dbc)
    {
        List<EntityID> path = dbc.EntityPath(entity);
        EntityID previousEntity = path.Last();
        for (int i = path.Count - 1; i >= 0; i--)
        {
            EntityID item = path[i];
            HierarchyNodeType nodeType = SceneProps.Instance.GetNodeType(item);
            if (nodeType == HierarchyNodeType.Layer)
            {
                return item;
            }
            if (nodeType == HierarchyNodeType.Model)
            {
                return previousEntity;
            }
            previousEntity = item;
        }

        return path.Last();
    }

    /// <summary>
    /// Returns the nearest Model on the path, otherwise the last entity.
    /// </summary>
    private static EntityID resolveFileSelection(EntityID entity, DBConnection dbc)
    {
        List<EntityID> path = dbc.EntityPath(entity);
        for (int i = path.Count - 1; i >= 0; i--)
        {
            EntityID item = path[i];
            if (SceneProps.Instance.GetNodeType(item) == HierarchyNodeType.Model)
            {
                return item;
            }
        }

        return path.Last();
    }

    public static void GroupResolveSelection(ArrayStates states, DBConnection dbc)
    {
        // Resolution for a set of selection states is left entirely to the connection's
        // MakeRaiseFirstObject.
        dbc.MakeRaiseFirstObject(states);
    }
}
