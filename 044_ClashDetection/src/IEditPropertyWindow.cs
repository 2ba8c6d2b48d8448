/*
 * Property-editing window contract: it creates properties for entities, optionally inside a
 * category given as a PropertyCondition.NameType, and renames categories and UserAttrib
 * properties. Both entity-based creators take an Action<bool> hasAnyChangesCallback.
 */
using System;
using System.Collections.Generic;
using ralveto.db;
using static ralveto.Project.Props5;
using static ralveto.Project.Props5.Search;

public interface IEditPropertyWindow
{
    void CreateNewPropertyForEntities(List<EntityID> entities, Action<bool> hasAnyChangesCallback);
    void RenameCategory(PropertyCondition.NameType categoryNameType);
    void CreateNewPropertyForEntitiesCategory(List<EntityID> entities, PropertyCondition.NameType categoryNameType,
        Action<bool> hasAnyChangesCallback);

    void CreateNewProperty();

    void RenameProperty(UserAttrib attrib);
}
