/*
 * Helpers for the export add-on: running host calls on the UI dispatcher, handing a temporary IFC
 * file to an import request, collecting sheet guids and names from a sheet container tree, turning
 * section planes into a six-plane box, and building survey-point and origin positionings from the
 * host's project location JSON. GetAvailablePositionings fetches the location through
 * InvokeOnHost, and UpdatedSectionsToBox asks GetSuitablePlane for each side's distance.
 */
using DorviLin;
using static DorviLin.RPC;
using SharedGui.Cads.Sheets.Components;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using vim;

namespace Evvirel
{
    class Utilites
    {
        /// <summary>
        /// Runs a host call on the add-on's UI dispatcher and waits for it, as Dispatcher.Invoke does (which
        /// Mono's WindowsBase leaves unimplemented: its Invoke never returns): on the UI thread it runs at once,
        /// from a worker it is queued there and waited for; an exception thrown by the call is thrown here.
        /// </summary>
        public static void InvokeOnHost(Action call)
        {
            var dispatcher = MarkersApp.Instance.dispatcher;
            // Queueing the call and then blocking on the UI thread would deadlock, because the
            // queued work could never run while this thread waits.
            if (dispatcher.CheckAccess()) { call(); return; }
            Exception error = null;
            // The event is set in finally, so the waiting thread is released even when the call
            // throws.
            using (var done = new System.Threading.ManualResetEventSlim())
            {
                dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => { try { call(); } catch (Exception e) { error = e; } finally { done.Set(); } }));
                done.Wait();
            }
            // Capture(...).Throw rethrows the exception caught on the UI thread and keeps its
            // original stack trace.
            if (error != null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
        }


        public static void CreatePreview()
        {
            
        }

        public static void PrepareIFCExport(AppCommon from, string sceneName)
        {
            // Only the file name is kept, and its extension is forced to .ifc with a
            // case-insensitive check: "dir\Model.pln" gives "Model.ifc", "Model.IFC" is kept, and
            // "Model" without an extension becomes "Model.ifc".
            sceneName = System.IO.Path.GetFileName(sceneName);
            if (System.IO.Path.GetExtension(sceneName).ToLower() != ".ifc")
            {
                sceneName = System.IO.Path.ChangeExtension(sceneName, ".ifc");
            }
            string temp_file = System.IO.Path.Combine(
                System.IO.Path.GetTempPath(),
                sceneName
                );            
            // The import is requested only when a file with that name already exists in the temp
            // folder; otherwise nothing happens.
            if (System.IO.File.Exists(temp_file))
            {
                
                var model_list = new List<vim.Rpc.Model>();

                var import_req = new vim.Rpc.ImportModelsRequest();


                var nv = new vim.Rpc.Model();
                nv.Path = temp_file;
                nv.ParentTransform = vim.Transform_d.CreateIdentity();


                model_list.Add(nv);
                import_req.Models = model_list;

                // The response callback ignores the result, so a failed import is not reported
                // here.
                from.rpc.request("RpcRequest_DirectImport_ImportModels",
                    vim.Rpc.ImportModelsRequest.SerializeToBytes(import_req),
                    (DorviLin.RPC.Result r, byte[] r1) =>
                    {
                    });
            }
        }

        /// <summary>
        /// Depth-first: a node's sheet guids are appended to the JSON "sheets" array and to
        /// sheets_for_open before those of its children, so both receive the same order. The same
        /// JsonData that was passed in is returned.
        /// </summary>
        public static LitJson.JsonData GetSheetNamesFromNode(SheetContainer node, LitJson.JsonData jArgsExport, 
            List<string> sheets_for_open)
        {
            foreach (var sheet in node.Sheets)
            {
                jArgsExport["sheets"].Add(sheet.guid);
                sheets_for_open.Add(sheet.guid);
            }

            if (node.Children != null)
            {
                foreach (var child in node.Children)
                {
                    jArgsExport = GetSheetNamesFromNode(child, jArgsExport, sheets_for_open);
                }
            }

            return jArgsExport;
        }

