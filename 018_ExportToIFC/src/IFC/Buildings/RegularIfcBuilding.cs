/*
 * Building for regular models. After the base constructor writes the site and building, it creates
 * the regular element factory and attaches the model's properties to the building instance.
 */
using ExportToIFC.Common;
using ExportToIFC.IFC.Factories;
using ExportToIFC.IFC.TypeDeducing;
using ralveto.ProjectExtensions.Models;

namespace ExportToIFC.IFC.Buildings;

public sealed class RegularIfcBuilding : BaseIfcBuilding
{
    public RegularIfcBuilding(IfcProject project, BaseIfcTypeDeducer typeDeducer, double scale, IfcContext context, IModel model) 
        : base (project, typeDeducer, scale, context, model)
    {
        ElementFactory = new RegularIfcElementFactory(this, context);
        var properties = model.GetModelProperties();
        ElementFactory.ParseProperties(properties, Handler);

    }

    protected override IIfcElementFactory ElementFactory { get; }
}
