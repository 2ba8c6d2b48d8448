/*
 * Turns six section planes into a hidden, transparent box solid in the active MicroStation model.
 * The constructor stores the planes and the scale factor, then finds or creates the hidden
 * "Evvirel" level. CreateBoundingBox packs the planes into a flat array and has the native library
 * compute the eight corner points. It then reduces those corners to a four-point footprint with
 * GetPointsWithSameValue. Finally it extrudes the footprint by the box height, shifts it by the
 * model's global origin, puts it on the hidden level and returns the new element's id.
 */
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using Bentley.MstnPlatformNET;
using System;
using System.Collections.Generic;
using System.Linq;
using Color = System.Drawing.Color;
using amazon.lib;
using DMatrix3d = Bentley.GeometryNET.DMatrix3d;
using DVector3d = Bentley.GeometryNET.DVector3d;
using DPoint3d = Bentley.GeometryNET.DPoint3d;
using DTransform3d = Bentley.GeometryNET.DTransform3d;
using DRange3d = Bentley.GeometryNET.DRange3d;
using vim;
using Bentley.Interop.MicroStationDGN;

using Element = Bentley.DgnPlatformNET.Elements.Element;

namespace Evvirel
{
    internal class Solids
    {
        /// <summary>
        ///  План сечения.
        /// </summary>
        private List<SPlane5> s5_planes;

        /// <summary>
        /// Native entry point, called with the 24-value plane array; CreateBoundingBox then reads
        /// the same array back as corner coordinates.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("Evvirel.Bentley.Native.dll", EntryPoint = "GetIntersectionPoints", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        internal static extern void GetIntersectionPoints(double[] planes);

