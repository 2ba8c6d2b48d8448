/*
 * World-draw object handed to Entity.WorldDraw by the view geometry's block expansion. It builds
 * one EvvirelWorldGeometry from the color, entity id, entity, xref flag, mesh and unit scale, and
 * builds the traits object on that same geometry instance. Geometry and RawGeometry both expose
 * it, and every regeneration query answers a fixed value.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices;

namespace Evvirel
{
    internal class EvvirelWorldDraw : WorldDraw
    {

        EvvirelWorldGeometry geometry;
        Context context;
        SubEntityTraits subEntityTraits;

        Document doc;
        Database db;
        Editor ed;

        public EvvirelWorldDraw(TColor br_color, int entityId, Entity ent, bool isXrefLink, Cmesh mesh,double unitScale)
        {

            // Requires an active document; with none, reading its Database throws before any
            // geometry is built.
            doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            db = doc.Database;
            ed = doc.Editor;
            geometry = new EvvirelWorldGeometry(br_color, entityId, ent, isXrefLink, mesh,unitScale);
            context = new EvvirelContext(ent);
            subEntityTraits = new EvvirelSubEntityTraits(geometry); 

        }

        public override WorldGeometry Geometry
        {
            get
            {
                return geometry;
            }
        }

        public override Context Context
        {
            get
            {
                return context;
            }
        }

        public override double Deviation(DeviationType deviationType, Autodesk.AutoCAD.Geometry.Point3d pointOnCurve)
        {
            // The same 0.5 deviation is returned for every deviation type and point.
            return 0.5;
        }

        public override bool IsDragging
        {
            get
            {
                return false;
            }
        }

        public override int NumberOfIsolines
        {
            get
            {
                // A fixed count of 10 isolines.
                return 10;
            }
        }

        public override Autodesk.AutoCAD.GraphicsInterface.Geometry RawGeometry
        {
            get
            {

                // Same object as Geometry.
                return geometry;
            }
        }

        public override bool RegenAbort
        {
            get
            {
                return false;
            }
        }

        public override RegenType RegenType
        {
            get
            {
                // Reports a render-command regeneration to every entity drawn.
                return RegenType.RenderCommand;
            }
        }

        public override SubEntityTraits SubEntityTraits
        {
            get
            {
                return subEntityTraits;
            }
        }
    }
}
