/*
 * Provides helper routines that turn the open Navisworks document into the exporter's data: model
 * item paths and authoring-tool ids, category and family lookups, transform and axis conversions,
 * camera and snapshot capture, selection serialization, clipping-plane tests and the coordinate
 * system of the first model. Several helpers read Application.ActiveDocument directly, so they
 * need a document to be open. GetCamera calls GetCameraVectors for the view basis and, for
 * orthographic views, CalculateOrthoCameraPos, then maps each point from Navisworks axes with
 * (x,y,z) to (-x,z,-y) divided by scale. ExportSettings starts from built-in defaults, applies
 * registry flags and then a settings file, and BinaryDumper writes raw numbers into files under
 * one shared static folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;
using Autodesk.Navisworks.Api.ComApi;
using Autodesk.Navisworks.Api.DocumentParts;
using Autodesk.Navisworks.Api.Clash;
using Autodesk.Navisworks.Api.Interop.ComApi;
using NI = Autodesk.Navisworks.Internal;
using DorviLin;
using System.Security.Cryptography;
using vim;
using vim.Switchback;
using amazon.lib;
using ralveto;
using NavisCSModeFlags = ralveto.Utils.GlobalConfig.ConfigFile.NavisCSModeFlags;
using vimexp;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using PellaTia;
using SelectionStorageItemLIIL = vim.SearchProto.SelectionStorageItemLIIL;
using SelectionStorageItem = vim.SearchProto.SelectionStorageItem;
using SelectionCondition = vim.SearchProto.SelectionCondition;
using SelectionStorageSlot = vim.SearchProto.SelectionStorageSlot;
using SelectionStorageItemsLIILS = vim.SearchProto.SelectionStorageItemsLIILS;
using SelectionStorageItemLIILS = vim.SearchProto.SelectionStorageItemLIILS;
using Condition = vim.SearchProto.Condition;
using SmartSelectionCondition = vim.SearchProto.SmartSelectionCondition;
using VisualOperation = vim.SearchProto.VisualOperation;
using PermanentInstanceCadPartId = ralveto.Project.PermanentInstanceCadPartId;
using Project = vimexp.Project;
using Matrix3x3d = vimexp.Matrix3x3d;

namespace Evvirel
{
    /// <summary>
    /// Stateless holder of the helpers; the only shared state is BinaryDumper.Path, which every
    /// BinaryDumper instance combines with its file name.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// Builds a slash-separated string from the COM path of a model item; a null item gives an
        /// empty string.
        /// </summary>
        public static string GetComPathAsString(ModelItem mi)
        {
            string path = "";
            if (mi != null)
            {
                // ArrayData is a COM variant, so it is cast to Array before the loop; each element
                // is turned into text with ToString.
                foreach (var x in ((Array)ComApiBridge.ToInwOaPath(mi).ArrayData))
                {
                    // Every element is followed by a slash, so three elements 1, 2, 3 give
                    // "1/2/3/" with a trailing slash.
                    path += x.ToString() + "/";
                }
            }
            return path;
        }

        /// <summary>
        /// Same format as the ModelItem overload but starts from a COM path the caller already has;
        /// there is no null check, so comPath must not be null.
        /// </summary>
        public static string GetComPathAsString(InwOaPath comPath)
        {
            string path = "";

            foreach (var x in (Array)comPath.ArrayData)
            {
                path = path + x.ToString() + "/";
            }
            return path;
        }

        /// <summary>
        /// Climbs from the item to the nearest item, itself included, whose HasModel is true; some
        /// ancestor must have a model, because the loop reads mi.HasModel without a null check.
        /// </summary>
        public static Autodesk.Navisworks.Api.ModelItem getLinkModelItem(Autodesk.Navisworks.Api.ModelItem mi)
        {
            while (!mi.HasModel) mi = mi.Parent;
            return mi;
        }

        /// <summary>
        /// Walks the subtree under mi and adds one selection entry for each authoring-tool id
        /// found; the same list is passed down and returned, so callers may start with null and
        /// keep the result.
        /// </summary>
        public static List<SMarker.Selection> GatheringSelectedModelItems(List<SMarker.Selection> selection, Autodesk.Navisworks.Api.ModelItem mi)
        {
            // A null list is replaced so the recursive calls always have a list to add to.
            selection = selection == null ? new List<SMarker.Selection>() : selection;
           
            string at_id = null;

            // check if hidden
            if (mi.IsHidden)
            {
                // A hidden item is skipped along with its whole subtree, since its children are
                // never visited.
                return selection;
            }

            // The scene type comes from the nearest item with a model, because the id lookup below
            // depends on the source file format.
            SceneType sceneType = ClashUtils.GetModelType(getLinkModelItem(mi));
            if (sceneType == SceneType.Unknown && !string.IsNullOrEmpty(at_id))
            {
                return selection;
            }

            // Items with geometry, composites and inserts are resolved to an id by climbing; any
            // other item is only a container and its children are visited instead.
            if (mi.HasGeometry || mi.IsComposite || mi.IsInsert)
            {
                // Keeps the starting item, because mi is reused as the climbing cursor and the
                // fallback below needs the original children.
                Autodesk.Navisworks.Api.ModelItem parent_mi = mi;
                while (mi != null)
                {
                    // Looks up an id on the current level; an empty result keeps the id found on a
                    // lower level.
                    string id = ClashUtils.TryFindAT_ID(sceneType, mi, true);
                    at_id = string.IsNullOrEmpty(id) ? at_id : id;
                    // Stops at the first level that has an id and only one instance; for a
                    // multi-instance item the climb goes on so that a higher level can supply its
                    // id, and if the climb reaches the root the id from the highest level that had
                    // one is kept.
                    if (!string.IsNullOrEmpty(at_id) && !(mi.Instances.Skip(1).Any()))
                    {
                        break;
                    }
                    mi = mi.Parent;
                }
                // something found
                if (!string.IsNullOrEmpty(at_id))
                {
                    // One entry per resolved item; when several items resolve to the same id, the
                    // list gets one entry for each, with no de-duplication.
                    selection.Add(new SMarker.Selection() { authoring_tool_id = at_id });
                    return selection;
                }
                else
                {
                    // No id on any level, so the children of the starting item are searched one by
                    // one.
                    foreach (Autodesk.Navisworks.Api.ModelItem item in parent_mi.Children)
                    {
                        selection = GatheringSelectedModelItems(selection, item);
                    }
                }
            }
            else if(mi.Children != null)
            {
                // A container item gives no id itself; each child is searched, and the shared list
                // collects the results in child order.
                foreach (Autodesk.Navisworks.Api.ModelItem item in mi.Children)
                {
                    selection = GatheringSelectedModelItems(selection, item);
                }
            }
            return selection;
        }

        /// <summary>
        /// Returns a fixed site location (latitude 45, longitude 0, angle 0, empty place name);
        /// nothing is read from the document.
        /// </summary>
        public static SiteLocation GetSiteLocation()
        {
            return new SiteLocation() { Latitude = 45, Longitude = 0, PlaceName = "", Angle = 0 };
        }

        /// <summary>
        /// Tries two property locations in order and returns the first value found as display text,
        /// or an empty string when neither exists.
        /// </summary>
        public static string GetRevitFamilyName(Autodesk.Navisworks.Api.ModelItem mi)
        {
            Autodesk.Navisworks.Api.DataProperty property = null;
            property = mi.PropertyCategories.FindPropertyByName("LcRevitData_Type", "lcldrevit_parameter_-1002002");
            if (property != null)
            {
                return property.Value.ToDisplayString();
            }
            property = mi.PropertyCategories.FindPropertyByName("LcRevitData", "LcRevitPropertyElementFamily");
            if (property != null)
            {
                return property.Value.ToDisplayString();
            }
            return string.Empty;
        }

        /// <summary>
        /// Looks up a category for the item in a fixed order: the generic Category/Name property,
        /// then properties specific to the scene type, then the parent's generic and Revit
        /// properties; an empty string means nothing matched.
        /// </summary>
        public static string GetItemCategory(Autodesk.Navisworks.Api.ModelItem mi, SceneType st)
        {
            Autodesk.Navisworks.Api.DataProperty property = null;
            property = mi.PropertyCategories.FindPropertyByName("Category", "Name");
            if (property != null)
            {
                return property.Value.ToDisplayString();
            }
            // Revit data can carry the category on the type, on the element or on the general
            // Revit tab, so all three are tried in that order.
            if (st == SceneType.RVT)
            {
                property = mi.PropertyCategories.FindPropertyByName("LcRevitData_Type", "LcRevitPropertyElementCategory");
                if (property != null)
                {
                    return property.Value.ToDisplayString();
                }
                property = mi.PropertyCategories.FindPropertyByName("LcRevitData_Element", "LcRevitPropertyElementCategory");
                if (property != null)
                {
                    return property.Value.ToDisplayString();
                }
                property = mi.PropertyCategories.FindPropertyByName("LcRevitData", "LcRevitPropertyElementCategory");
                if (property != null)
                {
                    return property.Value.ToDisplayString();
                }
            }
            else if (st == SceneType.AUTOCAD)
            {
                property = mi.PropertyCategories.FindPropertyByName("LcOpDwgBlockAttrib", "LcOpDwgAttribTag");
                // For AutoCAD a block attribute counts only when its display name is exactly
                // "Category"; any other attribute is ignored and the search moves on to the
                // parent.
                if (property != null && property.DisplayName == "Category")
                {
                    return property.Value.ToDisplayString();
                }
            }
            else if (st == SceneType.NWC)
            {
                // NWC items fall back to the item's class user name.
                property = mi.PropertyCategories.FindPropertyByName(PropertyCategoryNames.Item, "LcOaSceneBaseClassUserName");
                if (property != null)
                {
                    return property.Value.ToDisplayString();
                }
            }


            // Only one level up is checked, and the parent's Revit properties are tried whatever
            // the scene type is.
            if (mi.Parent != null)
            {
                property = mi.Parent.PropertyCategories.FindPropertyByName("Category", "Name");
                if (property != null)
                {
                    return property.Value.ToDisplayString();
                }
                property = mi.Parent.PropertyCategories.FindPropertyByName("LcRevitData_Type", "LcRevitPropertyElementCategory");
                if (property != null)
                {
                    return property.Value.ToDisplayString();
                }
                property = mi.Parent.PropertyCategories.FindPropertyByName("LcRevitData_Element", "LcRevitPropertyElementCategory");
                if (property != null)
                {
                    return property.Value.ToDisplayString();
                }
                property = mi.Parent.PropertyCategories.FindPropertyByName("LcRevitData", "LcRevitPropertyElementCategory");
                if (property != null)
                {
                    return property.Value.ToDisplayString();
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Copies the linear part row by row into the three basis vectors and the translation into
        /// Orig; row 0 of Linear becomes BasisX.
        /// </summary>
        public static vim.Transform_d GetTransform(Autodesk.Navisworks.Api.Transform3D t)
        {
            Autodesk.Navisworks.Api.Matrix3 lin = t.Linear;
            Autodesk.Navisworks.Api.Vector3D tr = t.Translation;
            return new vim.Transform_d
            {
                BasisX = new Vector3d { x = lin.Get(0, 0), y = lin.Get(0, 1), z = lin.Get(0, 2) },
                BasisY = new Vector3d { x = lin.Get(1, 0), y = lin.Get(1, 1), z = lin.Get(1, 2) },
                BasisZ = new Vector3d { x = lin.Get(2, 0), y = lin.Get(2, 1), z = lin.Get(2, 2) },
                Orig = new Vector3d { x = tr.X, y = tr.Y, z = tr.Z }
            };
        }

        /// <summary>
        /// Puts the rotation rows into _11 to _33 and the translation into the fourth row (_41,
        /// _42, _43), the row-vector layout also used by Multiply; _14, _24, _34 and _44 are not
        /// set here and keep what new Matrix4() gives them.
        /// </summary>
        public static Matrix4 Transform3D_To_Matrix4(Autodesk.Navisworks.Api.Transform3D t)
        {
            Autodesk.Navisworks.Api.Matrix3 lin = t.Linear;
            Autodesk.Navisworks.Api.Vector3D tr = t.Translation;
            return new Matrix4()
            {
                _41 = tr.X,
                _42 = tr.Y,
                _43 = tr.Z,
                _11 = lin.Get(0, 0),
                _12 = lin.Get(0, 1),
                _13 = lin.Get(0, 2),
                _21 = lin.Get(1, 0),
                _22 = lin.Get(1, 1),
                _23 = lin.Get(1, 2),
                _31 = lin.Get(2, 0),
                _32 = lin.Get(2, 1),
                _33 = lin.Get(2, 2)
            };
        }

        /// <summary>
        /// Replaces a with a × B, where B is the 4×4 form of t with its rows taken from Linear,
        /// translation in the fourth row and (0,0,0,1) as the fourth column, so a is applied first
        /// and t after it.
        /// </summary>
        public static void Multiply(this Matrix4 a , Autodesk.Navisworks.Api.Transform3D t)
        {
            Autodesk.Navisworks.Api.Matrix3 lin = t.Linear;
            Autodesk.Navisworks.Api.Vector3D tr = t.Translation;
            // Unpacks t once so that every product below reads plain locals.
            double bx = tr.X, by = tr.Y, bz = tr.Z;
            double b00 = lin.Get(0, 0), b01 = lin.Get(0, 1), b02 = lin.Get(0, 2);
            double b10 = lin.Get(1, 0), b11 = lin.Get(1, 1), b12 = lin.Get(1, 2);
            double b20 = lin.Get(2, 0), b21 = lin.Get(2, 1), b22 = lin.Get(2, 2);
            // Column 0 of the product: each row of a dotted with (b00, b10, b20, bx).
            double r00 = a._11 * b00 + a._12 * b10 + a._13 * b20 + a._14 * bx;
            double r10 = a._21 * b00 + a._22 * b10 + a._23 * b20 + a._24 * bx;
            double r20 = a._31 * b00 + a._32 * b10 + a._33 * b20 + a._34 * bx;
            double r30 = a._41 * b00 + a._42 * b10 + a._43 * b20 + a._44 * bx;

            double r01 = a._11 * b01 + a._12 * b11 + a._13 * b21 + a._14 * by;
            double r11 = a._21 * b01 + a._22 * b11 + a._23 * b21 + a._24 * by;
            double r21 = a._31 * b01 + a._32 * b11 + a._33 * b21 + a._34 * by;
            double r31 = a._41 * b01 + a._42 * b11 + a._43 * b21 + a._44 * by;

            double r02 = a._11 * b02 + a._12 * b12 + a._13 * b22 + a._14 * bz;
            double r12 = a._21 * b02 + a._22 * b12 + a._23 * b22 + a._24 * bz;
            double r22 = a._31 * b02 + a._32 * b12 + a._33 * b22 + a._34 * bz;
            double r32 = a._41 * b02 + a._42 * b12 + a._43 * b22 + a._44 * bz;

            // The fourth column of B is (0,0,0,1), so each entry reduces to a's own fourth column,
            // for example r03 equals a._14.
            double r03 = a._11 * 0 + a._12 * 0 + a._13 * 0 + a._14 * 1;
            double r13 = a._21 * 0 + a._22 * 0 + a._23 * 0 + a._24 * 1;
            double r23 = a._31 * 0 + a._32 * 0 + a._33 * 0 + a._34 * 1;
            double r33 = a._41 * 0 + a._42 * 0 + a._43 * 0 + a._44 * 1;

            // All sixteen results are computed before any field of a is written, because every
            // product still reads the old values of a.
            a._11 = r00; a._12 = r01; a._13 = r02; a._14 = r03;
            a._21 = r10; a._22 = r11; a._23 = r12; a._24 = r13;
            a._31 = r20; a._32 = r21; a._33 = r22; a._34 = r23;
            a._41 = r30; a._42 = r31; a._43 = r32; a._44 = r33;
        }

        /// <summary>
        /// Converts a COM 4×4 transform given as a flat array of 16 doubles into Matrix4, copying
        /// it row by row in the same order.
        /// </summary>
        public static Matrix4 Transform3f_To_Matrix4(InwLTransform3f t)
        {
            Matrix4 output = new Matrix4();
            // The COM Matrix property is a variant and is copied into a plain double array so it
            // can be indexed.
            Array matrix = (Array)t.Matrix;
            double[] copy = new double[16];
            matrix.CopyTo(copy, 0);
            /*
             the Matrix4 is transposed so:
             {
              1  0  0  x
              0  1  0  y
              0  0  1  z
              0  0  0  1
             }
             is written exactly like that in the class - i.e. here element 13 is OnX ... not OffX as usually in other DirectX implementations
             */
            output._11 = copy[0];
            // Array index = 4 × row + column, so copy[1] is row 0, column 1.
            output._12 = copy[1];
            output._13 = copy[2];
            // Indices 3, 7 and 11 are never copied, so _14, _24 and _34 keep the values of new
            // Matrix4().
            output._21 = copy[4];
            output._22 = copy[5];
            output._23 = copy[6];
            output._31 = copy[8];
            output._32 = copy[9];
            output._33 = copy[10];
            // Indices 12 to 14 hold the translation and go into the fourth row, matching
            // Transform3D_To_Matrix4.
            output._41 = copy[12];
            output._42 = copy[13];
            output._43 = copy[14];
            output._44 = copy[15]; 
            return output;
        }

        /// <summary>
        /// Converts a Navisworks linear matrix into Evvirel axes: with no tr it permutes and
        /// negates entries so Y-up replaces Z-up; with tr it instead transposes Linear and
        /// conjugates it with tr.
        /// </summary>
        internal static Matrix3x3d ToEvvirel(Matrix3 Linear, Matrix3x3d tr)
        {
            /* Navisword basis
               1  0   0
               -0 0   1
               0  -1  0
             */
            Matrix3x3d intermediate = new Matrix3x3d()
            {
                m00 = Linear.Get(0, 0),
                m01 = Linear.Get(2, 0),
                m02 = -Linear.Get(1, 0),
                m10 = Linear.Get(0, 2),
                m11 = Linear.Get(2, 2),
                m12 = -Linear.Get(1, 2),
                m20 = -Linear.Get(0, 1),
                m21 = -Linear.Get(2, 1),
                m22 = Linear.Get(1, 1)
            };

            // Without a basis-change matrix the axis-swapped matrix is the result.
            if (tr == null)
                return intermediate;


            // Transpose of Linear: m01 takes Linear.Get(1, 0), and so on.
            Matrix3x3d tmp = new Matrix3x3d()
            {
                m00 = Linear.Get(0, 0),
                m01 = Linear.Get(1, 0),
                m02 = Linear.Get(2, 0),
                m10 = Linear.Get(0, 1),
                m11 = Linear.Get(1, 1),
                m12 = Linear.Get(2, 1),
                m20 = Linear.Get(0, 2),
                m21 = Linear.Get(1, 2),
                m22 = Linear.Get(2, 2)
            };

            // tr is inverted as an orthonormal matrix, so tr must be a pure rotation for the
            // conjugation below to be a change of basis.
            var tr_inv = tr.InverseOrthonormaized();

            // tr_inv × tmp × tr expresses the transposed Linear in the frame given by tr.
            return tr_inv * tmp * tr;
        }

        internal static void ToEvvirel(double x, double y, double z, out Vector3d v)
        {
            // This maps to the Evvirel axes: Navisworks Z-up becomes Y-up and Navisworks Y
            // becomes -Z. For example, (1,2,3) becomes (1,3,-2).
            v = new Vector3d(x, z, -y);
        }

        /// <summary>
        /// Hamilton product r2 × r1 of two quaternions, with A, B, C as the vector part and D as
        /// the scalar part, so r1 is applied first and r2 after it; the result is normalized to
        /// limit rounding drift.
        /// </summary>
        public static Autodesk.Navisworks.Api.Rotation3D MultiplyRotation3D(Autodesk.Navisworks.Api.Rotation3D r2, Autodesk.Navisworks.Api.Rotation3D r1)
        {
            // Vector part = r2.D·r1.v + r1.D·r2.v + r2.v × r1.v, and scalar part = r2.D·r1.D −
            // r2.v·r1.v.
            Autodesk.Navisworks.Api.Rotation3D res = new Autodesk.Navisworks.Api.Rotation3D(
                r2.D * r1.A + r2.A * r1.D + r2.B * r1.C - r2.C * r1.B,
                r2.D * r1.B + r2.B * r1.D + r2.C * r1.A - r2.A * r1.C,
                r2.D * r1.C + r2.C * r1.D + r2.A * r1.B - r2.B * r1.A,
                r2.D * r1.D - r2.A * r1.A - r2.B * r1.B - r2.C * r1.C);
            res.Normalize();
            return res;
        }

        /// <summary>
        /// Returns true if the item itself or any descendant is hidden, searching depth first and
        /// stopping at the first hit.
        /// </summary>
        public static bool hasHiddenChild(Autodesk.Navisworks.Api.ModelItem modelItem)
        {
            if (modelItem.IsHidden)
            {
                return true;
            }
            if (modelItem.Children != null)
            {
                foreach (Autodesk.Navisworks.Api.ModelItem item in modelItem.Children)
                {
                    if (hasHiddenChild(item))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Replaces every character that is invalid in a file name with '_', for example "a:b?c"
        /// becomes "a_b_c".
        /// </summary>
        public static string ReplaceInvalidChars(string filename)
        {
            char[] invalids = Path.GetInvalidFileNameChars();
            String resultFilename = filename;
            foreach(var invalid in invalids)
            {
                resultFilename = resultFilename.Replace(invalid, '_');
            }
            return resultFilename;
        }

        /// <summary>
        /// Renders the current scene at 694×461 with no anti-aliasing, encodes it as JPEG into
        /// memory and hands the stream to the project; failures are only logged.
        /// </summary>
        public static void CreatePreview(Project project)
        {
            try
            {            
                Bitmap img = Autodesk.Navisworks.Api.Application.ActiveDocument.GenerateImage(ImageGenerationStyle.Scene, 694, 461, 0);
                using (var ms = new MemoryStream())
                {
                    // The JPEG bytes are written to the memory stream before WritePreview reads
                    // it.
                    img.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                    project.WritePreview(ms);
                }
            }
            catch (Exception ex)
            {
                Log.WriteError("CreatePreview", ex);
            }
        }


        /// <summary>
        /// Returns true and shows a warning when there is no active document or it has no file
        /// name; any exception also gives true, but without a message.
        /// </summary>
        public static bool IsDocumentUnsaved()
        {
            try
            {
                if (Autodesk.Navisworks.Api.Application.ActiveDocument == null || String.IsNullOrEmpty(Autodesk.Navisworks.Api.Application.ActiveDocument.FileName))
                {
                    MessageBox.Show(
                        String.Format(Resources.Warning_UntitledProject, HostApp.IdToCadOfficialName(HostApp.Id.NAVISWORKS)),
                        Resources.Warning_UntitledProject_Title,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return true;
                }
            }
            catch (Exception)
            {
                return true;
            }


            return false;
        }




        /// <summary>
        /// Derives the camera forward and up directions in world space from the viewpoint rotation.
        /// </summary>
        static void GetCameraVectors(Autodesk.Navisworks.Api.Rotation3D oRot, out Autodesk.Navisworks.Api.Vector3D Forward, out Autodesk.Navisworks.Api.Vector3D Up)
        {
            // get forward vector
            Autodesk.Navisworks.Api.Rotation3D mult = MultiplyRotation3D(new Autodesk.Navisworks.Api.Rotation3D(0, 0, -1, 0), oRot.Invert()); // The forward vector is parallel to the view direction
            // oRot × (0,0,−1,0) × oRot⁻¹ rotates the local −Z axis by the view rotation, and the
            // vector part of the result is the world forward direction.
            Autodesk.Navisworks.Api.Rotation3D r = MultiplyRotation3D(oRot, mult);
            Forward = new Autodesk.Navisworks.Api.Vector3D(r.A, r.B, r.C);

            // get up vector
            Autodesk.Navisworks.Api.Vector3D pTemp = new Autodesk.Navisworks.Api.Vector3D(Forward.X, Forward.Y, 0);
            // The horizontal part of Forward is normalized, so Up below depends only on the
            // heading, not on the pitch.
            pTemp = pTemp.Normalize();
            // Rotates the horizontal heading by −90° about Z to get a horizontal side vector.
            Up = new Autodesk.Navisworks.Api.Vector3D(pTemp.Y, -pTemp.X, 0); // perpendicular to forward vector
            // Crossing the side vector with Forward gives a vector at right angles to both, which
            // tilts with the pitch.
            Up = Up.Cross(Forward); // Up = to a vector all three mutually perpendicular
            Up = Up.Normalize();

            // A vertical Forward has no horizontal part, so the construction above can produce a
            // zero vector and +Z is used.
            if (Up.IsZero) // if forward vector goes straight up or down
            {
                Up = new Autodesk.Navisworks.Api.Vector3D(0.0, 0.0, 1.0);
            }


        }

        /// <summary>
        /// Finds a camera position for an orthographic view by picking geometry on screen and
        /// moving back from its depth by HeightField along Forward; returns null when nothing can
        /// be picked.
        /// </summary>
        public static Autodesk.Navisworks.Api.Vector3D CalculateOrthoCameraPos(Autodesk.Navisworks.Api.View view, Autodesk.Navisworks.Api.Viewpoint viewpoint)
        {
            Autodesk.Navisworks.Api.Vector3D forward, up;
            GetCameraVectors(viewpoint.Rotation, out forward, out up);

            // The first try is a single pick at the centre pixel of the view.
            Autodesk.Navisworks.Api.PickItemResult pick = view.PickItemFromPoint(view.Width / 2, view.Height / 2);

            if(pick == null)
            {
                // Each grid level stores one cell span as a vector, with X as its start and Y as
                // its end, in pixels.
                List<Autodesk.Navisworks.Api.Vector3D> xlevels = new List<Autodesk.Navisworks.Api.Vector3D>();
                List<Autodesk.Navisworks.Api.Vector3D> ylevels = new List<Autodesk.Navisworks.Api.Vector3D>();

                // Pairs of column and row indices into a 5×5 grid of the view; 50 entries give 25
                // cells, which are tried in table order until one pick hits.
                int[] sector = new int[] { 2, 2, 3, 2, 3, 3, 2, 3, 1, 3, 1, 2, 1, 1, 2, 1,
                                            3, 1, 4, 1, 4, 2, 4, 3, 4, 4, 3, 4, 2, 4, 1, 4,
                                            0, 4, 0, 3, 0, 2, 0, 1, 0, 0, 1, 0, 2, 0, 3, 0, 4, 0};

                // Integer division: a width of 1000 gives cells 200 pixels wide, [0,200) to
                // [800,1000); any remainder pixels on the right are never picked.
                int rectSize = view.Width / 5;

                for (int i = 0; i < 5; ++i)
                {
                    xlevels.Add(new Autodesk.Navisworks.Api.Vector3D(i * rectSize, (i + 1) * rectSize, 0));
                }

                rectSize = view.Height / 5;
                for (int i = 0; i < 5; ++i)
                {
                    ylevels.Add(new Autodesk.Navisworks.Api.Vector3D(i * rectSize, (i + 1) * rectSize, 0));
                }

                for (int i = 0; i < sector.Length / 2; ++i)
                {
                    int xSec = sector[i * 2];
                    int ySec = sector[i * 2 + 1];
                    // Picks inside one grid cell, passing its left edge, top edge, width and
                    // height.
                    pick = view.PickItemFromRectangle((int)xlevels[xSec].X, (int)ylevels[ySec].X,
                             ((int)xlevels[xSec].Y - (int)xlevels[xSec].X),
                             ((int)ylevels[ySec].Y - (int)ylevels[ySec].X));

                    if (pick != null)
                    {
                        break;
                    }                    
                }
            }
            if (pick != null)
            {
                // Depth of the picked point along Forward, measured from the camera position.
                double planeDistFoForward = (pick.Point.ToVector3D() - viewpoint.Position.ToVector3D()).Dot(forward);
                Autodesk.Navisworks.Api.Vector3D pickProjectFoPlane = forward * planeDistFoForward;
                // Returns the camera position moved to the pick depth and then back by
                // HeightField; for a pick 10 units ahead and a HeightField of 4 the result is 6
                // units ahead of the old position along Forward.
                return viewpoint.Position.ToVector3D() + pickProjectFoPlane - forward * viewpoint.HeightField;
            }


            return null;
        }

        /// <summary>
        /// Captures the active view as a full-size JPEG and a 300×224 thumbnail through the COM
        /// image export plugin, reads both files back and wraps them in a snapshot; on any error it
        /// logs and returns null.
        /// </summary>
        public static SMarker.Snapshot GetSnapshot()
        {
            SMarker.Snapshot sn = null;
            try
            {
                Autodesk.Navisworks.Api.View view = Autodesk.Navisworks.Api.Application.ActiveDocument.ActiveView;
                MemoryStream outs = new MemoryStream();
                // Both images go to fixed names in the temp folder, so they are overwritten on
                // every call.
                string ScreenCapture = Path.Combine(Path.GetTempPath(), "screen.jpg");
                string ScreenCaptureThumbnail = Path.Combine(Path.GetTempPath(), "thumb.jpg");
                // Old files are deleted first so that a failed export cannot leave an earlier
                // image to be read; ReadAllBytes then throws, the catch logs it and null is
                // returned.
                if (File.Exists(ScreenCapture))
                {
                    File.Delete(ScreenCapture);
                }
                if (File.Exists(ScreenCaptureThumbnail))
                {
                    File.Delete(ScreenCaptureThumbnail);
                }
                InwOaPropertyVec javaOps = ComApiBridge.State.GetIOPluginOptions("lcodpimage"); //!!! important "Cfg" + the format of the image here eg "lcodpexjpg" for JPG
                javaOps = ComApiBridge.State.GetIOPluginOptions("lcodpimage");
                // Sets format, width and height on the full-size option set; other options keep
                // their plugin defaults.
                foreach (InwOaProperty javaOp in javaOps.Properties())
                {
                    if (javaOp.name == "export.image.format")
                    {
                        javaOp.value = "lcodpexjpg";
                    }
                    else if (javaOp.name == "export.image.width")
                    {
                        // A missing view or a zero size falls back to 1024×768.
                        javaOp.value = view == null || view.Width == 0 ? 1024 : view.Width;
                    }
                    else if (javaOp.name == "export.image.height")
                    {
                        javaOp.value = view == null || view.Height == 0 ? 768 : view.Height;
                    }
                }

                // A second option set is fetched for the thumbnail, which gets the same format and
                // a fixed size.
                var javaSmallOps = ComApiBridge.State.GetIOPluginOptions("lcodpimage");

                foreach (InwOaProperty javaOp in javaSmallOps.Properties())
                {
                    if (javaOp.name == "export.image.format")
                    {
                        javaOp.value = "lcodpexjpg";
                    }
                    else if (javaOp.name == "export.image.width")
                    {
                        javaOp.value = 300;
                    }
                    else if (javaOp.name == "export.image.height")
                    {
                        javaOp.value = 224;
                    }
                }
                // Each export call writes its image file from its own option set; both must finish
                // before the files are read below.
                ComApiBridge.State.DriveIOPlugin("lcodpimage", ScreenCapture, javaOps);
                ComApiBridge.State.DriveIOPlugin("lcodpimage", ScreenCaptureThumbnail, javaSmallOps);

                sn = new SMarker.Snapshot()
                {
                    filename = "snapshot.jpg",
                    buffer_original = File.ReadAllBytes(ScreenCapture),
                    buffer_small = File.ReadAllBytes(ScreenCaptureThumbnail),
                    sub_markups_type = (int)SMarker.SMarkerMedia.TYPE_MEDIA_COLOR
                };
            }
            catch (Exception e)
            {
                SLog.Write(e.ToString());
            }
            return sn;
        }
        /// <summary>
        /// Passes the scale through to the section tool with the request type for issues.
        /// </summary>
        public static List<SPlane5> GetSectionsForIssue(double scale)
        {
            return SB17Tools.GetSection(SB17Tools.RequestType.ToIssue, scale);
        }

        /// <summary>
        /// Builds a switchback camera from the current viewpoint in the target axes, divided by
        /// scale, with a target at the selection's centre when something is selected and an
        /// orthographic position from CalculateOrthoCameraPos when one is found.
        /// </summary>
        public static CameraSwitchback GetCamera(double scale)
        {
            Autodesk.Navisworks.Api.Viewpoint oVP = (Autodesk.Navisworks.Api.Viewpoint)Autodesk.Navisworks.Api.Application.ActiveDocument.CurrentViewpoint;

            // Volume-weighted average of the centres of the selected items' bounding boxes; for
            // volumes 1 and 3 with centres at x = 0 and x = 4 it gives x = 3.
            Autodesk.Navisworks.Api.Vector3D GetMassCenter(IEnumerable<Autodesk.Navisworks.Api.ModelItem> selection)
            {
                // An empty selection gives null, and the caller then leaves the camera without a
                // target.
                if (!selection.Any())
                {
                    return null;
                }
                Autodesk.Navisworks.Api.Vector3D sum = new Autodesk.Navisworks.Api.Vector3D(0, 0, 0);
                double volume = 0;
                foreach (var bbox in selection.Select(item => item.BoundingBox()))
                {
                    sum += bbox.Volume * bbox.Center.ToVector3D();
                    volume += bbox.Volume;
                }

                // When every box has zero volume, each term added is zero, so sum stays at the
                // origin and is returned unchanged.
                return volume == 0 ? sum : sum / volume;
            }

            Autodesk.Navisworks.Api.Vector3D Forward, Up;
            GetCameraVectors(oVP.Rotation, out Forward, out Up);
            // Every point and direction uses the same mapping (x,y,z) to (−x, z, −y), divided by
            // scale for positions; position (2,3,4) at scale 1 becomes (−2,4,−3).
            CameraSwitchback cam = new CameraSwitchback()
            {
                Type = oVP.Projection == Autodesk.Navisworks.Api.ViewpointProjection.Orthographic ? CameraTransform5.CameraType.CameraType_Ortho : CameraTransform5.CameraType.CameraType_Perspective,

                Position = new vim.Vector3d()
                {
                    x = -(oVP.Position.X / scale),
                    y = +(oVP.Position.Z / scale),
                    z = -(oVP.Position.Y / scale)
                },
                Forward = new Vector3 { x = -(float)Forward.X, y = (float)Forward.Z, z = -(float)Forward.Y },
                Up = new Vector3 { x = -(float)Up.X, y = (float)Up.Z, z = -(float)Up.Y },
                FieldOfView = 45.0f,
                ViewToWorldScale = 1.0f // height field in world units / 2 (ortho camera only)
            };


            // The target comes from the current selection, not from the view direction.
            Autodesk.Navisworks.Api.Vector3D targetPoint = GetMassCenter(Autodesk.Navisworks.Api.Application.ActiveDocument.CurrentSelection.SelectedItems);
            if (targetPoint != null)
            {
                cam.HasTarget = true;
                cam.Target = new vim.Vector3d()
                {
                    x = -(targetPoint.X / scale),
                    y = +(targetPoint.Z / scale),
                    z = -(targetPoint.Y / scale)
                };
            }

            if (oVP.Projection == Autodesk.Navisworks.Api.ViewpointProjection.Orthographic)
            {
                // For orthographic views HeightField is a length, halved and scaled here.
                cam.ViewToWorldScale = (float)(oVP.HeightField / 2 / scale);
                // Moves the position onto the picked geometry's depth; if nothing is picked, the
                // viewpoint position set above is kept.
                Autodesk.Navisworks.Api.Vector3D posOrtho = CalculateOrthoCameraPos(Autodesk.Navisworks.Api.Application.ActiveDocument.ActiveView, oVP);

                if (posOrtho != null)
                {
                    cam.Position = new vim.Vector3d()
                    {
                        x = -(posOrtho.X / scale),
                        y = +(posOrtho.Z / scale),
                        z = -(posOrtho.Y / scale)
                    };
                }
            }
            else
                cam.FieldOfView = (float) (oVP.HeightField * 180.0 / Math.PI);

            // In the perspective branch HeightField is an angle in radians, converted to degrees
            // for FieldOfView; for example 0.785 gives about 45.
            return cam;
        }

        /// <summary>
        /// Copies the three identifying fields of a LIIL item into a permanent instance id.
        /// </summary>
        static PermanentInstanceCadPartId CreatePermanentIdFromLIIL(SelectionStorageItemLIIL liil)
        {
            return new PermanentInstanceCadPartId()
            {
                cad_id = liil.cad_id,
                instance_cad_part_id = liil.instance_cad_part_id,
                sceneBindUniqueId = liil.sceneBindUniqueId
            };
        }

        /// <summary>
        /// Packs the current selection into one visual operation that adds the stored items, each
        /// tied to the permanent id from the switchback link; returns null for an empty selection
        /// or on any error.
        /// </summary>
        public static List<VisualOperation> CreateVisualOperations(SwitchbackLink switchbackLink)
        {
            var factory = new Evvirel.LIILS.Navisworks.SelectionProviderFactory();
            try
            {
                var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
                var selection = doc.CurrentSelection;
                if(selection.IsEmpty)
                {
                    return null;
                }
                var liis = new List<SelectionStorageItemLIILS>();
                // One id for the whole selection, built from the link and shared by every item.
                var pid = CreatePermanentIdFromLIIL(switchbackLink.LIIL);
                foreach ( var si in selection.SelectedItems)
                {
                    // Items are serialized in the order of SelectedItems, and count below matches
                    // this list.
                    liis.Add(factory.From(pid, si).Get());
                }

                // The slot stores the serialized bytes together with a 64-bit hash of them, seeded
                // with 0.
                var storageBytes = SelectionStorageItemsLIILS.SerializeToBytes(new SelectionStorageItemsLIILS(){ items = liis});

                var slot = new SelectionStorageSlot(){
                    storage_format = (int)SelectionStorageItem.SelectionStorageFormatEnum.SSF_SELECTION_STORAGE_ITEMS_LIILS,
                    count = liis.Count,
                    storage = storageBytes,
                    storage_hash = (long)vim.Hash.Long(storageBytes, 0ul)
                    };

                // The operation wraps a single condition that adds the slot's items to the
                // selection.
                var selOp = new VisualOperation()
                {
                    selection = new SmartSelectionCondition()
                    {
                        items = new List<Condition>()
                        {
                            new Condition()
                            {
                                selection_cond = new SelectionCondition()
                                {
                                    operaion = (int)SelectionCondition.SelectionOpEnum.SOE_ADD,
                                    storage_slot = slot
                                }
                            }
                        }
                    }
                };

                return new List<VisualOperation>() {
                                selOp
                            };
            }
            catch (Exception ex)
            {
                SLog.Write("{0}", ex);
                return null;
            }

        }

        /// <summary>
        /// Describes the active sheet with a file-safe name, its Id as number, its Guid as text,
        /// and view centre and marker at the midpoint with scale 1.
        /// </summary>
        public static vim.SMarker.Sheet GetSheet()
        {
            var ash = Autodesk.Navisworks.Api.Application.ActiveDocument.ActiveSheet;
            var sh = new vim.SMarker.Sheet()
            {
                name = Utils.GetValidFileName(ash.DisplayName),
                number = ash.Id,
                id = 0,
                guid = ash.Guid.ToString(),
                viewCenter = new vim.Vector2()
                {
                    x = 0.5f,
                    y = 0.5f
                }
            };
            // Marker and centre are the same Vector2 instance.
            sh.viewMarker = sh.viewCenter;
            sh.viewScale = 1.0f;
            return sh;
        }


        /* checking directory name is valid */
        public static String GetValidFileName(String name)
        {
            // Replaces characters that are invalid in paths, then '/', '\', ':' and '.', with '-';
            // for example "a.b/c" becomes "a-b-c".
            int pos = 0;
            string res = name;
            // Replace changes every copy of the found character at once, and the search then goes
            // on from pos.
            while ((pos = res.IndexOfAny(Path.GetInvalidPathChars(), pos)) >= 0)
                res = res.Replace(res[pos], '-');
            pos = 0;
            char[] NoValidChar = @"/\:.".ToCharArray();
            while ((pos = res.IndexOfAny(NoValidChar, pos)) >= 0)
                res = res.Replace(res[pos], '-');

            return res;
        }

        /// <summary>
        /// Falls back to the class display name when the display name is null or empty.
        /// </summary>
        public static String GetDisplayNameOrClassName(ModelItem modelItem)
        {
            var modelItemDisplayName = modelItem.DisplayName;

            if(String.IsNullOrEmpty(modelItemDisplayName))
            {
                return modelItem.ClassDisplayName;
            } else
            {
                return modelItemDisplayName;
            }

        }

        /// <summary>
        /// Extension that appends the item's display or class name as the next path segment.
        /// </summary>
        public static EntityPath AppendName(this EntityPath entityPath, ModelItem modelItem)
        {
            return entityPath.AppendName(GetDisplayNameOrClassName(modelItem));
        }

        public static EntityPath CreateEntityPathFromName(ModelItem modelItem)
        {
            return EntityPath.CreateFromName(GetDisplayNameOrClassName(modelItem));
        }

        /// <summary>
        /// Returns the item's hash code as its identifier.
        /// </summary>
        public static int GetModelItemIdentifier(ModelItem modelItem)
        {
            return modelItem.GetHashCode();
        }

        /// <summary>
        /// An item counts as a leaf model when it has no children or when its first child has no
        /// model; only the first child is checked.
        /// </summary>
        public static bool IsModelItemALeafModel(ModelItem modelItem)
        {
            return !modelItem.Children.Any() || !modelItem.Children.First.HasModel;
        }

        /// <summary>
        /// Only the root item has no parent.
        /// </summary>
        public static bool IsModelItemARootModel(ModelItem modelItem)
        {
            return modelItem.Parent == null;
        }

        /// <summary>
        /// True when the item or any descendant has geometry, by asking for the first geometry
        /// item.
        /// </summary>
        public static bool HasGeometryInDescendants(ModelItem modelItem)
        {
            return modelItem.FindFirstGeometry() != null;
        }

        /// <summary>
        /// True when the box lies wholly on the negative side of at least one plane, using
        /// plane.normal·p − dist as the signed distance.
        /// </summary>
        public static bool IsBBoxClippedOut(
            IReadOnlyList<Plane3d> clippingPlanes,
            in BoundingBox3D box)
        {
            var min = new Vector3d(box.Min.X, box.Min.Y, box.Min.Z);
            var max = new Vector3d(box.Max.X, box.Max.Y, box.Max.Z);
            // Center and half-extent form of the box, used for the projected-radius test.
            var center = (min + max) * 0.5;
            var extent = (max - min) * 0.5;
            return clippingPlanes.Any(plane =>
            {
                // Signed distance of the box centre from the plane.
                var d = plane.normal.Dot(center) - plane.dist;
                // Half-length of the box projected onto the plane normal.
                var r = Math.Abs(plane.normal.x * extent.x)
                    + Math.Abs(plane.normal.y * extent.y)
                    + Math.Abs(plane.normal.z * extent.z);
                // The box is clipped out when even its nearest corner is behind the plane; for
                // normal (0,0,1), dist 5 and z from 0 to 2, d = −4 < −1, so the box is clipped
                // out.
                return d < -r;
            });
        }

        // Separates out the clipping planes that intersect the bounding box
        public static IReadOnlyList<Plane3d> GetClippingPlanesIntersectingBBox(
            IReadOnlyList<Plane3d> clippingPlanes,
            in BoundingBox3D box)
        {
            // Same centre and extent form as IsBBoxClippedOut, so the two tests agree on each
            // plane.
            var min = new Vector3d(box.Min.X, box.Min.Y, box.Min.Z);
            var max = new Vector3d(box.Max.X, box.Max.Y, box.Max.Z);
            var center = (min + max) * 0.5;
            var extent = (max - min) * 0.5;

            return clippingPlanes.Where(plane =>
            {
                var d = plane.normal.Dot(center) - plane.dist;
                var r = Math.Abs(plane.normal.x * extent.x)
                    + Math.Abs(plane.normal.y * extent.y)
                    + Math.Abs(plane.normal.z * extent.z);
                // A plane is kept when the box spans it, i.e. the centre is no farther than the
                // projected radius; planes touching a face count too.
                return Math.Abs(d) <= r;
            })
            .ToList();
        }

        /// <summary>
        /// Hashes the plane list for change checks; an empty list gives 0 without calling the hash.
        /// </summary>
        public static ulong GetClippingPlanesHash(
            IReadOnlyList<Plane3d> clipPlanes)
        {
            // We should leave argument checking up to Hash and this empty check 
            // is just for performance
            ulong hash;
            if (clipPlanes.Count > 0)
            {
                var state = vim.Hash.Reset();
                state.Update(clipPlanes);
                hash = state.Get();
            }
            else
            {
                hash = 0ul;
            }
            // The hash is logged on every call, the empty case included.
            Log.Write($"Clipping planes: hash {hash}");
            return hash;
        }

        /// <summary>
        /// True only when lesser is a strict prefix of greater: [1,2] of [1,2,3] is true, while
        /// equal or longer lesser paths give false.
        /// </summary>
        public static bool IsSubpathOf(IReadOnlyList<int> lesser, IReadOnlyList<int> greater)
        {
            if (greater.Count <= lesser.Count)
                return false;

            for (var i = 0; i < lesser.Count; i++)
            {
                if (lesser[i] != greater[i])
                    return false;
            }

            return true;
        }

        /// <summary>
        /// True when the two paths agree over their common length, so [1,2] and [1,2,5] share a
        /// subpath and an empty path shares one with any path.
        /// </summary>
        public static bool SharesSameSubpath(IReadOnlyList<int> path1, IReadOnlyList<int> path2)
        {
            var minCount = Math.Min(path1.Count, path2.Count);
            for (var i = 0; i < minCount; i++)
            {
                if (path1[i] != path2[i])
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Logs model orientation data and then builds the coordinate system from the first model
        /// of the active document, following the NavisCSMode flags from global settings.
        /// </summary>
        public static vim.CoordinateSystem GetCoordinateSystem()
        {
            // Logging only: writes front, up, north and the factored transforms so orientation
            // problems can be traced.
            void LogModelInfo(Model model)
            {
                Log.Write("creator: " + model.Creator);
                Log.Write($"FrontVector: {model.FrontVector} (hasFront={model.HasFrontVector})");
                Log.Write($"UpVector   : {model.UpVector}    (hasUp   ={model.HasUpVector})");
                // North is logged only when it differs from front.
                if (!model.FrontVector.TolerantEquals(model.NorthVector))
                {
                    Log.Write($"NorthVector: {model.NorthVector}");
                }
                Log.Write("Transform:");
                Log.PushIndent();
                Log.Write(model.Transform.Factor().ToString());
                Log.PopIndent();
                // The root item's transform is logged only when it differs from the model
                // transform.
                if (!model.RootItem.Transform.TolerantEquals(model.Transform))
                {
                    Log.Write("RootItem.Transform:");
                    Log.PushIndent();
                    Log.Write(model.RootItem.Transform.Factor().ToString());
                    Log.PopIndent();
                }
                else
                {
                    Log.Write("RootItem.Transform equals to model.Transform");
                }
            }
            
            // Builds forward, north and up from the model; with NavisCSMode None the model's own
            // vectors are used as they are.
            vim.CoordinateSystem GetCoordinateSystem(Model model, NavisCSModeFlags navisCSMode)
            {
                UnitVector3D DefaultFrontVector = UnitVector3D.UnitY;
                UnitVector3D DefaultUpVector = UnitVector3D.UnitZ;

                var vim_forward = Geometry.ToVector3(model.FrontVector);
                // Without a north vector, north equals forward.
                var vim_north = model.HasNorthVector ? Geometry.ToVector3(model.NorthVector) : vim_forward;
                var vim_up = Geometry.ToVector3(model.UpVector);
                // Handedness is computed from right × front · up and only logged; the returned
                // system always has right_handled set to true.
                bool cs_right_handled = model.RightVector.Cross(model.FrontVector).Dot(model.UpVector) > 0;

                Log.Write("cs is {0}", cs_right_handled ? "right_handled" : "left_handled");
                if (navisCSMode != NavisCSModeFlags.None)
                {
                    var modelType = ClashUtils.GetModelType(model);
                    Log.Write($"modelType={modelType}");

                    // Checks whether the root item carries the same rotation as the model itself.
                    bool identicalRootItem = model.RootItem.Transform.Factor().Rotation
                        .TolerantEquals(model.Transform.Factor().Rotation);
                    bool tryExtractRommon = navisCSMode.HasFlag(NavisCSModeFlags.ExtractRommonForIdenticalRootItem);
                    if(identicalRootItem && tryExtractRommon && model.Transform.Factor().Rotation.IsIdentity())
                    {
                        // Some lcf are left-hand handled but have identity transforms. We have to 
                        // extract rotations from model front vectors for those
                        identicalRootItem = false;
                    }
                    // Revit and NWC models always get the default axes: front +Y, up +Z.
                    var useDefault = 
                        modelType == SceneType.RVT
                        || modelType == SceneType.NWC;
                    if (identicalRootItem
                        || useDefault)
                    {

                        if(useDefault)
                            Log.Write($"use default cs for modelType={modelType}");
                        else if (identicalRootItem)
                            Log.Write("use default cs (model.RootItem.Rotation equals to model.Rotation)");

                        vim_forward = Geometry.ToVector3(DefaultFrontVector);
                        vim_up = Geometry.ToVector3(DefaultUpVector);

                        // North stays equal to forward unless the model has a separate north
                        // vector.
                        if (!model.HasNorthVector || model.FrontVector.TolerantEquals(model.NorthVector))
                            vim_north = vim_forward;
                        else
                        {
                            vim_north = Geometry.ToVector3(model.NorthVector);
                            // The model north is kept as is, so when front is not the default a
                            // warning is logged.
                            if (!model.FrontVector.TolerantEquals(DefaultFrontVector))
                                Log.Write("north vector may be wrong!!");
                        }
                    }
                    else
                    {
                        // In this branch the model's north vector is not used, so a difference is
                        // only logged.
                        if (!model.FrontVector.TolerantEquals(model.NorthVector))
                        {
                            Log.Write("model.FrontVector DIFFERS from model.NorthVector. North vector from 'File Option->Orientation' dialog is ignored");
                        }

                        // The first flag that applies wins: an axis-aligned forward keeps the
                        // model vectors, and rotation extraction is tried only otherwise.
                        if (navisCSMode.HasFlag(NavisCSModeFlags.SkipFrontVectorIfAxisVector) &&
                            CoordinateSystem.IsAxisVector(vim_forward))
                        {
                            Log.Write("front is axis vector");
                            vim_north = model.HasNorthVector ? Geometry.ToVector3(model.NorthVector) : vim_forward;
                        }
                        else if (navisCSMode.HasFlag(NavisCSModeFlags.ExtractRotationFromFrontVector))
                        {
                            Log.Write("extract rotation from front vector");
                            // Inverse of the rotation that takes the default front +Y to the model
                            // front.
                            var trX = new Transform3D(new Rotation3D(DefaultFrontVector, model.FrontVector).Invert());
                            var t = Transform3D.Multiply(new Transform3D(model.Transform.Factor().Rotation), trX);
                            // Column 1 of the combined matrix is the image of the Y axis, used as
                            // both forward and north; up keeps the model value.
                            vim_forward = vim_north = new Vector3d(t.Linear.Get(0, 1), t.Linear.Get(1, 1), t.Linear.Get(2, 1)).Normalise().ToVector3();
                        }
                    }
                }

                // for navis front vector may differ from north vector, use front vector only
                var vim_cs = new vim.CoordinateSystem()
                {
                    up = vim_up,
                    forward = vim_forward,
                    north = vim_north,
                    right_handled = true
                };

                return vim_cs;
            }

            // Times the whole routine; disposal at the end of the method logs the elapsed time.
            using var a = ralveto.Utils.LogStopwatch.New("CoordinateSystem", forceInitialMsg:true);
            var navisCSMode = ralveto.Utils.GlobalConfig.SettingsInstance.NavisCSMode;
            // With mode None only the first model is logged; otherwise every model is logged, but
            // either way only the first model is used below.
            foreach (Model model in Autodesk.Navisworks.Api.Application.ActiveDocument.Models) // supports only one
            {
                using (var b = ralveto.Utils.LogStopwatch.New($"model '{model.FileName}'", forceInitialMsg:true)) 
                    LogModelInfo(model);
                // only first model is supported
                if(navisCSMode == NavisCSModeFlags.None)
                    break;
            }
            return GetCoordinateSystem(Autodesk.Navisworks.Api.Application.ActiveDocument.Models.First, navisCSMode);
        }

        /// <summary>
        /// Export options: built-in defaults, overridden from registry flags and then from a
        /// settings file by Create.
        /// </summary>
        internal class ExportSettings
        {
            const Int32 Version = 0;

            /// <summary>
            /// Setters are private, so values change only inside this class, or through the
            /// validation callback in Create.
            /// </summary>
            public bool SplitNWDToScenes { get; private set; }
            public int MaxDepth { get; private set; } 
            public bool NoProps { get; private set; }
            public bool SceneTransform { get; private set; }
            public bool SFL_props { get; private set; }
            public bool CheckGeomExist { get; private set; }
            public bool LogAllModelItem { get; private set; }
            public Int32 FileVersion { get; private set; }
            public bool CheckCylinder { get; private set; }
            public bool UseDefaultModelMatrix { get; private set; }
            public bool AddNodeForMultiplyRoots { get; private set; }
            public Int32 LimitedMeshPrecision { get; private set; }
            public bool SkipTextObjects { get; private set; }

            /// <summary>
            /// The int parameter only selects this constructor, which fills in defaults and then
            /// applies registry overrides.
            /// </summary>
            private ExportSettings(Int32 dummy)
            {
                MaxDepth = 50;
                SplitNWDToScenes = true;
                NoProps = false;
                SceneTransform = false;
                SFL_props = true;
                CheckGeomExist = true;

                UseDefaultModelMatrix = false;
                AddNodeForMultiplyRoots = true;
                LimitedMeshPrecision = 1000;

                // Registry values are applied after the defaults, so they replace them.
                LoadFromRegistry();
            }

            private void LoadFromRegistry()
            {
                // The default MaxDepth is passed in, so the lookup can return it when nothing is
                // set.
                var maxHD = ralveto.Utils.GlobalConfig.GetNavisMaxHierarchyDepth(MaxDepth);
                if(MaxDepth != maxHD)
                {
                    Log.Write($"MaxDepth from registy = {maxHD}");
                    MaxDepth = maxHD;
                }

                // The split flag is inverted: setting the disable flag turns splitting off.
                var splitNWD = !ralveto.Utils.GlobalConfig.HasLogFlags(ralveto.Utils.GlobalConfig.LogFlag.DisableSplitNWDToScenes);
                if (SplitNWDToScenes != splitNWD)
                {
                    Log.Write($"SplitNWDToScenes from registy = {splitNWD}");
                    SplitNWDToScenes = splitNWD;
                }

				// Each override is logged only when it changes the current value.
				var noProps = ralveto.Utils.GlobalConfig.HasLogFlags(ralveto.Utils.GlobalConfig.LogFlag.NoProps);
				if (noProps != NoProps)
				{
					Log.Write($"NoProps from registy = {noProps}");
					NoProps = noProps;
				}
            }

            public ExportSettings()
            {
            }

            /// <summary>
            /// Resets the global log flags, builds defaults with registry overrides, then loads the
            /// settings file with a copy of those defaults.
            /// </summary>
            public static ExportSettings Create()
            {
                // reset
                ralveto.Utils.GlobalConfig.ResetLogFlags();

                ExportSettings defaultSettings = new ExportSettings(1);
                // A shallow copy is made so that the loader gets the defaults and a second object.
                ExportSettings cloned = (ExportSettings)defaultSettings.MemberwiseClone();
                return ralveto.Utils.GlobalConfig.LoadSettings("navis_export_settings.txt", defaultSettings, cloned, s =>
                {
                    // LimitedMeshPrecision must be a whole power of ten: 1000 gives 3 and is kept,
                    // 500 gives about 2.7 and is reset to 1000.
                    double n = Math.Log10(s.LimitedMeshPrecision);
                    // Zero gives negative infinity, which equals its own truncation and is kept; a
                    // negative value gives NaN, which never equals itself, so it is reset.
                    if (n != Math.Truncate(n))
                    {
                        Log.Write("Invalid LimitedMeshPrecision ({0}). Setting to default. ", s.LimitedMeshPrecision);
                        s.LimitedMeshPrecision = 1000;
                    }
                });                
            }
        }

        /// <summary>
        /// Writes raw binary numbers to a file inside the folder held in the static Path; Path must
        /// be set before the first instance is created.
        /// </summary>
        public class BinaryDumper : IDisposable
        {
            public static string Path { get; set; }

            private System.IO.Stream _destStream;

            public BinaryDumper(string destFilePath)
            {
                // File.OpenWrite creates the file or opens an existing one without truncating it,
                // and writing starts at offset 0.
                _destStream = File.OpenWrite(System.IO.Path.Combine(Path, destFilePath));
            }

            public void Write(double value)
            {
                // A double is written as 8 bytes and an int as 4, in the machine's byte order,
                // with no length or type marker.
                var bytes = BitConverter.GetBytes(value);
                _destStream.Write(bytes, 0, bytes.Length);
            }

            public void Write(int value)
            {
                var bytes = BitConverter.GetBytes(value);
                _destStream.Write(bytes, 0, bytes.Length);
            }

            /// <summary>
            /// Writes each integer in sequence order with no count prefix, so a reader must know
            /// the length.
            /// </summary>
            public void Write(IEnumerable<int> value)
            {
                foreach (int i in value)
                {
                    Write(i);
                }
            }

            public void Dispose()
            {
                // A second Dispose does nothing because the stream field is already null.
                if (_destStream == null)
                {
                    return;
                }

                _destStream.Close();
                _destStream = null;
                // The class has no finalizer, so this call has no effect.
                GC.SuppressFinalize(this);
            }
        }
    }
}