        /// <summary>
        /// Returns the name of the first sheet with that guid, searching the node's own sheets
        /// before its children depth-first; returns null when none matches.
        /// </summary>
        public static string GetNameByGuid(SheetContainer node, string guid)
        {
            string res = null;
            foreach (var sheet in node.Sheets)
            {
                if (guid == sheet.guid)
                    return sheet.name;
            }

            if (node.Children != null)
            {
                foreach (var child in node.Children)
                {
                    res = GetNameByGuid(child, guid);

                    if (res != null)
                        break;
                }
            }

            return res;
        }

        /// <summary>
        /// Finds the distance for a box side whose normal is norm2. A vertical plane counts when
        /// its normal points the same way, with a dot product above 0.99, and its negated dist is
        /// returned at once. Otherwise the distance falls back to the box face among +X, -X, +Z and
        /// -Z with the largest positive dot product with norm2.
        /// </summary>
        public static void GetSuitablePlane(List<vim.SPlane5> verticals, Vector3d norm2, double maxX, double minX, double maxZ, double minZ, out double dist2)
        {
            dist2 = 0;
            Vector3d norm;
            foreach (var pln in verticals)
            {
                norm = new Vector3d(pln.normal.x, pln.normal.y, pln.normal.z);
                if (norm.Dot(norm2) > 0 && (1 - norm.Dot(norm2) < 0.01))
                {
                    dist2 = -pln.dist;
                    return;
                }
            }

            double selected_vector_dot = 0;
            double selected_dist = 0;

            // Example: norm2 = (0,0,-1) with no matching plane gives dots 0, 0, -1 and 1, so dist2
            // = -maxZ. A norm2 perpendicular to all four, such as (0,1,0), leaves dist2 at 0.
            norm = new Vector3d(1, 0, 0);
            if (norm.Dot(norm2) > selected_vector_dot)
            {
                selected_vector_dot = norm.Dot(norm2);
                selected_dist = minX;
            }

            norm = new Vector3d(-1, 0, 0);
            if (norm.Dot(norm2) > selected_vector_dot)
            {
                selected_vector_dot = norm.Dot(norm2);
                selected_dist = -maxX;
            }

            norm = new Vector3d(0, 0, 1);
            if (norm.Dot(norm2) > selected_vector_dot)
            {
                selected_vector_dot = norm.Dot(norm2);
                selected_dist = minZ;
            }

            norm = new Vector3d(0, 0, -1);
            if (norm.Dot(norm2) > selected_vector_dot)
            {
                selected_vector_dot = norm.Dot(norm2);
                selected_dist = -maxZ;
            }
            dist2 = selected_dist;
        }

