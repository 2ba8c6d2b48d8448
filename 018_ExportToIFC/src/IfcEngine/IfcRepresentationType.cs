/*
 * Numeric codes for the kinds of shape representation: axis curve, bounding box, B-rep, swept
 * solid and tessellation.
 */
namespace ExportToIFC.IfcEngine
{
    /// IFC4: Representation types
    public enum IfcRepresentationType
    {
        AXIS_CURVE2D_REPRESENTATION = 101,
        BODY_BOUNDINGBOX_REPRESENTATION = 111,
        BODY_BREP_REPRESENTATION = 112,
        BODY_SWEPTSOLID_REPRESENTATION = 113,
        BODY_TESSELLATION_REPRESENTATION = 114,
    }
}
