/*
 * Helpers for the MicroStation export. They find or create the plugin's level and test whether an
 * element or cell is made only of line-like geometry. They save a screen capture as the project
 * preview and turn storage units into a divisor for metres. They also convert MicroStation
 * transforms or rotation matrices into vim transforms, normalising the basis vectors and rescaling
 * the origin. A fixed site location is also supplied.
 */
using System;
using System.Linq;
using amazon.lib;
using Bentley.GeometryNET;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.MstnPlatformNET.InteropServices;
using Bentley.MstnPlatformNET;
using Bentley.Interop.MicroStationDGN;


using vim;
using vimexp;
using Point = System.Drawing.Point;
using System.IO;


namespace Evvirel
{
    //Вспомогательный класс для обработки геометрических данных
    static class Utils
    {
        /// <summary>
        /// One name is used both to find and to add the level, so the level made on one run is
        /// found on later runs.
        /// </summary>
        const string nameEvvirelLevel = "Evvirel Level";
       
        /// <summary>
        /// Попытка найти слой проекта, созданный плагином.
        /// </summary>
        public static Bentley.Interop.MicroStationDGN.Level TryToFindEvvirelLevel()
        {
            return Bentley.MstnPlatformNET.InteropServices.Utilities.ComApp.ActiveDesignFile.Levels.Find(nameEvvirelLevel);
        }

        /// <summary>
        /// Попытка создать новый слой проекта, созданный плагином.
        /// </summary>
        public static Bentley.Interop.MicroStationDGN.Level TryToAddEvvirelLevel()
        {
            return Bentley.MstnPlatformNET.InteropServices.Utilities.ComApp.ActiveDesignFile.AddNewLevel(nameEvvirelLevel);
        }

        /// <summary>
        /// Проверка, что элемент состоит только из линий. 
        /// </summary>
        public static bool IsLineType(Bentley.DgnPlatformNET.Elements.Element element)
        {
            // Ellipses count as line-like along with lines, line strings, complex strings and
            // multilines.
            if (element.ElementType == Bentley.DgnPlatformNET.MSElementType.Ellipse
                || element.ElementType == Bentley.DgnPlatformNET.MSElementType.Line
                || element.ElementType == Bentley.DgnPlatformNET.MSElementType.LineString
                || element.ElementType == Bentley.DgnPlatformNET.MSElementType.ComplexString
                || element.ElementType == Bentley.DgnPlatformNET.MSElementType.MultiLine
                )
                return true;

            //Если комплексная фигура
            if (element.ElementType == Bentley.DgnPlatformNET.MSElementType.CellHeader)
            {
                var children = element.GetChildren();
                // A cell with no children falls through to false; otherwise every child must pass
                // the same test recursively, and one failing child rejects the whole cell.
                if (children.Any())
                {
                    foreach (var child in children)
                        if (!IsLineType(child))
                            return false;
                    return true;
                }
            }

            return false;
        }