        /// <summary>
        /// Turns 2 to 5 section planes into exactly six box planes, ordered as two horizontal, two
        /// primary vertical and two secondary vertical; any other count leaves the list untouched.
        /// An exception is only logged, and because the list is cleared only after all planes are
        /// built, the list is left as it was.
        /// </summary>
        public static void UpdatedSectionsToBox(List<vim.SPlane5> svp_sections, Vector3d max, Vector3d min)
        {
            try
            {
                if (svp_sections.Count > 1 && svp_sections.Count < 6)
                {
                    List<vim.SPlane5> horizontals = new List<vim.SPlane5>();
                    List<vim.SPlane5> verticals = new List<vim.SPlane5>();
                    List<vim.SPlane5> primaryPlanes = new List<vim.SPlane5>();
                    List<vim.SPlane5> secondaryPlanes = new List<vim.SPlane5>();

                    //separate horizontal and vertical sections
                    foreach (var pln in svp_sections)
                    {
                        var norm1 = new Vector3d(pln.normal.x, pln.normal.y, pln.normal.z);
                        var norm2 = new Vector3d(0, 1, 0);

                        // A plane counts as horizontal when its normal is within 0.001 of ±Y by
                        // dot product; only the first two are kept and later ones are dropped.
                        if ((1 - Math.Abs(norm1.Dot(norm2))) < 0.001)
                        {
                            if (horizontals.Count < 2)
                                horizontals.Add(pln);
                        }
                        else
                        {
                            verticals.Add(pln);
                        }
                    }

                    if (horizontals.Count == 0) //add missing planes (top and bottom)
                    {
                        vim.SPlane5 pln;
                        // Filler planes are built so that normal·p + dist is zero on the matching
                        // box face: normal (0,1,0) with dist -min.y is zero at y = min.y, and
                        // (0,-1,0) with max.y is zero at y = max.y.
                        pln = new vim.SPlane5(new vim.Vector3 { x = 0, y = 1, z = 0 }, -min.y);
                        horizontals.Add(pln);
                        pln = new vim.SPlane5(new vim.Vector3 { x = 0, y = -1, z = 0 }, max.y);
                        horizontals.Add(pln);
                    }
                    else if (horizontals.Count == 1) //add missing plane (top or bottom)
                    {
                        vim.SPlane5 pln;
                        // With one horizontal plane the opposite side is supplied: a downward
                        // normal (y < 0) gets the +Y plane at min.y, and any other gets the -Y
                        // plane at max.y.
                        if (horizontals[0].normal.y < 0)
                        {
                            pln = new vim.SPlane5(new vim.Vector3 { x = 0, y = 1, z = 0 }, -min.y);
                        }
                        else
                        {
                            pln = new vim.SPlane5(new vim.Vector3 { x = 0, y = -1, z = 0 }, max.y);
                        }
                        horizontals.Add(pln);
                    }

                    if (verticals.Count == 0) //add missing planes
                    {
                        vim.SPlane5 pln;
                        // With no verticals, all four sides come straight from the box: the X
                        // faces become primary and the Z faces secondary.
                        pln = new vim.SPlane5(new vim.Vector3 { x = -1, y = 0, z = 0 }, max.x);
                        primaryPlanes.Add(pln);
                        pln = new vim.SPlane5(new vim.Vector3 { x = 1, y = 0, z = 0 }, -min.x);
                        primaryPlanes.Add(pln);
                        pln = new vim.SPlane5(new vim.Vector3 { x = 0, y = 0, z = -1 }, max.z);
                        secondaryPlanes.Add(pln);
                        pln = new vim.SPlane5(new vim.Vector3 { x = 0, y = 0, z = 1 }, -min.z);
                        secondaryPlanes.Add(pln);

                    }
                    else
                    {
                        //Find plane with normal closest to X of Z
                        double selected_vector_dot = 0;
                        Vector3d selected_vector = new Vector3d();
                        double selected_dist = 0;

                        // Scores each vertical by its normal's largest absolute X or Z component;
                        // (0.8,0,0.6) scores 0.8 and loses to (0.3,0,0.95), which scores 0.95. The
                        // winner keeps its own dist.
                        foreach (var pln in verticals)
                        {
                            var vec = new Vector3d()
                            {
                                x = pln.normal.x,
                                y = pln.normal.y,
                                z = pln.normal.z
                            };
                            var n1 = new Vector3d() { x = 1, y = 0, z = 0 };
                            var n2 = new Vector3d() { x = 0, y = 0, z = 1 };

                            if (Math.Abs(vec.Dot(n1)) > selected_vector_dot)
                            {
                                selected_vector_dot = Math.Abs(vec.Dot(n1));
                                selected_vector = vec;
                                selected_dist = pln.dist;
                            }
                            if (Math.Abs(vec.Dot(n2)) > selected_vector_dot)
                            {
                                selected_vector_dot = Math.Abs(vec.Dot(n2));
                                selected_vector = vec;
                                selected_dist = pln.dist;
                            }
                        }
                        // The winning normal is flattened onto the XZ plane and normalised, so a
                        // vertical section that is not upright still yields an upright box side.
                        selected_vector = new Vector3d() { x = selected_vector.x, y = 0, z = selected_vector.z };
                        selected_vector = selected_vector.Normalise();
                        vim.SPlane5 pln1;
                     
                        pln1 = new vim.SPlane5(new vim.Vector3 { x = (float)selected_vector.x, y = (float)selected_vector.y, z = (float)selected_vector.z }, selected_dist);
                        primaryPlanes.Add(pln1);
                        // The opposite side faces the reversed normal; its distance comes from a
                        // matching section or, failing that, from the box.
                        selected_vector *= -1.0;
                        {
                            GetSuitablePlane(verticals, selected_vector, max.x, min.x, max.z, min.z, out double dist2);

                            pln1 = new vim.SPlane5(new vim.Vector3 { x = (float)selected_vector.x, y = (float)selected_vector.y, z = (float)selected_vector.z }, -dist2);
                            primaryPlanes.Add(pln1);



                            // Crossing the reversed normal with +Y gives the horizontal direction
                            // perpendicular to it for the secondary pair; for example, (-1,0,0) ×
                            // (0,1,0) = (0,0,-1).
                            System.Windows.Media.Media3D.Vector3D multipliedVectors = Vector3D.CrossProduct(new Vector3D(selected_vector.x, selected_vector.y, selected_vector.z), new Vector3D(0, 1, 0));
                            selected_vector = new Vector3d() { x = multipliedVectors.X, y = multipliedVectors.Y, z = multipliedVectors.Z };
                            GetSuitablePlane(verticals, selected_vector, max.x, min.x, max.z, min.z, out dist2);

                            // Distances from GetSuitablePlane are negated to match the stored
                            // plane convention, as for the primary pair.
                            pln1 = new vim.SPlane5(new vim.Vector3 { x = (float)selected_vector.x, y = (float)selected_vector.y, z = (float)selected_vector.z }, -dist2);
                            secondaryPlanes.Add(pln1);


                            selected_vector *= -1.0;

                            GetSuitablePlane(verticals, selected_vector, max.x, min.x, max.z, min.z, out dist2);

                            pln1 = new vim.SPlane5(new vim.Vector3 { x = (float)selected_vector.x, y = (float)selected_vector.y, z = (float)selected_vector.z }, -dist2);
                            secondaryPlanes.Add(pln1);



                        }
                    }

                    // The input list is filled in place, so callers holding it see the six planes.
                    svp_sections.Clear();
                    foreach (var el in horizontals)
                    {
                        svp_sections.Add(el);
                    }
                    foreach (var el in primaryPlanes)
                    {
                        svp_sections.Add(el);
                    }
                    foreach (var el in secondaryPlanes)
                    {
                        svp_sections.Add(el);
                    }
                }
            }
            catch (Exception e)
            {
                amazon.lib.Log.WriteError("UpdatedSectionsToBox: ", e);
            }            
        }

