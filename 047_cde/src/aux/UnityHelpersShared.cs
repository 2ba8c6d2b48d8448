/*
 * A static toolbox for a Unity app. It finds the main 3D camera by object name and derives the
 * camera transform, head, rays and point visibility from it. It converts points between native
 * screen pixels, the camera's render-texture pixels and UI units divided by the retina DPI scale.
 * Raycasts go through SceneBuilder when it exists and through Unity physics otherwise. It also
 * packs and unpacks colors, converts RTL text, copies directories, opens help links and logs,
 * reads touch input and estimates a quality level once. The camera, transform, head, sun,
 * documents path and quality level are cached in statics on their first successful read.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.IO;
using System.Text;
using amazon.lib;
using settings;
using UnityEngine;
using UnityEngine.EventSystems;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;
using Component = UnityEngine.Component;
using QualityLevel = settings.QualityLevel;
using RTL;
using Time = UnityEngine.Time;

namespace aux
{
    public static class UnityHelpersShared
    {
	    /// <summary>
	    /// Null until the first call of CalculateOptimalQualityLevel, which then holds the computed
	    /// level for every later call.
	    /// </summary>
	    private static QualityLevel? _optimalQualityLevel;
	    public static QualityLevel CalculateOptimalQualityLevel()
	    {
		    // Because the field is set to Fastest before the try block, an exception part way
		    // through still leaves a cached value, and later calls return that value without
		    // retrying.
		    if (_optimalQualityLevel != null) return _optimalQualityLevel.Value;
		    _optimalQualityLevel = QualityLevel.Fastest;
		    try
		    {
			    var graphicsShaderLevel = SystemInfo.graphicsShaderLevel;
			    int baseCalc;
			    // The base score steps with the shader model: under 10 gives 1000, under 20 gives
			    // 1300, under 30 gives 2000, anything higher gives 3000.
			    if (graphicsShaderLevel < 10)
				    baseCalc = 1000;
			    else if (graphicsShaderLevel < 20)
				    baseCalc = 1300;
			    else if (graphicsShaderLevel < 30)
				    baseCalc = 2000;
			    else
				    baseCalc = 3000;

			    var graphicsMemorySize = SystemInfo.graphicsMemorySize;
			    var procCount = SystemInfo.processorCount;

			    // Six or more cores triple the score and three to five double it; one or two cores
			    // leave it as is.
			    if (procCount >= 6)
			    {
				    baseCalc *= 3;
			    }
			    else if (procCount >= 3)
			    {
				    baseCalc *= 2;
			    }

			    // 512 or more graphics memory doubles the score and 128 or less halves it;
			    // anything in between leaves it unchanged.
			    if (graphicsMemorySize >= 512)
			    {
				    baseCalc *= 2;
			    }
			    else if (graphicsMemorySize <= 128)
			    {
				    baseCalc /= 2;
			    }
				// Load estimate from the 3D render size: 1920x1080 gives (2073600 + 120000) *
				// 0.00003 = 65.808.
				var numPrimitives = (Width3d * Height3d + 120000) * 0.00003f;
			    // The entry at index (current level + 1) is the multiplier the score must beat to
			    // climb to the next level, so the array needs an entry for every level up to
			    // Fantastic.
			    var factors = new[] {5f, 30f, 80f, 130f, 200f, 320f};

			    // Example: shader level 50 (3000), 8 cores (9000), 1024 memory (18000) at
			    // 1920x1080. The score beats 30, 80, 130 and 200 times 65.808, but not 320 times
			    // 65.808 (about 21059), so the climb stops one level below the one guarded by 320.
			    while (_optimalQualityLevel < QualityLevel.Fantastic &&
			           baseCalc > numPrimitives * factors[(int)_optimalQualityLevel + 1])
			    {
				    // Increments the nullable enum through an int? cast, since a nullable enum has
				    // no ++ of its own.
				    _optimalQualityLevel = (QualityLevel?)((int?)_optimalQualityLevel + 1);
			    }
		    }
		    catch (Exception e)
		    {
			    Debug.LogException(e);
		    }

		    return _optimalQualityLevel.GetValueOrDefault();
	    }


	    /// <summary>
	    /// An empty string means "not resolved yet", so the getter recomputes on every read until a
	    /// non-empty path is found.
	    /// </summary>
	    static string documentsPath = string.Empty;
	    public static string DocumentsPath
		{
			get
			{
				if(string.IsNullOrEmpty(documentsPath))
				{
					if(Application.platform == RuntimePlatform.IPhonePlayer)
					{
						documentsPath = Application.persistentDataPath;
					}
					else if (Application.platform == RuntimePlatform.Android)
					{
						documentsPath = Application.persistentDataPath;
					}
					else
					{
						try
						{
							// Environment.GetFolderPath returns an empty string when the folder
							// doesn't exist, in which case the lookup repeats on the next read.
							documentsPath = Environment.GetFolderPath (Environment.SpecialFolder.MyDocuments);
						}
						catch
						{
							// Falls back to the folder above Application.dataPath.
							documentsPath = Path.Combine (Application.dataPath, "..");
						}
					}
				}
				return documentsPath;
			}
		}

		/// <summary>
		/// Stores the first camera whose GameObject name matched. It is compared with Unity's
		/// overloaded null check, so a destroyed camera counts as missing and triggers a new
		/// search.
		/// </summary>
		private static Camera _camera3d = null;
		public static Camera Camera3d
		{
			get
			{
				if (_camera3d != null)
					return _camera3d;
				// Scans every active camera on each read until a match is found. A miss returns
				// null without caching, so repeated reads with no matching camera repeat the scan.
				foreach (Camera camera in Object.FindObjectsOfType (typeof(Camera)))
				{
					if ((camera.gameObject.name == "MainCamera") || (camera.gameObject.name == "MainCamera (eye)"))
					{
						_camera3d = camera;
						return _camera3d;
					}
				}
				return null;
			}
		}

		public static bool IsPointVisibleFromCamera(Vector3 point)
		{
			if(Camera3d == null)
				return false;
			// Viewport coordinates run from 0 to 1 across the visible frustum, and z is the
			// distance along the view direction.
			Vector3 pointInViewport = Camera3d.WorldToViewportPoint(point);
			// A negative z means the point is behind the camera, where x and y would still fall in
			// range but mean nothing.
			if (pointInViewport.z < 0) return false;
			bool isVisibleOnX = pointInViewport.x >= 0 && pointInViewport.x <= 1;
			bool isVisibleOnY = pointInViewport.y >= 0 && pointInViewport.y <= 1;
			return isVisibleOnX && isVisibleOnY;
		}

		public static Ray GetRayFromMouse()
		{
			// Uses the mouse position rescaled to the camera's render texture, so the ray matches
			// the texture's pixel grid rather than the window. Camera3d must not be null here.
			return Camera3d.ScreenPointToRay(Camera3dMousePosition);
		}
		
		public static Ray? GetCameraForwardRay()
		{
			// Returns null instead of throwing when no camera has been found.
			if (CameraTransform != null) return new Ray(CameraTransform.position, CameraTransform.forward);
			return null;
		}

		private static Transform _CameraTransform = null;
		public static Transform CameraTransform
		{
			get
			{
				// Caches the transform of the cached camera; it stays null and is retried while no
				// camera is found.
				if (_CameraTransform != null)
					return _CameraTransform;
				if(Camera3d != null)
				{
					_CameraTransform = Camera3d.transform;
					return _CameraTransform;
				}
				return null;
			}
		}

		private static Transform _CameraHead = null;
		public static Transform CameraHead
		{
			get
			{
				if (_CameraHead != null)
					return _CameraHead;
				if(Camera3d != null)
				{
					// The head is the camera's parent, which is null for a root-level camera; in
					// that case the property looks it up again on every read.
					_CameraHead = Camera3d.transform.parent;
					return _CameraHead;
				}
				return null;
			}
		}

		public static bool IsRendering3D
		{
			get
			{
				// False when SceneBuilder has no instance (the null-conditional yields null, which
				// is not equal to false) or when a screenshot exists. Otherwise it follows the
				// camera's enabled flag.
				return (SceneBuilder.Instance?.IsScreenShotExist() == false) && Camera3d.enabled;
			}
		}

		
		public static Vector3 GetDirectionFromCameraToPosition(Vector3 position)
		{
			return position - CameraTransform.position;
		}

		public static bool IsPositionCloseToCamera(Vector3 position)
		{
			// Compares the squared length to 1 to test "within one unit" without a square root.
			return GetDirectionFromCameraToPosition(position).sqrMagnitude < 1;
		}

		//additional stuff, which we want to change only inside current plugin, for example ScreenShot parameters (flip, simple FOV, no SideCar)
		public static void FillCameraTransform(vim.CameraTransform5 data)
		{
			// Reads the live camera pose and the FOV from current settings, then hands them to the
			// overload below. It does nothing when either the target or the camera is missing.
			if (data == null) return;
			var camera = Camera3d;
			if (camera == null) return;
            var t = camera.transform;
            var position = t.position;
			var forward = t.forward;
			var up = t.up;
			var fov = SettingsServiceBase.Instance.CurrentSettings.FOV;
			FillCameraTransform(data, position, forward, up, fov);
		}

		public static void FillCameraTransform(vim.CameraTransform5 data, Vector3 position, Vector3 forward, Vector3 up, float fov)
		{
			if (data == null) return;
			// The position goes through ToVimVector3d while the direction vectors use
			// ToVimVector3.
			data.position = position.ToVimVector3d();
			data.forward = forward.ToVimVector3();
			data.up = up.ToVimVector3();
			data.fov = fov;
		}

		//Model coordinates
		public static void SetCameraTransformation(vim.CameraTransform data)
		{
			if (data == null) return;
			// Converts the model-space vectors to Unity space before passing them to the
			// platform-specific singleton, which applies the camera pose.
			var position = data.Position.toUnity2();
			var forward = data.Forward.toUnity2();
			var up = data.Up.toUnity2();
			
			SingletonShared<IPlatformSpecific>.Instance.SetCameraTransformation(position, forward, up);
		}

		public static event System.Action<Vector3, Vector3, Vector3> OnCameraWasInitialized;
		public static void FireOnCameraWasInitialized(Vector3 position, Vector3 forward, Vector3 up)
		{
			// Raises the event only if there are subscribers; the null-conditional skips the call
			// when there are none.
			OnCameraWasInitialized?.Invoke(position, forward, up);
		}
		
		//Model coordinates
		public static void PrepareCameraForViewer(ref Vector3 forward, ref Vector3 up)
		{
			// When forward points almost straight down (y within 0.001 of -1), both vectors are
			// turned one degree about the axis perpendicular to forward and up, so forward is no
			// longer parallel to the vertical. The check assumes forward is unit length.
			if (Mathf.Abs((forward.y + 1)) < 0.001f)
			{
				var axis = Vector3.Cross(forward, up).normalized;
				var rt = Quaternion.AngleAxis(1  , axis);
				forward = rt * forward;
				up = rt * up;
			}
			else if (Mathf.Abs((forward.y - 1)) < 0.001f)
			{
				var axis = Vector3.Cross(forward, up).normalized;
				var rt = Quaternion.AngleAxis(-1  , axis);
				forward = rt * forward;
				up = rt * up;				
			}
			// Both vectors are normalized on every path, including when no rotation was applied.
			forward.Normalize();
			up.Normalize();
		}

		//Viewer coordinates
		public static void SetCameraTransformation(Vector3 position, Quaternion rt)
		{
			// Rotates the unit basis vectors to get the world forward and up that the platform
			// call expects.
			var forward = rt * Vector3.forward;
			var up = rt * Vector3.up;
			SingletonShared<IPlatformSpecific>.Instance.SetCameraTransformation(position, forward, up);
		}

		/// <summary>
		/// A single instance is reused by every call to rect2rectOffset, so a later call overwrites
		/// the values a caller received earlier.
		/// </summary>
		static RectOffset _tmpRectOffset = new RectOffset();
		public static RectOffset rect2rectOffset(Rect rect)
		{
			// Right and bottom take xMax and yMax, which are coordinates rather than margins:
			// Rect(10,20,100,50) gives left 10, right 110, top 20, bottom 70. The casts truncate
			// fractions.
			_tmpRectOffset.left = (int)rect.xMin;
			_tmpRectOffset.right = (int)rect.xMax;
			_tmpRectOffset.top = (int)rect.yMin;
			_tmpRectOffset.bottom = (int)rect.yMax;
			return _tmpRectOffset;
		}

		public static Camera UICamera
		{
			get
			{
				// Outside VR there is no UI camera, and callers get null.
				if (!VRManagerShared.Active) return null;
				return Camera3d;
				//Workaround
				//Actually we need to use Main Camera
				//But unity overwrites it sometimes
			}
		}

		/// <summary>
		/// Получить ширину для работы в 3д
		/// </summary>
		/// <value>The 3d width.</value>
		public static int Width3d 
		{
			get
			{
				// When the camera renders into a texture, 3D work uses the texture's size instead
				// of the screen's; the Unity bool conversion of Camera3d also treats a destroyed
				// camera as absent.
				return Camera3d && Camera3d.targetTexture ? Camera3d.targetTexture.width :
					NativeScreenWidth;
			}
		}

		/// <summary>
		/// Получить высоту для работы в 3д
		/// </summary>
		/// <value>The 3d height.</value>
		public static int Height3d 
		{
			get
			{
				return Camera3d && Camera3d.targetTexture ? Camera3d.targetTexture.height :
					NativeScreenHeight;
			}
		}

		/// <summary>
		/// Размеры экрана для UI 3.0
		/// </summary>
		/// <value>The size of the ui3 screen.</value>
		public static Vector2 ui3ScreenSize
		{
			get
			{
				return new Vector2(ui3ScreenWidth, ui3ScreenHeight);
			}
		}

		/// <summary>
		/// Ширина для UI 3.0
		/// </summary>
		/// <value>The width of the ui3 screen.</value>
		public static int ui3ScreenWidth
		{
			get
			{
				// Divides native pixels by the DPI scale: a native width of 2880 at scale 2 gives
				// 1440 UI units. Approximately skips the division when the scale is effectively 1.
				if (!Mathf.Approximately (RetinaSupport.uiDPIScale, 1.0f))
					return (int)((float)NativeScreenWidth / RetinaSupport.uiDPIScale);
				else 
					return NativeScreenWidth;
			}
		}

		/// <summary>
		/// Высота для UI 3.0
		/// </summary>
		/// <value>The height of the ui3 screen.</value>
		public static int ui3ScreenHeight
		{
			get
			{
				if (!Mathf.Approximately (RetinaSupport.uiDPIScale, 1.0f))
					return (int)((float)NativeScreenHeight / RetinaSupport.uiDPIScale);
				else 
					return NativeScreenHeight;
			}
		}

		/// <summary>
		/// Прямоугольник экрана для UI 3.0
		/// </summary>
		/// <value>The height of the ui3 screen.</value>
		public static UnityEngine.Rect UI3ScreenRect
		{
			get
			{
				return new UnityEngine.Rect(UnityEngine.Vector2.zero, ui3ScreenSize);
			}
		}

		/// <summary>
		/// Размеры экрана
		/// </summary>
		/// <value>The size of the native screen.</value>
		public static Vector2Int NativeScreenSize
		{
			get
			{
				return new Vector2Int(NativeScreenWidth, NativeScreenHeight);
			}
		}

		//Screen.currentResolution 
		//if full screen - true value
		//if windowed - last used window resolution (In OS X editor it is the same as full screen one).
		public static int NativeScreenWidth
		{
			get
			{
				// Outside the editor, fullscreen mode reports the monitor resolution; otherwise
				// the window size is used.
				if ((UnityEngine.Screen.fullScreen) && (!UnityEngine.Application.isEditor))
				{
					return UnityEngine.Screen.currentResolution.width;
				}
				else
					return UnityEngine.Screen.width;
			}
		}

		public static int NativeScreenHeight
		{
			get
			{
				if ((UnityEngine.Screen.fullScreen) && (!UnityEngine.Application.isEditor))
				{
					return UnityEngine.Screen.currentResolution.height;
				}
				else
					return UnityEngine.Screen.height;
			}
		}

		/// <summary>
		/// Конвертация из поинтов окна/экрана в поинты UI 3.0 с тем же началом координат
		/// </summary>
		/// <param name="mousePos">Mouse position in editor's coordinates (pixels)</param>
		public static Vector2 screen2ui3(Vector3 mousePos)
		{
			// Returns a Vector2, so z is dropped, and y is flipped against the UI height: with
			// ui3ScreenHeight 1080, y 100 becomes 980.
			mousePos.y = ui3ScreenHeight - mousePos.y;
			return mousePos;
		}

		//Инверсия y координаты
		public static Vector2 screen2ui3(this Vector2 mousePos)
		{
			mousePos.y = ui3ScreenHeight - mousePos.y;
			return mousePos;
		}
		
		/// <summary>
		/// Screen pixels with Unity's bottom-left origin, divided by the DPI scale.
		/// </summary>
		public static Vector2 UiMousePosition => AdoptScreenToUI(ScreenMousePosition);

		/// <summary>
		/// The y flip happens in native pixels before scaling: native height 1600, mouse y 400 and
		/// scale 2 give 1200 and then 600.
		/// </summary>
		public static Vector2 Ui3MousePosition => AdoptScreenToUI(Ui3ScreenMousePosition);
		
		public static Vector2 Ui3ScreenMousePosition
		{
			get
			{
				var mousePosition = ScreenMousePosition;
				mousePosition.y = NativeScreenHeight - mousePosition.y;
				return mousePosition;
			}
		}

		public static Vector3 ScreenMousePosition => Input.mousePosition;
		
		/// <summary>
		/// Позиция мыши в системе координат Камер
		/// </summary>
		public static Vector3 Camera3dMousePosition => AdoptScreenToCamera(ScreenMousePosition);

		/// <summary>
		/// Конвертация координат поинта в системе экрана в координаты, заданные относительно экрана, и учитывая разешения камеры
		/// </summary>
		/// <param name="screenPoint"></param>
		/// <returns></returns>
		public static Vector3 AdoptScreenToCamera(Vector3 screenPoint)
		{
			// The Unity bool check on Camera3d avoids touching a missing camera; without a render
			// texture, screen and camera pixels are the same.
			var cam_tx = Camera3d ? Camera3d.targetTexture : null;

			if (cam_tx == null)
				return screenPoint;

			// Example: a 960x540 texture on a 1920x1080 screen gives 0.5 on both axes, so
			// (800,600) maps to (400,300).
			var scale_x = (float)cam_tx.width / NativeScreenWidth;
			var scale_y = (float)cam_tx.height / NativeScreenHeight;

			screenPoint.x *= scale_x;
			screenPoint.y *= scale_y;
			return screenPoint;
		}

		private const float m_FallbackScreenDPI = 96f;

		/// <summary>
		/// Из-за удаленного функционала в новых юнити, дпи может возрващать и 0
		/// </summary>
		public static float dpiNot0 => Screen.dpi != 0 ? Screen.dpi : m_FallbackScreenDPI;

		public static float ui3Scale => RetinaSupport.uiDPIScale;

		public static Vector2 AdoptScreenToUI(this Vector2 point)
		{
			var scale = ui3Scale;
			// The inverse of AdoptUIToScreen; at scale 2, screen point (400,300) becomes UI point
			// (200,150).
			return Mathf.Approximately(scale, 1f) ? point : point / scale;
		}
		public static Vector2 AdoptScreenDeltaToUI(Vector2 delta)
		{
			var scale = ui3Scale;
			return Mathf.Approximately(scale, 1f) ? delta : delta / scale;
		}

		/// <summary>
		/// Конвертация поинтов из системы координат 3д камер в поинты относительно экрана
		/// </summary>
		/// <param name="cameraPoint"></param>
		/// <returns></returns>
		public static Vector2 AdoptCameraToScreen(Vector2 cameraPoint)
		{
			var cam_tx = Camera3d ? Camera3d.targetTexture : null;

			if (cam_tx == null)
				return cameraPoint;

			// The inverse of AdoptScreenToCamera: texture pixels are scaled back up to native
			// pixels.
			var scale_x = (float)NativeScreenWidth / cam_tx.width;
			var scale_y = (float)NativeScreenHeight / cam_tx.height;

			cameraPoint.x *= scale_x;
			cameraPoint.y *= scale_y;
			return cameraPoint;
		}

		/// <summary>
		/// Конвертация поинтов из системы координат камер в UI-поинты
		/// </summary>
		/// <param name="cameraPoint"></param>
		/// <returns></returns>
		public static Vector2 AdoptCameraToUI (Vector2 cameraPoint)
		{
			// Goes through screen pixels first, because the two scalings are independent and each
			// adapter knows only its own.
			return AdoptScreenToUI (AdoptCameraToScreen (cameraPoint));
		}

		/// <summary>
		/// Конвертация поинтов из системы координат UI-поинты в систему координат камер 
		/// </summary>
		/// <param name="point"></param>
		/// <returns></returns>
		public static Vector2 AdoptUIToCamera (this Vector2 point)
		{
			// Reverses AdoptCameraToUI in the opposite order: UI to screen, then screen to camera.
			point = AdoptUIToScreen (point);
			return AdoptScreenToCamera (point);
		}
		
		/// <summary>
		/// Конвертация поинтов из системы координат UI-поинты в систему координат экрана 
		/// </summary>
		/// <param name="point"></param>
		/// <returns></returns>
		public static Vector2 AdoptUIToScreen (this Vector2 point)
		{
			var scale = ui3Scale;
			return Mathf.Approximately (scale, 1.0f) ? 
				point :
				point * scale;
		}

		/// <summary>
		/// Выдает оффсеты от границ экрана для данного объекта , учитывая скачивание ретины
		/// </summary>
		public static RectOffsetStruct GetOffsetsForScreenScaled (this RectTransform transform)
		{
			// The world position is treated as screen pixels and divided by the DPI scale, while
			// rect.size is already in UI units.
			var pos = transform.position.XY() / RetinaSupport.uiDPIScale;
			var size = transform.rect.size;
			// Subtracting pivot times size gives the rect's corner at its minimum x and y.
			var topLeft = pos - transform.pivot * size;
			var topLeftX = Mathf.FloorToInt (topLeft.x);
			var topLeftY = Mathf.FloorToInt (topLeft.y);
			// Example: UI screen 1000x800, scaled position (200,300), size 100x50, pivot
			// (0.5,0.5). The corner is (150,275), rightX is 1000-150-100 = 750 and bottomY is
			// 800-275-50 = 475.
			var bottomY = ui3ScreenHeight - topLeftY - Mathf.FloorToInt (size.y);
			var rightX = ui3ScreenWidth - topLeftX - Mathf.FloorToInt (size.x);

			return new RectOffsetStruct (topLeftX, rightX, bottomY, topLeftY);
		}

		public static bool RectangleContainsScreenPoint (this RectTransform rectTransform, Vector2 screenPoint)
		{
			// Outside VR, Unity's own overlay test is used; in VR the VR manager decides the hit.
			if (!VRManagerShared.Active)
			{
				return RectTransformUtility.RectangleContainsScreenPoint (rectTransform, screenPoint);
			}
			return VRManagerShared.Instance.RectangleContainsScreenPoint (rectTransform, screenPoint);
		}

		/// <summary>
		/// Проверка лежит ли точка uiPoint в границах прямоугольника
		/// </summary>
		/// <param name="rectTransform">rectangle</param>
		/// <param name="uiPoint">ui pointer position</param>
		/// <returns></returns>
		public static bool RectangleContainsUIPoint (this RectTransform rectTransform, Vector2 uiPoint)
		{
			// UI points are scaled up to screen pixels before the containment test.
			return RectangleContainsScreenPoint (rectTransform, AdoptUIToScreen (uiPoint));
		}

		public static bool ScreenPointToLocalPointInRectangle (
			RectTransform rectTransform, 
			Vector2 screenPoint, 
			Camera cam, 
			out Vector2 localPoint)
		{
			if (!VRManagerShared.Active)
			{
				return RectTransformUtility.ScreenPointToLocalPointInRectangle (
					rectTransform, 
					screenPoint, 
					cam, 
					out localPoint);
			}
			// The VR path ignores the camera argument.
			return VRManagerShared.Instance.ScreenPointToLocalPointInRectangle (rectTransform, screenPoint, out localPoint);
		}

		public static bool ScreenPointToLocalPointInRectangle (
			RectTransform rectTransform,
			Vector2 screenPoint,
			out Vector2 localPoint)
		{
			// A null camera makes Unity treat the rect as screen-space overlay on the non-VR path.
			return ScreenPointToLocalPointInRectangle (rectTransform, screenPoint, null, out localPoint);
		}

		/// <summary>
		/// Проверка лежит ли точка screenPoint в одном из прямоугольников
		/// </summary>
		/// <param name="rects">rectangles</param>
		/// <param name="screenPoint">screen pointer position</param>
		/// <returns></returns>
		public static bool ScreenPointIsInAnyRect (IReadOnlyList<RectTransform> rects, Vector2 screenPoint)
		{
			// A null or empty list contains no point, so the result is false.
			if (ListUtil.IsNullOrEmptyRO (rects))
				return false;

			for (var i = 0; i < rects.Count; ++i)
			{
				if (RectangleContainsScreenPoint (rects[i], screenPoint))
					return true;
			}

			return false;
		}

		/// <summary>
		/// Проверка клика во внешую относительно границ элемента область
		/// </summary>
		/// <param name="rect">ui границы элемента</param>
		/// <returns></returns>
		public static bool CheckExternalClick (RectTransform rect)
		{
			// True only on the frame when the left or right button goes down, and never on a frame
			// when the middle button also goes down.
			if ((!Input.GetMouseButtonDown (0) && !Input.GetMouseButtonDown (1)) || Input.GetMouseButtonDown (2))
				return false;

			// Input.mousePosition is converted implicitly to Vector2, so its z is dropped.
			return !RectangleContainsScreenPoint (rect, Input.mousePosition);
		}

		/// <summary>
		/// Проверка клика во внешую относительно границ элементов область
		/// </summary>
		/// <param name="rects">ui границы элементов</param>
		/// <returns></returns>
		public static bool CheckExternalClick (IReadOnlyList<RectTransform> rects)
		{
			if ((!Input.GetMouseButtonDown (0) && !Input.GetMouseButtonDown (1)) || Input.GetMouseButtonDown (2))
				return false;

			return !ScreenPointIsInAnyRect (rects, Input.mousePosition);
		}

		//Возвращает размер всего экрана из общего размера (5.0 координаты) за вычетом отступов от краёв
		public static Rect GetScreenWithMarginsApplied(this RectOffset margins)
		{
			// A null argument is logged and replaced by an empty offset, so the whole UI screen is
			// returned.
			if (margins == null)
			{
				margins = new RectOffset();
				Debug.LogError ("Error: margins is null");
			}
			
			// RectOffset.Remove shrinks this rect by the margins on each side.
			var size = new Rect(0, 0, ui3ScreenWidth, ui3ScreenHeight);
			return margins.Remove(size);
		}
		
		//Возвращает размер всего экрана из общего размера (4.6 координаты) за вычетом отступов от краёв
		public static Rect GetScreenWithMarginsApplied5(RectOffset margins)
		{
			if (margins == null)
			{
				margins = new RectOffset();
				Debug.LogError ("Error: margins is null");
			}
			// The origin sits at the left and bottom margins: UI screen 1000x800 with left 10,
			// right 20, top 30 and bottom 40 gives Rect(10,40,970,730).
			return new Rect (margins.left, margins.bottom, ui3ScreenWidth - margins.left - margins.right,
				ui3ScreenHeight - margins.bottom - margins.top);
		}
		
		/// <summary>
		/// In editor: old style raycast from main camera
		/// In plugins: old style raycast from main Camera and it must share results with old Vision/Vimsense raycastings - need to merge with new algo
		/// </summary>
		/// <param name="ray"></param>
		/// <param name="hitPoint"></param>
		/// <param name="distance"></param>
		/// <param name="layerMask"></param>
		public static bool Raycast (Ray ray, out Vector3 hitPoint, float distance, int layerMask, bool ignoreTransparent = true, bool ignoreClipping = false)
		{
			// Discards the normal and backface outputs of the full overload.
			return Raycast (ray, out hitPoint, out _, out _, distance, layerMask, ignoreTransparent, ignoreClipping);
		}

		public static bool Raycast (Ray ray, out Vector3 hitPoint, out Vector3 normal, out bool backface, float distance, int layerMask, bool ignoreTransparent, bool ignoreClipping = false)
		{
			// Outputs are cleared first so a miss returns zero vectors and no backface.
			hitPoint = Vector3.zero;
			normal = Vector3.zero;
			backface = false;
			var hit_detected = false;
			if(SceneBuilder.Instance != null)
			{
				// The SceneBuilder path receives a fixed true flag alongside the caller's
				// transparency and clipping options, and supplies backface information.
				hit_detected = SceneBuilder.Instance.Raycast(ray, out var hit, distance, layerMask, true, ignoreTransparent, ignoreClipping);
				hitPoint = hit.point;
				normal = hit.normal;
				backface = hit.backface;
			}
			else 
			{
				hit_detected = Physics.Raycast(ray, out var hit, distance, layerMask);
				// If the nearest physics hit is the object named "InteractiveCamera", the cast
				// restarts 0.1 past that hit with the remaining distance. A hit at 3 with distance
				// 10 restarts at 3.1 with range 6.9.
				if(hit_detected && "InteractiveCamera".Equals(hit.transform.gameObject.name))
				{
					// skip interactive box
					var dc = hit.distance + 0.1f;
					var ray_correcting = ray;
					ray_correcting.origin = ray.GetPoint(dc);
					hit_detected = Physics.Raycast(ray_correcting, out hit, distance - dc, layerMask);
					// Only one object is skipped; hitting the same name again counts as no hit.
					if(hit_detected && "InteractiveCamera".Equals(hit.transform.gameObject.name))
					{
						hit_detected = false;
					}
				}
				// On a miss, the default RaycastHit fields are copied, so the outputs are zero.
				hitPoint = hit.point;
				normal = hit.normal;
			}
			return hit_detected;
		}

		public static bool Raycast (Ray ray, out RaycastHit hit, bool ignoreTransparent)
		{
			var hit_detected = false;

			// Starts from a default hit, so on the SceneBuilder path every field except point and
			// distance stays at its default.
			hit = default;

			if(SceneBuilder.Instance != null)
			{
				hit_detected = SceneBuilder.Instance.Raycast(ray, out var hitothel, ignoreTransparent);
				hit.point = hitothel.point;
				hit.distance = hitothel.distance;
			}
			else 
			{
				// This overload has unlimited range and uses the default layer mask, and it
				// returns the full RaycastHit from physics.
				hit_detected = Physics.Raycast(ray, out hit);
				if(hit_detected && "InteractiveCamera".Equals(hit.transform.gameObject.name))
				{
					// skip interactive box
					var dc = hit.distance + 0.1f;
					var ray_correcting = ray;
					ray_correcting.origin = ray.GetPoint(dc);
					ray_correcting.direction = ray.direction;
					hit_detected = Physics.Raycast(ray_correcting, out hit);
					if(hit_detected && "InteractiveCamera".Equals(hit.transform.gameObject.name))
					{
						hit_detected = false;
					}
				}
			}
			return hit_detected;
		}

		/// <summary>
		/// Кроссплатформенная обертка для открытия URL
		/// </summary>
		/// <param name="url">Url.</param>
		public static bool OpenURL(this string url)
		{
			try
			{
				// Returns false only if Application.OpenURL throws; the URL is logged only after a
				// successful call.
				Application.OpenURL(url);
				Debug.Log("Opening url: " + url);
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// False when no settings service exists, so text is left unconverted.
		/// </summary>
		public static bool IsRTLEnabled => SettingsServiceBase.Instance != null && SettingsServiceBase.Instance.CurrentSettings.IsRTLEnabled;

		public static string RTLConvert(this string value)
		{
			if(string.IsNullOrEmpty(value))
				return value;
			if(!IsRTLEnabled)
				return value;
			// Empty and null input, and a disabled RTL setting, return the value untouched before
			// this conversion.
			value = RTLService.Convert(value, NumberFormat.Input, ConvertDirection.Unity);
			return value;
		}

		public static string RTLConvert(this string value, float width, UnityFontInfo fontInfo = null, bool forceConversion = false)
		{
			if(string.IsNullOrEmpty(value))
				return value;
			// forceConversion converts even when RTL is disabled in settings.
			if(!forceConversion && !IsRTLEnabled)
				return value;

			var wrapCorrection = GetWrapCorrection(fontInfo);
            // The wrap width is widened by a small correction before wrapping, and the wrapped
            // result is then cleaned by RemoveUnnecessaryWrap.
            value = RTLService.ConvertWordWrap(value, width + wrapCorrection, fontInfo, NumberFormat.Input, ConvertDirection.Unity);
			value = RemoveUnnecessaryWrap(value);
			return value;
		}
        
		/// <summary>
		/// fontInfo is not read; the correction depends only on whether the UI scale is above 1 (5)
		/// or not (4).
		/// </summary>
		private static float GetWrapCorrection(UnityFontInfo fontInfo)
		{
			float retinaCorrection;
            if (ui3Scale > 1)
                retinaCorrection = 5;
			else
                retinaCorrection = 4;

			return retinaCorrection;
		}

		/// <summary>
		/// A single shared buffer, so calls to RemoveUnnecessaryWrap must not overlap.
		/// </summary>
		static readonly StringBuilder visualTextBuffer = new StringBuilder(2048);

		private static string RemoveUnnecessaryWrap(string text)
		{
			if (string.IsNullOrEmpty(text) )
			{
				return text;
			}

			visualTextBuffer.Length = 0;
			visualTextBuffer.Append(text);
			// Example: "ab \ncd\r\n" becomes "ab \ncd\n", then "ab\ncd\n", and finally "ab\ncd".
			// Two spaces before a newline lose only one, and only one trailing newline is removed.
			visualTextBuffer.Replace("\r", string.Empty);
			visualTextBuffer.Replace(" \n", "\n");
			if (visualTextBuffer.Length > 0)
			{
				var lastIndex = visualTextBuffer.Length - 1;
				if (visualTextBuffer[lastIndex] == '\n')
				{
					visualTextBuffer.Length -= 1;
				}
			}
			
			return visualTextBuffer.ToString();
		}
		
		const string sunName = "Sun";
		private static Light _sun;

		/// <summary>
		/// Получаем нужный источник света.
		/// Если его еще нет, то создаем и возвращаем
		/// </summary>
		/// <value>The light.</value>
		public static Light Sun
		{
			get
			{
				if(_sun != null)
					return _sun;
				// Looks for an existing object named "Sun" first. If none exists and there is no
				// scene root, it returns null without creating one.
				var sun = GameObject.Find (sunName);
				if (sun == null)
				{
					if (Scene.vimRoot == null)
						return null;
					// The new object gets a Light component and is parented under the scene root.
					sun = new GameObject (sunName, typeof (Light))
					{
						transform = 
						{
							parent = Scene.vimRoot.transform
						}
					};
				}
				// A found object without a Light yields null, and the lookup repeats on the next
				// read.
				_sun = sun.GetComponent<Light>();
				return _sun;
			}	
		}

		public static void Destroy (Object obj)
		{
			Object.Destroy (obj);
		}

		/// <summary>
		/// Полный путь до объекта в дереве сцены
		/// </summary>
		public static string FullName(this Component element)
		{
			return UnityEngine.EventSystems.UIHelper.FullName (element);
		}

		public static string FullName(this Transform element)
		{
			return UnityEngine.EventSystems.UIHelper.FullName (element);
		}

		public static Color WithAlpha(this Color color, float alpha)
		{
			return new Color(color.r, color.g, color.b, alpha);
		}

		public static Color Darker(this Color color, float darknessPercentage)
		{
			// Scales RGB by one minus the percentage: 0.2 keeps 80% of each channel, and alpha is
			// unchanged.
			float tr = 1f - darknessPercentage;
			return new Color(color.r * tr, color.g * tr, color.b * tr, color.a);
		}
		
		public static Color Lighter(this Color color, float lightness)
		{
			float tr = 1f + lightness;
			// Each channel is capped at 1: (0.5,0.8,0.2) with lightness 0.5 becomes (0.75,1,0.3).
			return new Color(Mathf.Min(color.r * tr, 1f),Mathf.Min(color.g * tr, 1f), Mathf.Min(color.b * tr, 1f), color.a);
		}
		

		public static Color32 abgr2color(int color)
		{
			// Byte order from high to low is alpha, blue, green, red: 0x80FF0000 gives alpha 0x80,
			// blue 0xFF and zero red and green.
			byte a = (byte)((color >> 24) & 0xff);
			byte b = (byte)((color >> 16) & 0xff);
			byte g = (byte)((color >> 8) & 0xff);
			byte r = (byte)(color & 0xff);
			return new Color32(r, g, b, a);
		}

		/// <summary>
		/// The cast to uint keeps the bit pattern, so negative ints with alpha of 0x80 or more
		/// decode correctly.
		/// </summary>
		public static Color32 argb2color(this int color) => argb2color((uint)color);

		public static Color32 argb2color(uint color)
		{
			byte a = (byte)((color >> 24) & 0xff);
			byte r = (byte)((color >> 16) & 0xff);
			byte g = (byte)((color >> 8) & 0xff);
			byte b = (byte)(color & 0xff);
			return new Color32(r, g, b, a);
		}

		public static int abgr2argb(int c)
		{
			byte r = (byte)(c & 0xff);
			byte g = (byte)((c >> 8) & 0xff);
			byte b = (byte)((c >> 16) & 0xff);
			byte a = (byte)((c >> 24) & 0xff);
			// Keeps alpha and green in place and swaps the red and blue bytes.
			return (b | (g << 8) | (r << 16) | (a << 24));
		}

		public static int color2int(Color32 color)
		{
			// The bytes are promoted to int before shifting, so any alpha of 128 or more produces
			// a negative result.
			return color.a << 24 | color.r << 16 | color.g << 8 | color.b;
		}

		public static int rgb2int(float r, float g, float b) => argb2int(1.0f, r, g, b);

		public static int argb2int(float a, float r, float g, float b)
		{
			// Channels are expected to lie in 0..1 and are truncated: 0.5 gives 127. Values above
			// 1 spill into the neighbouring byte.
			return (int)(a * 255) << 24 | (int)(r * 255) << 16 | (int)(g * 255) << 8 | (int)(b * 255);
		}

		public static uint rgb2uint(float r, float g, float b) => argb2uint(1.0f, r, g, b);

		/// <summary>
		/// The uint cast preserves the bits, so opaque colours come out as large positive values.
		/// </summary>
		public static uint argb2uint(float a, float r, float g, float b) => (uint)argb2int(a, r, g, b);

		public static string CopyDirectory (string sourceDirName, string destDirName, bool copySubDirs, int indentCount = 0)
		{
			// On iOS a missing source returns a message instead of throwing; every other platform
			// gets a DirectoryNotFoundException.
			var dir = new DirectoryInfo(sourceDirName);

			if (!dir.Exists)
			{
				if (Application.platform == RuntimePlatform.IPhonePlayer)
				{
					return "Source directory does not exist or could not be found: " + sourceDirName;
				}
				throw new DirectoryNotFoundException ("Source directory does not exist or could not be found: "
					+ sourceDirName);
			}

			// If the destination directory doesn't exist, create it.
			if (!Directory.Exists (destDirName))
			{
				Directory.CreateDirectory (destDirName);
			}

			var indent = new string(' ', indentCount);
			var info = string.Format("{0}[{1}]", indent, destDirName);
			// Get the file contents of the directory to copy.
			var files = dir.GetFiles ();
			foreach (var file in files)
			{
				var temppath = Path.Combine (destDirName, file.Name);
				// Existing files in the destination are overwritten.
				file.CopyTo (temppath, true);
				info += string.Format("\n{0}  ./{1}", indent, file.Name);
			}

			// If copying subdirectories, copy them and their contents to new location. 
			if (copySubDirs)
			{
				var dirs = dir.GetDirectories ();
				foreach (var subdir in dirs)
				{
					var temppath = Path.Combine (destDirName, subdir.Name);
					// The recursion adds two spaces of indent per level, so the returned text
					// lists each destination folder in brackets followed by its files.
					info += "\n" + CopyDirectory (subdir.FullName, temppath, copySubDirs, indentCount + 2);
				}
			}
			return info;
		}

		public static void ViewHelp ()
		{
			OpenURL ("https://help.docs.example");
			// Records a statistic after opening the help page, whether or not the open succeeded.
			Statistics.AddStat<StatisticEvents.OpenLinkHelpCenterStatEvent>();
		}

		public static void ViewRed ()
		{
			OpenURL ("https://academy.training.example/learn");
			// Opens the training link and records its own statistic event.
			Statistics.AddStat<StatisticEvents.OpenLinkRedAcademyStatEvent> ();
		}

		public static void ViewLogs ()
		{
			try
			{
				(var logPath, var process) = GetLogEnvironment();

				Debug.Log ("open logs: " + logPath + ", process: " + process);
				Debug.Log(string.Format("dir exist: {0}, file exist: {1}", Directory.Exists(logPath),
					File.Exists(logPath)));

				// On Android the log folder is opened through the current activity's
				// OpenFolderNative method; the process name is only logged.
				if (Application.platform == RuntimePlatform.Android)
				{
					using (AndroidJavaClass jc = new AndroidJavaClass("com.unity3d.player.UnityPlayer"))
					{
						var currentActivity = jc.GetStatic<AndroidJavaObject>("currentActivity");
						currentActivity.Call("OpenFolderNative", logPath);	
					}
				}
				else if (!string.IsNullOrEmpty(logPath))
				{
					// On other platforms an empty path means nothing is opened.
					Application.OpenURL("file://" + logPath);
				}
			}
			catch (Win32Exception e)
			{
				// HACK: https://connect.microsoft.com/VisualStudio/feedback/details/1332049
				// Just ignore the error for now.
				e.HelpLink = string.Empty;
			}
			catch(Exception e)
			{
				Debug.LogException(e);
			}
		}

		private static (string logPath, string process) GetLogEnvironment()
		{
			switch (Application.platform)
			{
				case RuntimePlatform.WindowsEditor:
				case RuntimePlatform.WindowsPlayer:
				{
					// Windows gets its log folder path from ralveto.Utils; the process value is
					// not used to open anything.
					return (ralveto.Utils.MakeLogDirPath(), "explorer.exe");
				}
				case RuntimePlatform.Android:
				{
					// On Android the folder holding the current log file is used.
					return (Path.GetDirectoryName(ralveto.Utils.LogHelper.LogFilePath), "open");
				}
				case RuntimePlatform.OSXPlayer:
				case RuntimePlatform.OSXEditor:
				{
					return ("~/Library/Logs/Daltalia/Beldelin/", "open");
				}
				default:
					// Unlisted platforms get empty strings, which ViewLogs treats as nothing to
					// open.
					return (string.Empty, string.Empty);
			}
		}

		public static bool TouchablePlatform
		{
			get
			{
				// On Windows, touch support comes from the platform-specific singleton; elsewhere
				// from Unity's touchSupported.
				return (Application.platform == RuntimePlatform.WindowsPlayer ||
				        Application.platform == RuntimePlatform.WindowsEditor) ? 
					SingletonShared<IPlatformSpecific>.Instance.IsWin7TouchExist() : Input.touchSupported;
			}
		}

		public static Vector2? GetTouchPos()
		{
			// Null when there are no touches, so callers can tell "no touch" from a touch at the
			// origin.
			return Input.touchCount > 0 ? GetTouchesCenter() : (Vector2?)null;
		}
		
		public static Vector2 GetTouchesCenter()
		{
			var retval = Vector2.zero;
			if (Input.touchCount > 0)
			{
				for (int i = 0; i < Input.touchCount; i++)
				{
					// Averages all touch positions: touches at (100,100) and (300,200) give
					// (200,150).
					retval += Input.GetTouch(i).position;
				}
				retval /= Input.touchCount;
			}
			return retval;
		}

		/// <summary>
		/// Multiplies the first three columns by x, y and z, which equals m times a diagonal scale
		/// matrix; the translation column and the bottom row are copied unchanged.
		/// </summary>
		public static Matrix4x4 MakeRotationScaled(this Matrix4x4 m, Vector3 scale)
		{
			Matrix4x4 scaled = new Matrix4x4();
			scaled.m00 = m.m00 * scale.x; scaled.m01 = m.m01 * scale.y; scaled.m02 = m.m02 * scale.z; scaled.m03 = m.m03;
			scaled.m10 = m.m10 * scale.x; scaled.m11 = m.m11 * scale.y; scaled.m12 = m.m12 * scale.z; scaled.m13 = m.m13;
			scaled.m20 = m.m20 * scale.x; scaled.m21 = m.m21 * scale.y; scaled.m22 = m.m22 * scale.z; scaled.m23 = m.m23;
			scaled.m30 = m.m30;           scaled.m31 = m.m31;           scaled.m32 = m.m32;           scaled.m33 = m.m33;
			return scaled;
		}
		
		public static void LogAppStart ()
		{
			// Logs only in play mode.
			if(Application.isPlaying)
			{
				Log.Write(string.Format("renderer parameters:\r\n" +
				"    resolution: {0}\r\n" +
				"    screen: {1} x {2}\r\n" +
				"    dpi: {3}\r\n" +
					"    fullscreen: {4}\r\n" +
					"    fullScreenMode: {5}\r\n" +
				"    aux.UnityHelpers.NativeScreen: {6} x {7}\r\n" +
				"    _____ graphics\r\n" +
				"    API: {8}\r\n" +
				"    Target frame rate: {9}",
					Screen.currentResolution,
					Screen.width, Screen.height,
					Screen.dpi,
					Screen.fullScreen,
					Screen.fullScreenMode,
					NativeScreenWidth, NativeScreenHeight,
					SystemInfo.graphicsDeviceVersion,
					Application.targetFrameRate)
				); 

				// The value written for UNITY_UV_STARTS_AT_TOP is always false.
				var started = false;
				Log.Write(string.Format("UNITY_UV_STARTS_AT_TOP: {0}", started));
			}
		}
    }
}
