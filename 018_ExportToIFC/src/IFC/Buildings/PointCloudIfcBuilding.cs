/*
 * Building for point-cloud models. After the base constructor writes the site and building, it
 * creates a point-cloud element factory and attaches the model's properties to the building
 * instance.
 */
using ExportToIFC.Common;
using ExportToIFC.IFC.Factories;
using ExportToIFC.IFC.TypeDeducing;
using ralveto.ProjectExtensions.Models;

namespace ExportToIFC.IFC.Buildings;

public sealed class PointCloudIfcBuilding : BaseIfcBuilding
{
    public PointCloudIfcBuilding(IfcProject project, BaseIfcTypeDeducer typeDeducer, double scale, IfcContext context, IModel model) 
        : base (project, typeDeducer, scale, context, model)
    {
        ElementFactory = new PointCloudIfcElementFactory(this, context);
        var properties = model.GetModelProperties();
        ElementFactory.ParseProperties(properties, Handler);
    }

    protected override IIfcElementFactory ElementFactory { get; }
}