        /// <summary>
        /// Builds the positionings offered for export: a "SurveyPoint" entry when the project
        /// location supplies one, then an "Origin" entry added last. The location JSON is read on
        /// the UI thread through InvokeOnHost.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<Positioning> GetAvailablePositionings()
        {
            System.Collections.Generic.List<Positioning> ps = new List<Positioning>();
            Transform_d pos = Transform_d.CreateIdentity();
            string res = "";
            double x = 0, y = 0, z = 0, angle = 0;

            try
            {
                BridgeVIM5.Instance.exportProgress.SetInfo("Looking for Survey Point...", true);
                InvokeOnHost(new Action(() =>
                {
                    res = BridgeVIM5.GetProjectLocation();
                }));
            }
            catch (Exception e)
            {
                // A failed host call is only logged, and parsing continues with res unchanged.
                amazon.lib.Log.Write("Exception in BridgeVIM5.GetProjectLocation: {0} ", e);
            }

            LitJson.JsonData surveyPoint = LitJson.JsonMapper.ToObject(res);
            Vector3d origin = new Vector3d();
            origin.x = surveyPoint["OFFSET_X"].GetDouble();
            origin.y = surveyPoint["OFFSET_Y"].GetDouble();
            
            // With USE_MATRIX set, the basis vectors come from m0..m2, m4..m6 and m8..m10, with m1
            // and m4 negated. The offset (OFFSET_X, OFFSET_Y, 0) is carried through that basis and
            // then m3 and m7 are added, while z is taken from m11 alone.
            if (surveyPoint["USE_MATRIX"].GetBoolean()) //use matrix
            {
                pos.BasisX = new Vector3d()
                {
                    x = surveyPoint["m0"].GetDouble(),
                    y = -surveyPoint["m1"].GetDouble(),
                    z = surveyPoint["m2"].GetDouble()
                };
                pos.BasisY = new Vector3d()
                {
                    x = -surveyPoint["m4"].GetDouble(),
                    y = surveyPoint["m5"].GetDouble(),
                    z = surveyPoint["m6"].GetDouble()
                };
                pos.BasisZ = new Vector3d()
                {
                    x = surveyPoint["m8"].GetDouble(),
                    y = surveyPoint["m9"].GetDouble(),
                    z = surveyPoint["m10"].GetDouble()
                };

                //transform vector to new space
                var tmp_vec = new Vector3d(origin.x, origin.y, 0);
                tmp_vec = pos.TransformPoint(tmp_vec);

                pos.Orig = new Vector3d()
                {
                    x = tmp_vec.x + surveyPoint["m3"].GetDouble(),
                    y = tmp_vec.y + surveyPoint["m7"].GetDouble(),
                    z = surveyPoint["m11"].GetDouble()
                };

                Positioning arcSurvPoint = new Positioning
                {
                    Name = "SurveyPoint",
                    Transform = pos
                };
                ps.Add(arcSurvPoint);
            }
            else
            {
                x = surveyPoint["X"].GetDouble();
                y = surveyPoint["Y"].GetDouble();
                z = surveyPoint["Z"].GetDouble();
                angle = surveyPoint["ANGLE"].GetDouble(); //radians

                amazon.lib.Log.Write("SurvivePoint : x = {0}, y= {1}, z = {2}, angle = {3} ", x, y, z, angle);
                // The entry is skipped only when x, y, z and angle are all equal, for example all
                // zero; the list then holds just "Origin".
                if (x != y || x != z || x != angle)
                {
                    // The translation cells _14, _24 and _34 hold (-x, -y, -z), mat_r rotates by
                    // angle about Z, and the product mat_r * mat_o combines the shift with that
                    // rotation.
                    ralveto.Matrix4 mat_o = new ralveto.Matrix4(false);
                    mat_o._14 = -x;
                    mat_o._24 = -y;
                    mat_o._34 = -z;

                    ralveto.Matrix4 mat_r = new ralveto.Matrix4(false);
                    mat_r.SetBasisX(Math.Cos(angle), Math.Sin(angle), 0);
                    mat_r.SetBasisY(-Math.Sin(angle), Math.Cos(angle), 0);
                    mat_r.SetBasisZ(0, 0, 1);

                    mat_o = mat_r * mat_o;

                    pos = new Transform_d(mat_o, true, false);

                    Positioning arcSurvPoint = new Positioning
                    {
                        Name = "SurveyPoint",
                        Transform = pos
                    };
                    ps.Add(arcSurvPoint);                    
                }
            }

            // The origin entry is identity moved to (OFFSET_X, OFFSET_Y), with z left at its
            // default.
            var pos_origin = Transform_d.CreateIdentity();
            pos_origin.Orig = origin; 
            Positioning arcProjOrigin = new Positioning
            {
                Name = "Origin",
                Transform = pos_origin
            };
            ps.Add(arcProjOrigin);
            return ps;
        }

        /// <summary>
        /// Returns fixed values without consulting the project.
        /// </summary>
        public static SiteLocation GetProjectLocation()
        {

            SiteLocation arcproj = new SiteLocation
            {
                Latitude = 45.0,
                Longitude = 0,
                PlaceName = "",
                Angle =0
            };
            return arcproj;
        }
    }
}