        public static void CreateThumbnail(vimexp.Project vibProject) {
            try
            {
                ScreenCapture capture = new ScreenCapture();
                string screencap_filename = capture.NativeBentleyCaptureWindow();
                // The preview is written only when the capture produced a file; any exception is
                // logged and the project is left without a preview.
                if (File.Exists(screencap_filename))
                {
                    // The captured image is resized by passing 694 to ImageResizeToStream, and the
                    // stream is disposed once the preview is written.
                    var thumbnail = capture.ImageResizeToStream(screencap_filename, 694);
                    vibProject.WritePreview(thumbnail);
                    thumbnail.Dispose();
                }
            }
            catch (Exception ex)
            {
                Log.Write("On CreateThumbnail exception occurred: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Конвертирует юнит модели в метры.
        /// </summary>
        /// <param name="storageUnit"> Юнит в модели </param>
        public static double UnitsToScale(UnitDefinition storageUnit)
        {
            // The value is a factor per storage unit that callers divide by to get metres; for
            // example millimetres give 1000 and rods give 12. Any unit not listed gives 1.
            double scale = 1;
            // Only the standard unit is checked, so custom unit definitions fall to the default of
            // 1.
            switch (storageUnit.IsStandardUnit)
            {
                case StandardUnit.MetricMillimeters:
                    scale = 1000;
                    break;
                case StandardUnit.MetricCentimeters:
                    scale = 100;
                    break;
                case StandardUnit.MetricDecimeters:
                    scale = 10;
                    break;
                case StandardUnit.EnglishRods:
                    scale = 12;
                    break;
                default:
                    scale = 1.0;
                    break;
            }
            return scale;
        }

        /// <summary>
        /// Конвертирует трансформацию Бентли в трансформацию в системе Evvirel.
        /// </summary>
        public static vim.Transform_d BentleyToVIMTransform(DTransform3d t, DgnModel att_model)
        {
            var eps = 0.001;
            // The X column's length is used as a uniform scale only when it differs from 1 by more
            // than 0.001; otherwise it is treated as exactly 1.
            var scale = Math.Abs(t.ColumnX.Magnitude - 1.0) > eps ? t.ColumnX.Magnitude : 1.0;
            double factor = att_model.GetModelInfo().UorPerStorage * scale;
            double worldScale = UnitsToScale(att_model.GetModelInfo().GetStorageUnit());

            vim.Transform_d viewRotFlag = vim.Transform_d.CreateIdentity();
            // Each basis column is divided by its own length, so the returned rotation carries no
            // scaling.
            viewRotFlag.BasisX = new vim.Vector3d { x = t.ColumnX.X / t.ColumnX.Magnitude, y = t.ColumnX.Y / t.ColumnX.Magnitude, z = t.ColumnX.Z / t.ColumnX.Magnitude };
            viewRotFlag.BasisY = new vim.Vector3d { x = t.ColumnY.X / t.ColumnY.Magnitude, y = t.ColumnY.Y / t.ColumnY.Magnitude, z = t.ColumnY.Z / t.ColumnY.Magnitude };
            viewRotFlag.BasisZ = new vim.Vector3d { x = t.ColumnZ.X / t.ColumnZ.Magnitude, y = t.ColumnZ.Y / t.ColumnZ.Magnitude, z = t.ColumnZ.Z / t.ColumnZ.Magnitude };
            // Translation is divided by storage divisor times UORs per storage times scale. For
            // example, millimetres (1000) with 10 UORs per storage and no scale turn 50000 into 5.
            viewRotFlag.Orig = new vim.Vector3d { x = t.Translation.X / (worldScale * factor), y = t.Translation.Y / (worldScale * factor), z = t.Translation.Z / (worldScale * factor) };
            return viewRotFlag;
        }

        /// <summary>
        /// Конвертирует трансформацию Бентли в трансформацию в системе Evvirel.
        /// </summary>
        public static vim.Transform_d BentleyTansformToVIM_Transform(DTransform3d t, DPoint3d ref_origin, double scale)
        {
            vim.Transform_d viewRotFlag = vim.Transform_d.CreateIdentity();
            viewRotFlag.BasisX = new vim.Vector3d { x = t.ColumnX.X / t.ColumnX.Magnitude, y = t.ColumnX.Y / t.ColumnX.Magnitude, z = t.ColumnX.Z / t.ColumnX.Magnitude };
            viewRotFlag.BasisY = new vim.Vector3d { x = t.ColumnY.X / t.ColumnY.Magnitude, y = t.ColumnY.Y / t.ColumnY.Magnitude, z = t.ColumnY.Z / t.ColumnY.Magnitude };
            viewRotFlag.BasisZ = new vim.Vector3d { x = t.ColumnZ.X / t.ColumnZ.Magnitude, y = t.ColumnZ.Y / t.ColumnZ.Magnitude, z = t.ColumnZ.Z / t.ColumnZ.Magnitude };
            // Here the origin is simply the translation divided by the caller's scale.
            viewRotFlag.Orig = new vim.Vector3d { x = t.Translation.X / scale, y = t.Translation.Y / scale, z = t.Translation.Z / scale };
            return viewRotFlag;
        }

        /// <summary>
        /// Конвертирует трансформацию Бентли в трансформацию в системе Evvirel.
        /// </summary>
        public static vim.Transform_d BentleyTansformToVIM_Transform2(DMatrix3d t, DgnModel att_model, double scale, DPoint3d ref_origin)
        {
            double masterScale = UnitsToScale(att_model.GetModelInfo().GetMasterUnit());
            double worldScale = UnitsToScale(att_model.GetModelInfo().GetStorageUnit());

            vim.Transform_d viewRotFlag = vim.Transform_d.CreateIdentity();
            // Matrix rows are remapped with Y and Z swapped and some signs flipped, putting the
            // MicroStation axes into the vim axis order.
            viewRotFlag.BasisX = new vim.Vector3d { x = t.RowX.X, y = t.RowX.Z, z = t.RowX.Y };
            viewRotFlag.BasisY = new vim.Vector3d { x = -t.RowZ.X, y = t.RowZ.Z, z = -t.RowZ.Y };
            viewRotFlag.BasisZ = new vim.Vector3d { x = t.RowY.X, y = -t.RowY.Z, z = t.RowY.Y };
            double eps = 0.001;
            // A RowZ X or Y component whose magnitude is strictly between 0.001 and 0.999 marks an
            // oblique direction, and then the origin is left at zero.
            if (Math.Abs(t.RowZ.X) > eps && Math.Abs(t.RowZ.X) < 1.0 - eps ||
                Math.Abs(t.RowZ.Y) > eps && Math.Abs(t.RowZ.Y) < 1.0 - eps)
            {
                viewRotFlag.Orig = new vim.Vector3d();
            }
            else {
                // Otherwise the reference origin is weighted by RowZ and divided by scale. For
                // example, RowZ (0,0,1), origin (100,200,300) and scale 10 give (0, 30, 0).
                viewRotFlag.Orig = new vim.Vector3d { x = -ref_origin.X * t.RowZ.X / scale, y = ref_origin.Z * t.RowZ.Z / scale, z = -ref_origin.Y * t.RowZ.Y / scale };
            }
            return viewRotFlag;
        }

        public static SiteLocation GetSiteLocation()
        {
            // The same fixed values are returned on every call, whatever model is open.
            return new SiteLocation {
                Latitude = 45, Longitude = 0, PlaceName = "", Angle = 0
            };
        }
    }
}