        [System.Runtime.InteropServices.DllImport("Evvirel.Bentley.Native.dll", EntryPoint = "AttachMaterial", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        internal static extern void AttachMaterial(ElementId id, IntPtr mat);

        /// <summary>
        /// Создай слой или найди. 
        /// </summary>
        public Bentley.Interop.MicroStationDGN.Level evvirel_level { get; private set; }
        /// <summary>
        /// Multiplies each plane distance before it is sent to the native code; 1 until the
        /// constructor overwrites it.
        /// </summary>
        private double scale = 1;

        public Solids(List<SPlane5> _planes, double _scale)
        {
            s5_planes = _planes;
            scale = _scale;

            // A failure here is only logged; evvirel_level then stays null and CreateBoundingBox
            // returns an empty id.
            try {
                evvirel_level = null;
                //Ищем/создаем слой Evvirel
                evvirel_level = Utils.TryToFindEvvirelLevel();
                if (evvirel_level != null)
                {
                    // The level is hidden both when it is found and when it is created, so the box
                    // never shows in views.
                    evvirel_level.IsDisplayed = false;
                }
                else
                {
                    evvirel_level = Utils.TryToAddEvvirelLevel();
                    evvirel_level.IsDisplayed = false;
                }
            }
            catch (Exception ex)
            {
                Log.Write("Exception occured during Evvirel level creation: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Получает точки с заданным значением координаты 
        /// </summary>
        /// <param name="source"> На вход коллекция точек </param>
        /// <param name="dval"> Значение, с которым сравнивается координата </param>
        /// <param name="axis"> Переменная, из какой оси брать значение </param>
        /// <param name="toExclude"> Перезаписать данные </param>
        private List<DPoint3d> GetPointsWithSameValue(ref List<DPoint3d> source, double dval, int axis, bool toExclude)
        {
            //0 - X, 1- Y, 2 - Z
            var eps = 0.0001;
            // Comparison uses an absolute tolerance of 0.0001, so coordinates closer than that
            // count as equal.
            var res = new List<DPoint3d>();
            foreach (var _s in source) {
                switch (axis) {
                    case 0:
                        if (Math.Abs(_s.X - dval) < eps) {
                            res.Add(_s);
                        }
                        break;
                    case 1:
                        if (Math.Abs(_s.Y - dval) < eps) {
                            res.Add(_s);
                        }
                        break;
                    default:
                        if (Math.Abs(_s.Z - dval) < eps)
                        {
                            res.Add(_s);
                        }
                        break;
                }
            }

            // Except returns distinct elements, so any duplicate points left in the source also
            // collapse to one copy.
            if (toExclude)
                source = new List<DPoint3d>(source.Except(res));

            return res;
        }

        /// <summary>
        /// Метод для создания подложки с геометрией - границами иерархий.
        /// </summary>
        public ElementId CreateBoundingBox()
        {
            //Создаем в отдельном слое нашей модели
            long id = 0;
            ElementId boundingBoxElementID = new ElementId(ref id);
            // With no level, the method returns the id built from zero rather than an element id.
            if (evvirel_level == null)
            {
                Log.Write("Can't create Evvirel level. Can't create geometry inside it. ");
                return boundingBoxElementID;
            }

            try {
                double eps = 0.001;
                //Получаем стартовые точки для выполнения алгоритма 
                var planes = new double[6 * 4];
                if (s5_planes.Count == 6)
                {
                    for (int i = 0; i < s5_planes.Count; i++)
                    {
                        // Each plane becomes four numbers: negated scaled distance, then normal x,
                        // z and y, with axes swapped and signs flipped. For example, normal
                        // (0,1,0), dist 2 and scale 1000 give [-2000, 0, 0, 1].
                        planes[i * 4] = -s5_planes[i].dist * scale;
                        // Components under 0.001 in magnitude are snapped to zero.
                        planes[i * 4 + 1] = Math.Abs(s5_planes[i].normal.x) < eps ? 0 : -s5_planes[i].normal.x;
                        planes[i * 4 + 2] = Math.Abs(s5_planes[i].normal.z) < eps ? 0 : -s5_planes[i].normal.z;
                        planes[i * 4 + 3] = Math.Abs(s5_planes[i].normal.y) < eps ? 0 : s5_planes[i].normal.y;
                    }

                    GetIntersectionPoints (planes);
                }

                var currCubePoints = new List<DPoint3d>();
                var resCubePoints = new List<DPoint3d>();
                // The first 24 entries are read as eight x,y,z triples, so the native call is
                // expected to have overwritten the array in place.
                for (int i = 0; i < 8; i++)
                    currCubePoints.Add(new DPoint3d(planes[i * 3], planes[i * 3 + 1], planes[i * 3 + 2]));

                //Находим и удаляем верхний слой 
                DRange3d rangeAllPoints = DRange3d.FromArray(currCubePoints);
                // Height is taken over all eight corners before the top points are removed, and
                // later becomes the extrusion length.
                var height = rangeAllPoints.High.Z - rangeAllPoints.Low.Z;
                var zmax_cubePoints = GetPointsWithSameValue(ref currCubePoints, rangeAllPoints.High.Z, 2, true);

                // Only a box whose top face holds exactly four corners goes on; any other count
                // returns the empty id.
                if (currCubePoints.Count != 4)
                    return boundingBoxElementID;

                //Находим крайние значения по X. Оставшиеся точки должны состоять из двух плоскостей проекции 
                rangeAllPoints = DRange3d.FromArray(currCubePoints);
                var minyPoints = GetPointsWithSameValue(ref currCubePoints, rangeAllPoints.Low.X, 0, true);
                var maxyPoints = GetPointsWithSameValue(ref currCubePoints, rangeAllPoints.High.X, 0, true);
                // Taking one min-X point, one middle point, the max-X point and the other middle
                // point orders the four corners around the outline instead of crossing it.
                if (currCubePoints.Count == 2) //Случай, когда две стороны совпавд
                {
                    resCubePoints.Add(minyPoints[0]);
                    resCubePoints.Add(currCubePoints[0]);
                    resCubePoints.Add(maxyPoints[0]);
                    resCubePoints.Add(currCubePoints[1]);
                }
                else if (currCubePoints.Count == 0) //Если все значения по высоте одинаковые 
                {
                    resCubePoints.AddRange(minyPoints);
                    // Two min-X points are followed by the max-X pair, reversed when needed, so
                    // the last and next points share a Y value and the outline stays unbroken.
                    if (resCubePoints.Last().Y == maxyPoints[0].Y)
                        resCubePoints.AddRange(maxyPoints);
                    else
                    {
                        resCubePoints.Add(maxyPoints[1]);
                        resCubePoints.Add(maxyPoints[0]);
                    }
                }
                DgnModel attached_model = Session.Instance.GetActiveDgnModel();

                // The closed footprint is extruded upward by the height as a capped solid.
                CurveVector newShape = CurveVector.CreateLinear(resCubePoints, CurveVector.BoundaryType.Inner, true);
                DVector3d extrudeDir = new DVector3d(0, 0, height);
                DgnExtrusionDetail eDetail = new DgnExtrusionDetail(newShape, extrudeDir, true);
                SolidPrimitive newBody = SolidPrimitive.CreateDgnExtrusion(eDetail);
                Element newMSElem = DraftingElementSchema.ToElement(attached_model, newBody, null);
                DTransform3d transform = DTransform3d.Identity;
                // The box is moved by the model's global origin after it is built.
                transform.Translation = Session.Instance.GetActiveDgnModel().GetModelInfo().GlobalOrigin;
                var transformInfo = new TransformInfo(transform);
                newMSElem.ApplyTransform(transformInfo);

                Bentley.Interop.MicroStationDGN.Application app = Bentley.MstnPlatformNET.InteropServices.Utilities.ComApp;
                app.ActiveDesignFile.Levels.Rewrite();

                //Применяем слой нашего геометрического объекта
                ElementPropertiesSetter elementpropertiessetter = new ElementPropertiesSetter();
                // Full transparency plus the hidden level keeps the box invisible while it stays
                // in the model.
                elementpropertiessetter.SetTransparency(1.0);
                elementpropertiessetter.SetLevel((LevelId)evvirel_level.ID);
                elementpropertiessetter.Apply(newMSElem);
                newMSElem.AddToModel();

                boundingBoxElementID = newMSElem.ElementId;
            }
            catch (Exception ex)
            {
                Log.Write("Exception occured during creating Evvirel bounding box: {0}", ex.ToString());
            }

            return boundingBoxElementID;
        }
    }
}
