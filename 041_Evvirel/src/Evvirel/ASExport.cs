/*
 * Reads Advance Steel model data and converts it into export structures. ExportGrids and
 * ExportLevels query the whole model database by object class and do not use the instance fields.
 * They turn grid elements and structural levels into grid and level definitions, dividing
 * millimetre values by 304.8 to get feet. ExportAcadEntity works on the entity and mesh given to
 * the constructor, adding the entity's material and, when the entity maps to an Advance Steel
 * atomic element, its modeler surface. Errors while collecting grids or levels are logged, and
 * whatever was gathered before the failure is returned.
 */
using System;
using System.Collections.Generic;

using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.BuildingStructure;

using CADAccess = Autodesk.AdvanceSteel.CADAccess;
using CADLink = Autodesk.AdvanceSteel.CADLink;
using Modelling = Autodesk.AdvanceSteel.Modelling;
using BuildingStructure = Autodesk.AdvanceSteel.BuildingStructure;
using ConstructionTypes = Autodesk.AdvanceSteel.ConstructionTypes;

using amazon.lib;
using vim;
using vimexp;

namespace Evvirel
{
    /// <summary>
    /// Extensions for Advance steel exporting entites
    /// </summary>
    public class ASExport
    {
        /// <summary>
        /// Mesh that ExportAcadEntity fills in and returns; the caller's instance is changed in
        /// place.
        /// </summary>
        private Cmesh m_mesh = null;
        private  Autodesk.AutoCAD.DatabaseServices.Entity m_entity = null;

        /// <summary>
        /// 304.8 is the number of millimetres in a foot, so dividing a millimetre value by it gives
        /// feet.
        /// </summary>
        private const double scale_mm = 304.8;

        /// <summary>
        /// Constructor
        /// </summary>
        public ASExport(Cmesh mesh, Autodesk.AutoCAD.DatabaseServices.Entity entity)
        {
            m_entity = entity;
            m_mesh = mesh;
        }

        /// <summary>
        /// Returns an empty collection when the model has no grids. An exception partway through
        /// ends the loop and keeps the grids added so far.
        /// </summary>
        public vim.GridDefCollection ExportGrids()
        {
            vim.GridDefCollection grids = new vim.GridDefCollection();
            grids.grids = new List<vim.GridDef>();
            try
            {
                CADLink.Database.ObjectId[] grid_ids = null;
                CADAccess.ClassTypeFilter filter = new CADAccess.ClassTypeFilter();
                // filter by class Grid1D
                filter.AppendAcceptedBaseClass(FilerObject.eObjectType.kStructGrid1D);
                // Fills grid_ids with the ids of every model object whose class passes the Grid1D
                // filter.
                DatabaseManager.GetModelObjectIds(ref grid_ids, filter);
                foreach (var id in grid_ids)
                {
                    // An id that does not open as a Grid1D is skipped.
                    var grid1d = DatabaseManager.Open(id) as Autodesk.AdvanceSteel.Modelling.Grid1D;
                    if (grid1d != null)
                    {

                        Autodesk.AdvanceSteel.Modelling.GridElement[] elements = null;
                        grid1d.GetAllElements(ref elements);
                        foreach ( var element in elements)
                        {
                            Autodesk.AdvanceSteel.Geometry.Curve3d crv = null;
                            // The curve is taken in the grid's own coordinate system, then
                            // approximated by polyline vertices below.
                            element.GetCurve(ref crv, grid1d.CS);
                            Autodesk.AdvanceSteel.Geometry.Point3d[] points = null;
                            crv.GetPolyline3d().GetApproxVertices(ref points);
                            // Only elements that approximate to at least two vertices become a
                            // grid line. The first and last vertices give its ends, and any middle
                            // vertices are dropped.
                            if (points.Length > 1)
                            {
                                // Axes are swapped and negated as (-x, z, -y) before scaling.
                                // Example: vertex (1000, 2000, 3000) becomes (-1000, 3000, -2000)
                                // / 304.8, about (-3.28, 9.84, -6.56).
                                var _grid = new vim.GridDef
                                {
                                    name = element.GetTextAt(Modelling.GridElement.eLocation.kStart),
                                    start = new vim.Vector3(-(float)points[0].x, (float)points[0].z, -(float)points[0].y) / scale_mm,
                                    end = new vim.Vector3(-(float)points[points.Length - 1].x, (float)points[points.Length - 1].z, -(float)points[points.Length - 1].y) / scale_mm,
                                };
                                grids.Add(_grid);
                            }
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                Log.Write("During ExportGrids exception occurred: {0}" , e.Message);
            }
            return grids;
        }

        /// <summary>
        /// Returns an empty collection when there are no levels. An exception ends the loop and
        /// keeps the levels added so far.
        /// </summary>
        public vim.LevelDefCollection ExportLevels()
        {
            vim.LevelDefCollection levels = new vim.LevelDefCollection();
            levels.levels = new List<vim.LevelDef>();
            try
            {
                CADLink.Database.ObjectId[] level_ids = null;
                CADAccess.ClassTypeFilter filter = new CADAccess.ClassTypeFilter();
                // filter by class Level
                filter.AppendAcceptedBaseClass(FilerObject.eObjectType.kStructLevel);
                DatabaseManager.GetModelObjectIds(ref level_ids, filter);
                foreach (var id in level_ids)
                {
                    var level = DatabaseManager.Open(id) as BuildingStructure.LevelObject;
                    if (level != null)
                    {
                        double height = 0.0; //MM
                        // Height comes back in millimetres and is absolute, not relative to
                        // another level.
                        level.CalculateMainPlaneAbsoluteHeight(ref height);

                        // Example: a height of 3500 gives the name "3.50 m." (metres, formatted
                        // with the current culture) and elevation 3500 / 304.8, about 11.48.
                        levels.levels.Add(new LevelDef
                        {
                            id = level.ASId.ToString(),
                            name = string.Format("{0:0.00} m.", height / 1000.0),
                            elevation = (float)( height / scale_mm), //units!
                        });

                    }
                }
            }
            catch (System.Exception e)
            {
                Log.Write("During ExportLevels exception occurred: {0}", e.Message);
            }
            return levels;
        }



        /// <summary>
        /// The material is always added, even when the entity has no Advance Steel counterpart and
        /// no surface follows.
        /// </summary>
        public Cmesh ExportAcadEntity()
        {
            var mat = new MaterialDesc(m_entity);
            m_mesh.AddMaterial(mat, MeshDesc.TopologyType.TT_Triangle);

            var o = GetFilerObject(m_entity);
            // Only atomic elements carry a modeler; any other filer object leaves the mesh with
            // just the material.
            if ( o != null && o is ConstructionTypes.AtomicElement )
            {
                var modeler = (o as ConstructionTypes.AtomicElement).GetModeler();
                if (modeler != null)
                    m_mesh.ADD_ASsurface(modeler);
            }
            return m_mesh;
        }

        /// <summary>
        /// Maps an AutoCAD entity to its Advance Steel object, or returns null when it has none.
        /// </summary>
        public static FilerObject GetFilerObject(Autodesk.AutoCAD.DatabaseServices.Entity ent)
        {
            // The AutoCAD ObjectId is rebuilt as an Advance Steel ObjectId from its raw pointer
            // before the lookup.
            var id = CADAccess.DatabaseManager.GetFilerObjectId(new CADLink.Database.ObjectId(ent.ObjectId.OldIdPtr), false);
            if (id != null)
            {
                return CADAccess.DatabaseManager.Open(id);
            }
            return null;
        }
    }
}
