/*
 * Static helpers for the exporter. They read the host product from command-line arguments, hash
 * transforms and scene paths into ids, and convert AutoCAD matrices into vim transforms. They also
 * find a camera position for a view, a material's override, and Plant 3D project or sheet set
 * membership, and check whether the current drawing exists on disk. The class has no fields, so
 * calls share no state. Most methods fetch the current or active document from the AutoCAD
 * document manager at call time and open their own transactions. CalculateOrthoCameraPosition
 * instead works inside a transaction the caller passes in.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Aec.DatabaseServices;
using vim;
using amazon.lib;
using PellaTia;
using System.Windows.Forms;
using Color = Autodesk.AutoCAD.Colors.Color;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;
using Vector3d = Autodesk.AutoCAD.Geometry.Vector3d;
using System.IO;
using Autodesk.ProcessPower.PlantInstance;
using ACSMCOMPONENTS24Lib;
using System.Runtime.InteropServices;
using System.Linq;

namespace Evvirel
{
    class Utils
    {
        /// <summary>
        /// Only Viewport entities count as system entities. Any other entity, and null, gives
        /// false.
        /// </summary>
        public static bool isSystemEntity(Entity ent)
        {
            return ent is Viewport;
        }

        /// <summary>
        /// Scans the arguments as key/value pairs. For example, ["/product", "\"C3D\""] trims to
        /// "product" and "c3d" and returns Civil3D. A "ld" key whose value contains "CADmep" gives
        /// Fabrication. The first recognised key wins. A missing or unknown product value, or any
        /// exception, gives AutoCAD.
        /// </summary>
        public static CadFamily GetCadFamily(string[] args)
        {
            // Trimming spaces, quotes and slashes lets "/product" and "\"product\"" both match the
            // bare key.
            var sep = " \"/".ToCharArray();
            try
            {
                if (args.Length < 2)
                    return CadFamily.AutoCAD;
                
                // The loop stops one short of the end so that args[i + 1] always exists for a key.
                for (var i = 0; i < args.Length - 1; i++)
                {
                    var arg = args[i].Trim(sep).ToLower(); //remove " and spaces and to lowercase
                    
                    if (arg == "product")
                    {
                        switch (args[i + 1].Trim(sep).ToLower()) //if in next param there is acad string then everything fine
                        {
                            case "acad":
                                return CadFamily.AutoCAD;
                            case "c3d":
                                return CadFamily.Civil3D;
                            case "plnt3d":
                                return CadFamily.Plant3D;
                            case "aca":
                                return CadFamily.Architecture;
                            case "mep":
                                return CadFamily.MEP;
                            case "advs":
                                return CadFamily.AdvanceSteel;
                            default:
                                return CadFamily.AutoCAD;
                        }
                    }
                    // The value is tested untrimmed and with case-sensitive Contains, unlike the
                    // product value.
                    if(arg == "ld" && args[i+1].Contains("CADmep")) // /ld C:\Program Files\Autodesk\AutoCAD 2020\AutoCAD_CADmep.arx
                    {
                        return CadFamily.Fabrication;
                    }
                }
            }
            catch(Exception ex)
            {
                Log.Write("Exception occured in method GetCadFamily: {0}", ex.Message);
            }
            return CadFamily.AutoCAD; //not product argument in command line.
        }

        /// <summary>
        /// Builds a key from the twelve doubles of the matrix's coordinate system (X, Y and Z axes,
        /// then origin) followed by the material id text. It hashes that key to 64 bits, so the
        /// same placement with the same material always gives the same value.
        /// </summary>
        public static ulong MakeMapperHash(Autodesk.AutoCAD.Geometry.Matrix3d m, ObjectId matId)
        {
            var sb = new StringBuilder();
            sb.Append(m.CoordinateSystem3d.Xaxis.X);
            sb.Append(m.CoordinateSystem3d.Xaxis.Y);
            sb.Append(m.CoordinateSystem3d.Xaxis.Z);
            sb.Append(m.CoordinateSystem3d.Yaxis.X);
            sb.Append(m.CoordinateSystem3d.Yaxis.Y);
            sb.Append(m.CoordinateSystem3d.Yaxis.Z);
            sb.Append(m.CoordinateSystem3d.Zaxis.X);
            sb.Append(m.CoordinateSystem3d.Zaxis.Y);
            sb.Append(m.CoordinateSystem3d.Zaxis.Z);
            sb.Append(m.CoordinateSystem3d.Origin.X);
            sb.Append(m.CoordinateSystem3d.Origin.Y);
            sb.Append(m.CoordinateSystem3d.Origin.Z);
            sb.Append(matId.ToString());
            return vim.Hash.Long(sb.ToString());
        }


        /// <summary>
        /// Feeds every scene path string into one 64-bit hash state in the stack's enumeration
        /// order, which runs from the last pushed to the first pushed. When a block reference is
        /// given, its handle value is added last, so the same path gives a different id per block
        /// reference.
        /// </summary>
        public static string GetDocId(System.Collections.Generic.Stack<string> scenes_path, BlockReference br = null)
        {
            vim.Hash.State64 state = new vim.Hash.State64();

            foreach (var sp in scenes_path)
            {
                state.Update(sp);
            }
            if (br != null)
                state.Update(br.Handle.Value.ToString());
            return state.Get().ToString();
        }

        /// <summary>
        /// Builds the six faces of the entity's bounding box as regions and intersects line l with
        /// each. Closest is updated to whichever of its current value and the hit points lies
        /// nearest to position, so the caller must seed it. Returns true only if at least one hit
        /// was found.
        /// </summary>
        private static bool BoundsToBrep(Entity ent, Point3d position, ref Point3d closest, Line3d l)
        {
            var dbObjCol = new DBObjectCollection();
            bool found = false;
            if (ent != null)
            {
                if (ent.Bounds.HasValue)
                {
                    var bnd = ent.Bounds.Value;
                    // A box thinner than 0.001 drawing units on any axis has no usable faces, so
                    // the method returns false at once.
                    var delta = 0.001;
                    if (Math.Abs(bnd.MaxPoint.X - bnd.MinPoint.X) < delta ||
                        Math.Abs(bnd.MaxPoint.Y - bnd.MinPoint.Y) < delta ||
                        Math.Abs(bnd.MaxPoint.Z - bnd.MinPoint.Z) < delta)
                        return found;


                    // Six closed four-point polylines follow, one per face, in this order: Y =
                    // min, Y = max, X = min, X = max, Z = min, Z = max.
                    var points = new Point3dCollection();
                    points.Add(bnd.MinPoint);
                    points.Add(new Point3d(bnd.MinPoint.X, bnd.MinPoint.Y, bnd.MaxPoint.Z));
                    points.Add(new Point3d(bnd.MaxPoint.X, bnd.MinPoint.Y, bnd.MaxPoint.Z));
                    points.Add(new Point3d(bnd.MaxPoint.X, bnd.MinPoint.Y, bnd.MinPoint.Z));


                    var poly3d =
                        new Polyline3d(Poly3dType.SimplePoly, points, true);
                    dbObjCol.Add(poly3d);


                    points = new Point3dCollection();
                    points.Add(new Point3d(bnd.MinPoint.X, bnd.MaxPoint.Y, bnd.MinPoint.Z));
                    points.Add(new Point3d(bnd.MinPoint.X, bnd.MaxPoint.Y, bnd.MaxPoint.Z));
                    points.Add(new Point3d(bnd.MaxPoint.X, bnd.MaxPoint.Y, bnd.MaxPoint.Z));
                    points.Add(new Point3d(bnd.MaxPoint.X, bnd.MaxPoint.Y, bnd.MinPoint.Z));


                    poly3d = new Polyline3d(Poly3dType.SimplePoly, points, true);
                    dbObjCol.Add(poly3d);


                    points = new Point3dCollection();
                    points.Add(bnd.MinPoint);
                    points.Add(new Point3d(bnd.MinPoint.X, bnd.MinPoint.Y, bnd.MaxPoint.Z));
                    points.Add(new Point3d(bnd.MinPoint.X, bnd.MaxPoint.Y, bnd.MaxPoint.Z));
                    points.Add(new Point3d(bnd.MinPoint.X, bnd.MaxPoint.Y, bnd.MinPoint.Z));


                    poly3d =
                        new Polyline3d(Poly3dType.SimplePoly, points, true);
                    dbObjCol.Add(poly3d);


                    points = new Point3dCollection();
                    points.Add(bnd.MaxPoint);
                    points.Add(new Point3d(bnd.MaxPoint.X, bnd.MaxPoint.Y, bnd.MinPoint.Z));
                    points.Add(new Point3d(bnd.MaxPoint.X, bnd.MinPoint.Y, bnd.MinPoint.Z));
                    points.Add(new Point3d(bnd.MaxPoint.X, bnd.MinPoint.Y, bnd.MaxPoint.Z));


                    poly3d =
                        new Polyline3d(Poly3dType.SimplePoly, points, true);
                    dbObjCol.Add(poly3d);

                    points = new Point3dCollection();
                    points.Add(bnd.MinPoint);
                    points.Add(new Point3d(bnd.MinPoint.X, bnd.MaxPoint.Y, bnd.MinPoint.Z));
                    points.Add(new Point3d(bnd.MaxPoint.X, bnd.MaxPoint.Y, bnd.MinPoint.Z));
                    points.Add(new Point3d(bnd.MaxPoint.X, bnd.MinPoint.Y, bnd.MinPoint.Z));


                    poly3d = new Polyline3d(Poly3dType.SimplePoly, points, true);
                    dbObjCol.Add(poly3d);


                    points = new Point3dCollection();
                    points.Add(bnd.MaxPoint);
                    points.Add(new Point3d(bnd.MaxPoint.X, bnd.MinPoint.Y, bnd.MaxPoint.Z));
                    points.Add(new Point3d(bnd.MinPoint.X, bnd.MinPoint.Y, bnd.MaxPoint.Z));
                    points.Add(new Point3d(bnd.MinPoint.X, bnd.MaxPoint.Y, bnd.MaxPoint.Z));

                    poly3d =
                        new Polyline3d(Poly3dType.SimplePoly, points, true);
                    dbObjCol.Add(poly3d);

                    // Any exception from region creation or hit testing is swallowed. Hits found
                    // on earlier faces still count toward the result.
                    try
                    {
                        foreach (Region region in Region.CreateFromCurves(dbObjCol))
                        {
                            var brep = new Autodesk.AutoCAD.BoundaryRepresentation.Brep(region);
                            Autodesk.AutoCAD.BoundaryRepresentation.Hit[] container = brep.GetLineContainment(l, 2);
                            if ((container != null) && (container.Length != 0))
                            {
                                found = true;
                                foreach (var hit in container)
                                {
                                    // Keeps the current closest point unless this hit lies
                                    // strictly nearer to position.
                                    closest = (position - closest).Length < (position - hit.Point).Length ? closest : hit.Point;
                                }
                            }

                            brep.Dispose();
                            region.Dispose();
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            return found;
        }

        /// <summary>
        /// Walks sample points outward from the view centre along a widening curve, mapping each
        /// into world space. Each time it sets position 5000 meters along the view direction from
        /// that point. It returns the position from the last completed pass converted to meters. If
        /// the viewport record id is null, or an exception occurs, the input position or the last
        /// computed one is converted and returned.
        /// </summary>
        public static Point3d CalculateOrthoCameraPosition(Transaction tr,
            ViewTableRecord acView,
            Point3d position)
        {
            const int scale = 5000;
            var retPos = position;
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var database = doc.Database;
            var ed = doc.Editor;
            // The factor converts the drawing's INSUNITS to meters. Dividing 5000 by it below
            // turns 5000 meters into drawing units, and the final multiply turns the result into
            // meters.
            var scale_factor = UnitsConverter.GetConversionFactor(database.Insunits, UnitsValue.Meters);
            try
            {
                var acBlkTbl = tr.GetObject(database.BlockTableId, OpenMode.ForRead) as BlockTable;

                var acBlkTblRec = tr.GetObject(acBlkTbl[BlockTableRecord.ModelSpace],
                    OpenMode.ForRead) as BlockTableRecord;

                if (!database.CurrentViewportTableRecordId.IsNull)
                {
                    var viewport = (ViewportTableRecord) tr.GetObject(database.CurrentViewportTableRecordId,
                        OpenMode.ForRead);
                    var viewDir = acView.ViewDirection;
                    var viewTarget = acView.Target;
                    var viewCenter = acView.CenterPoint;
                    var twist = acView.ViewTwist;

                    var acHeight = acView.Height;
                    var width = acView.Width;


                    // This chain maps view-plane coordinates to world coordinates. It orients the
                    // plane to the view direction, moves it to the view target, and then undoes
                    // the view twist.
                    var normal = Matrix3d.PlaneToWorld(viewDir);
                    normal = normal.PreMultiplyBy(Matrix3d.Displacement(viewTarget - Point3d.Origin));
                    var rotationMatrix = normal.PreMultiplyBy(Matrix3d.Rotation(-twist, viewDir, viewTarget));

                    var pointOnView = new Point3d(acView.CenterPoint.X, acView.CenterPoint.Y, 0);

                    var vecBeginTEST = acView.ViewDirection;
                    var viewDirNormalized = vecBeginTEST.DivideBy(acView.ViewDirection.Length);
                    // On each pass the angle grows by π/10 and the radius by 0.1. The X offset
                    // uses cos(angle)·radius·Width/2 and the Y offset uses
                    // sin(radius)·radius·Height/2.
                    var delta = Math.PI/10;
                    var delta2 = 0.1;
                    var sum1 = 0.0;
                    var sum2 = 0.0;
                    var rad_i1 = 0.0;
                    var rad_i2 = 0.0;
                    var cos_i1 = 0.0;
                    var sin_i2 = 0.0;
                    var conditionBroken = false;
                    while (!conditionBroken)
                    {
                        pointOnView = new Point3d(acView.CenterPoint.X + cos_i1*rad_i2*acView.Width/2,
                            acView.CenterPoint.Y + sin_i2*rad_i2*acView.Height/2, 0);

                        // The loop ends when the sample leaves a box of ±Width by ±Height around
                        // the centre. With a positive width, the first exit comes once the angle
                        // is 2.8π and the radius 2.8. There cos ≈ -0.809, so the X offset is about
                        // -1.13·Width. Earlier passes stay inside.
                        if (pointOnView.X > acView.CenterPoint.X + acView.Width ||
                            pointOnView.X < acView.CenterPoint.X - acView.Width ||
                            pointOnView.Y > acView.CenterPoint.Y + acView.Height ||
                            pointOnView.Y < acView.CenterPoint.Y - acView.Height) break;


                        sum1 += delta;
                        sum2 += delta2;

                        rad_i1 = sum1;
                        rad_i2 = sum2;
                        cos_i1 = Math.Cos(rad_i1);
                        sin_i2 = Math.Sin(rad_i2);


                        pointOnView = pointOnView.TransformBy(rotationMatrix);


                        // These two points lie 5000 meters behind and ahead of the sample along
                        // the normalized view direction. The forward one becomes the candidate
                        // camera position.
                        var vecBeginTEST2 = pointOnView.Subtract(viewDirNormalized*5000/scale_factor);
                        position = pointOnView.Add(viewDirNormalized*5000/scale_factor);
                        var line = new Line3d(position, vecBeginTEST2);

                        if (conditionBroken)
                            position = vecBeginTEST2 + viewDirNormalized.MultiplyBy(acView.Height);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("During creating viewpoint exception occured {0}", e.ToString());
            }
            return position.MultiplyBy(scale_factor);
        }

        /// <summary>
        /// Returns, for example, "&lt;PRODUCT&gt; &lt;ACADVER&gt; Civil3D". Either system variable
        /// reads as "n/a" when it has no value.
        /// </summary>
        public static string GetAutoCADVersionInfo()
        {
            var product =
                Autodesk.AutoCAD.ApplicationServices.Core.Application.TryGetSystemVariable("PRODUCT")?.ToString() ??
                "n/a";
            var acadver =
                Autodesk.AutoCAD.ApplicationServices.Core.Application.TryGetSystemVariable("ACADVER")?.ToString() ??
                "n/a";
            return $"{product} {acadver} {Export.CadFamily}";
        }

        /// <summary>
        /// Always returns the same fixed site: latitude 45, longitude 0, an empty place name and
        /// angle 0.
        /// </summary>
        public static vim.SiteLocation GetSiteLocation()
        {
            return new vim.SiteLocation {Latitude = 45, Longitude = 0, PlaceName = "", Angle = 0};
        }

        /// <summary>
        /// Returns the id of the surface rendering material from the first override whose display
        /// property is a material display property with a non-null material. It returns
        /// ObjectId.Null when no override qualifies. The transaction only reads, so it is disposed
        /// without committing.
        /// </summary>
        public static ObjectId GetOverrideMaterial(
            MaterialDefinition matdef)
        {
            using (var transaction = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
                .CurrentDocument.Database.TransactionManager.StartTransaction())
            {
                foreach (OverrideDisplayProperties display_props in matdef.Overrides)
                {
                    var dpm = transaction.GetObject(display_props.DisplayPropertyId, OpenMode.ForRead) as
                        DisplayPropertiesMaterial;
                    if (dpm != null && dpm.SurfaceRenderingMaterialId != ObjectId.Null)
                    {
                        return ((Material) transaction.GetObject(dpm.SurfaceRenderingMaterialId, OpenMode.ForRead)).Id;
                    }
                }

                return ObjectId.Null;
            }
        }

        /// <summary>
        /// Compares only the file name without its folder, case-sensitively, against each drawing
        /// file of every part of the current Plant 3D project. It returns false when no project is
        /// open.
        /// </summary>
        public static bool IsDocumentPlant3dProjectPart(Document doc)
        {
            var file_name = Path.GetFileName(doc.Name);
            var project = PlantApplication.CurrentProject;
            if (project != null)
                foreach (var project_part in project.ProjectParts)
                {
                    var pnp_files = project_part.GetPnPDrawingFiles();
                    foreach (var pnp_file in pnp_files)
                    {
                        if (file_name == pnp_file.Name)
                            return true;
                    }
                }

            return false;
        }

        /// <summary>
        /// Enumerates the sheet set databases the sheet set manager has open. It returns true when
        /// the given path contains one of their file names as a substring, so a partial path such
        /// as a bare file name is not enough unless it contains the full stored name.
        /// </summary>
        public static bool IsSheetSetLoaded(string sheet_set_path)
        {
            var manager = new AcSmSheetSetMgr();

            var sheet_sets = manager.GetDatabaseEnumerator();

            var db = sheet_sets.Next();
            while (db != null)
            {
                db.GetFileName();
                if (sheet_set_path.Contains(db.GetFileName()))
                    return true;

                db = sheet_sets.Next();
            }

            return false;
        }

        /// <summary>
        /// Builds a translation-only transform with no rotation or scale.
        /// </summary>
        internal static vim.Transform_d GetTransform(vim.Vector3d offset)
        {
            return vim.Transform_d.CreateTranslation(offset.x, offset.y, offset.z);
        }

        /// <summary>
        /// Swaps and negates components while converting. For example, an identity rotation with
        /// origin (1, 2, 3) and scale 2 gives basis X (1, 0, 0), Y (0, 1, 0), Z (0, 0, 1) and
        /// origin (-2, 6, -4). Only the origin is scaled.
        /// </summary>
        public static vim.Transform_d ToTransformD(Matrix3d mat, double scale)
        {
            var cs = mat.CoordinateSystem3d;
            var res = new vim.Transform_d
            {
                BasisX = new vim.Vector3d(cs.Xaxis.X, -cs.Xaxis.Z, cs.Xaxis.Y),
                BasisY = new vim.Vector3d(-cs.Zaxis.X, cs.Zaxis.Z, -cs.Zaxis.Y),
                BasisZ = new vim.Vector3d(cs.Yaxis.X, -cs.Yaxis.Z, cs.Yaxis.Y),
                Orig = new vim.Vector3d(-cs.Origin.X*scale, cs.Origin.Z*scale, -cs.Origin.Y*scale)
            };
            return res;
        }


        /// <summary>
        /// Copies the axes unchanged and multiplies only the origin by scale, so any scaling inside
        /// the axes is kept as is.
        /// </summary>
        public static vim.Transform_d ToInstanceTransformD(Matrix3d mat, double scale)
        {
            var cs = mat.CoordinateSystem3d;
            var res = new vim.Transform_d
            {
                BasisX = new vim.Vector3d(cs.Xaxis.X, cs.Xaxis.Y, cs.Xaxis.Z),
                BasisY = new vim.Vector3d(cs.Yaxis.X, cs.Yaxis.Y, cs.Yaxis.Z),
                BasisZ = new vim.Vector3d(cs.Zaxis.X, cs.Zaxis.Y, cs.Zaxis.Z),
                Orig = new vim.Vector3d(cs.Origin.X*scale, cs.Origin.Y*scale, cs.Origin.Z*scale)
            };
            return res;
        }

        /// <summary>
        /// Returns true when there is no current document or its name is empty. It also returns
        /// true, after showing a warning dialog, when the name is not an existing file, as for a
        /// new drawing never saved. It returns false when the file exists or any step throws.
        /// </summary>
        public static bool IsDocumentUnsaved()
        {
            try
            {
                if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.CurrentDocument == null ||
                    string.IsNullOrEmpty(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
                        .CurrentDocument.Name))
                {
                    return true;
                }

                if (!File.Exists(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.CurrentDocument
                        .Name))
                {
                    // Calling this check can block on a modal message box, so it expects to run
                    // where UI is allowed.
                    MessageBox.Show(
                        string.Format(Resources.Warning_UntitledProject,
                            HostApp.IdToCadOfficialName(HostApp.Id.ACAD)),
                        Resources.Warning_UntitledProject_Title,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Write("Exception occurred in method IsDocumentUnsaved: {0}", ex.ToString());
                return false;
            }

            return false;
        }

        /// <summary>
        /// Builds a rotation whose third column is dir and whose first two columns are unit axes
        /// perpendicular to it. No translation is added. For dir (0, 0, 1), the X axis is (0, 1, 0)
        /// and the Y axis is (-1, 0, 0). dir is placed in the matrix as given, so it should already
        /// be unit length.
        /// </summary>
        public static Matrix3d GetMatrixByNormal(Vector3d dir)
        {
            Vector3d xAxis;
            // When |dir.X| reaches 1, dir runs along the world X axis and its cross product with X
            // would be zero, so -Y is used instead. For dir (1, 0, 0) this gives Y axis (0, 0,
            // -1).
            if (Math.Abs(dir.X) < 1.0)
            {
                xAxis = dir.CrossProduct(Vector3d.XAxis); //e_x x e_v == e_u
                xAxis = xAxis.GetNormal();
            }
            else
                xAxis = -Vector3d.YAxis;

            var yAxis = dir.CrossProduct(xAxis);

            yAxis = yAxis.GetNormal();

            Matrix3d outmatrix = new Matrix3d(
                new[]
                {
                    xAxis.X, yAxis.X, dir.X, 0.0,
                    xAxis.Y, yAxis.Y, dir.Y, 0.0,
                    xAxis.Z, yAxis.Z, dir.Z, 0.0,
                    0.0, 0.0, 0.0, 1.0
                });
            return outmatrix;
        }

        /// <summary>
        /// Each overload returns a path built from a fixed name, "Entity" or "Layer", whatever
        /// argument it receives.
        /// </summary>
        public static vim.EntityPath CreateEntityPathFromName(Entity entity)
        {
            return EntityPath.CreateFromName("Entity");
        }

        public static vim.EntityPath CreateEntityPathFromName(LayerTableRecord layer)
        {
            return EntityPath.CreateFromName("Layer");
        }

        public static vim.EntityPath CreateEntityPathFromName(string layer_name)
        {
            return EntityPath.CreateFromName("Layer");
        }
    }
}
