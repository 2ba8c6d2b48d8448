/*
 * Operations a building uses to write elements: geometry objects, hierarchy parents with an
 * optional storey, and property lists attached to an existing instance handle.
 */
using ExportToIFC.IFC.TypeDeducing;
using System;
using System.Collections.Generic;
using ExportToIFC.IFC.Defs;
using static ralveto.Project.Props5;
using ralveto.ProjectExtensions.Hierarchy;

namespace ExportToIFC.IFC.Factories;

public interface IIfcElementFactory
{
    void CreateGeometryObject(IObject meshObject, BaseIfcTypeDeducer typeDeducer, IfcLevelDef? levelDef, double scale);
    void CreateParentObject(IObject hierarchyObject, BaseIfcTypeDeducer typeDeducer, IfcLevelDef? levelDef);
    void ParseProperties(IReadOnlyCollection<AttribValue> properties, IntPtr element);
}
