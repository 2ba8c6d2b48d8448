/*
 * Builds an IFC style chain and attaches it to geometry. The constructor creates a styled item at
 * once. That item holds a presentation style assignment, which holds a surface style, which holds
 * a surface rendering with RGB colour instances. Each private Create method is called from inside
 * the callback of the one above it, so the outer entities are created first and each is linked to
 * the inner entity its callback returns. ApplyTo only sets the styled item's Item attribute, so
 * the style stays unattached to any geometry until it is called.
 */
using IfcEngine;
using ExportToIFC.IFC.Factories;
using ExportToIFC.IfcEngine;

namespace ExportToIFC.IFC.Defs
{
    public class IfcColorDef
    {
        private readonly nint _ifcStyledItem;
        private readonly IfcFileFactory _fileFactory;

        private readonly vim.Color _clrSurface;
        private readonly vim.Color _clrDiffuse;
        /// <summary>
        /// Not readonly because it is passed by ref to sdaiPutAttrBN in
        /// OnCreateSurfaceStyleRendering, which C# does not allow for readonly fields outside the
        /// constructor.
        /// </summary>
        private double _dTransparency;

        public IfcColorDef(IfcFileFactory fileFactory, vim.Color clrSurface, vim.Color clrDiffuse, double dTransparency)
        {
            _fileFactory = fileFactory;
            _clrSurface = clrSurface;
            _clrDiffuse = clrDiffuse;
            // All colour fields must be assigned before the next line, because the rendering
            // callback reached through CreateStyledItem reads them.
            _dTransparency = dTransparency;

            // The style name is formatted from the diffuse components as they are stored, for
            // example "Color diffuse R=1 G=0 B=0" for pure red.
            _ifcStyledItem = CreateStyledItem($"Color diffuse R={clrDiffuse.r} G={clrDiffuse.g} B={clrDiffuse.b}");
        }

        public void ApplyTo(nint ifcInstance)
        {
            // Points the already-built styled item at the given geometry instance; nothing else in
            // the chain changes.
            Engine.sdaiPutAttrBN(_ifcStyledItem, "Item", Engine.sdaiINSTANCE, ifcInstance);
        }

        private nint CreateStyledItem(string surfaceStyleName)
        {
            var styledItem = _fileFactory.CreateInstance("IFCSTYLEDITEM", instance =>
            {
                nint presentationStyleAssignment = CreatePresentationStyleAssignment(surfaceStyleName);
                var stylesAggregate = Engine.sdaiCreateAggrBN(instance, "Styles");
                Engine.sdaiAppend(stylesAggregate, Engine.sdaiINSTANCE, presentationStyleAssignment);
            });

            return styledItem;
        }

        private nint CreatePresentationStyleAssignment(string surfaceStyleName)
        {
            var presentationStyleAssignment = _fileFactory.CreateInstance("IFCPRESENTATIONSTYLEASSIGNMENT", instance =>
            {
                nint surfaceStyle = CreateSurfaceStyle(surfaceStyleName);
                var stylesAggregate = Engine.sdaiCreateAggrBN(instance, "Styles");
                Engine.sdaiAppend(stylesAggregate, Engine.sdaiINSTANCE, surfaceStyle);
            });

            return presentationStyleAssignment;
        }

        private nint CreateSurfaceStyle(string surfaceStyleName)
        {
            var surfaceStyle = _fileFactory.CreateInstance("IFCSURFACESTYLE", instance =>
            {
                Engine.sdaiPutAttrBN(instance, "Name", Engine.sdaiSTRING, surfaceStyleName);
                Engine.sdaiPutAttrBN(instance, "Side", Engine.sdaiENUM, "BOTH");
                nint surfaceStyleRendering = CreateSurfaceStyleRendering();
                var styles = Engine.sdaiCreateAggrBN(instance, "Styles");
                Engine.sdaiAppend(styles, Engine.sdaiINSTANCE, surfaceStyleRendering);
            });

            return surfaceStyle;
        }

        private nint CreateSurfaceStyleRendering()
        {
            var surfaceStyleRendering = _fileFactory.CreateInstance("IFCSURFACESTYLERENDERING", OnCreateSurfaceStyleRendering);

            return surfaceStyleRendering;
        }

        private nint CreateColourRgb(vim.Color color)
        {
            var colorRgb = _fileFactory.CreateInstance("IFCCOLOURRGB", instance =>
            {
                // Each component is copied into a double local because the REAL overload takes its
                // value by reference.
                double r = color.r;
                Engine.sdaiPutAttrBN(instance, "Red", Engine.sdaiREAL, ref r);
                double g = color.g;
                Engine.sdaiPutAttrBN(instance, "Green", Engine.sdaiREAL, ref g);
                double b = color.b;
                Engine.sdaiPutAttrBN(instance, "Blue", Engine.sdaiREAL, ref b);
            });

            return colorRgb;
        }

        private void OnCreateSurfaceStyleRendering(nint instance)
        {
            nint surfaceColourInstance = CreateColourRgb(_clrSurface);
            Engine.sdaiPutAttrBN(instance, "SurfaceColour", Engine.sdaiINSTANCE, surfaceColourInstance);
            // When both colours are equal, one IFCCOLOURRGB instance serves both attributes, so no
            // duplicate colour entity is written.
            nint diffuseColourInstance = _clrSurface.Equals(_clrDiffuse) ? surfaceColourInstance : CreateColourRgb(_clrDiffuse);
            Engine.sdaiPutAttrBN(instance, "DiffuseColour", Engine.sdaiINSTANCE, diffuseColourInstance);
            Engine.sdaiPutAttrBN(instance, "Transparency", Engine.sdaiREAL, ref _dTransparency);
        }
    }
}
