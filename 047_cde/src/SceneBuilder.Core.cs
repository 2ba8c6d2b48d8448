// Written from its callers: the state SceneBuilder's partials share (no file of the tree declares it).
// Types come from the nested types the partials declare (ThreadData, EnvData, Strategy, UpdateData,
// ScreenShot, RenderList, RayCast, TreeModelScene, ...); values from how the callers use them.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using UnityEngine;
using ralveto;
using static ralveto.Project.Props5;

public sealed partial class SceneBuilder
{
    // The live builder: set by the constructor path (THIS = this), cleared on destroy.
    private static SceneBuilder THIS;

    // Worker thread, its environment snapshot and the memory strategy.
    private ThreadData thread;
    private EnvData env;
    private Strategy strategy;
    private UpdateData update;
    private ScreenShot screenShot;
    private RenderList renderList;
    private RayCast rayCast = new RayCast();
    private TreeModelScene treeModelSceneImpl;
    private CycleList<FragmentLoad> worksList;
    private FileMapManager fileMapManager = new FileMapManager();
    internal static int loadUnloadCounter;
    private int workExecCounter;
    private int isRenderAll;
    private bool _applicationPaused;
    private static bool performanceQualityChanged;
    private static bool strategy_cyclebuf_inited;
    private static long allowedMemoryConsumptionMin;
    private static long allowedMemoryConsumptionMax;

    // Model content loaded from the project.
    private List<Cad> cads = new List<Cad>();
    private List<InstanceCadPart> instanceCadParts = new List<InstanceCadPart>();
    private readonly List<LevelMem> levels = new List<LevelMem>();
    private readonly List<GridMem> grids = new List<GridMem>();
    private readonly Dictionary<EntityID, ReadOnlyCollection<LevelMem>> linkToLevelsMap = new Dictionary<EntityID, ReadOnlyCollection<LevelMem>>();
    private readonly Dictionary<EntityID, ReadOnlyCollection<GridMem>> linkToGridsMap = new Dictionary<EntityID, ReadOnlyCollection<GridMem>>();
    private List<GridIntersection> projectGridsIntersectionCache;
    private global::project.settings.GridModels projectGridModelsCache;

    private readonly List<RoomData> rooms = new List<RoomData>();
    private readonly List<RoomData> areas = new List<RoomData>();
    private readonly List<RoomData> spaces = new List<RoomData>();
    private readonly Dictionary<EntityID, IReadOnlyList<RoomData>> linkToRoomsMap = new Dictionary<EntityID, IReadOnlyList<RoomData>>();
    private readonly Dictionary<EntityID, IReadOnlyList<RoomData>> linkToAreasMap = new Dictionary<EntityID, IReadOnlyList<RoomData>>();
    private readonly Dictionary<EntityID, IReadOnlyList<RoomData>> linkToSpacesMap = new Dictionary<EntityID, IReadOnlyList<RoomData>>();
    private readonly Dictionary<LevelMem, IReadOnlyList<RoomData>> levelToRoomsMap = new Dictionary<LevelMem, IReadOnlyList<RoomData>>();
    private readonly Dictionary<LevelMem, IReadOnlyList<RoomData>> levelToAreasMap = new Dictionary<LevelMem, IReadOnlyList<RoomData>>();
    private readonly Dictionary<LevelMem, IReadOnlyList<RoomData>> levelToSpacesMap = new Dictionary<LevelMem, IReadOnlyList<RoomData>>();
    private readonly Dictionary<ObjID, EntityID> objToEntityRoomMap = new Dictionary<ObjID, EntityID>();
    private readonly Dictionary<ObjID, EntityID> objToEntityAreaMap = new Dictionary<ObjID, EntityID>();
    private readonly Dictionary<ObjID, EntityID> objToEntitySpaceMap = new Dictionary<ObjID, EntityID>();
    private readonly Dictionary<EntityID, RoomData> entityToRoomMap = new Dictionary<EntityID, RoomData>();
    private readonly Dictionary<EntityID, RoomData> entityToAreaMap = new Dictionary<EntityID, RoomData>();
    private readonly Dictionary<EntityID, RoomData> entityToSpaceMap = new Dictionary<EntityID, RoomData>();

    private readonly List<ZoneData> zones = new List<ZoneData>();
    private readonly Dictionary<ObjID, EntityID> objToEntityZoneMap = new Dictionary<ObjID, EntityID>();
    private readonly Dictionary<EntityID, ZoneData> entityToZoneMap = new Dictionary<EntityID, ZoneData>();
    private ralveto.Project.Props5.Search.SetRef zonesSearchSetRef;
    private ralveto.Project.Props5.Search.SetRef zonesSearchSetRefEror;
    private int zonesCacheSearchSetsApiChangesCounter;

    // Visual state collected between frames.
    private ChangedVisualState changedVisualStateCache;
    private int changedVisualStateCacheLockCounter;
    private readonly Dictionary<ObjID, TestFitObject> testFitObjects = new Dictionary<ObjID, TestFitObject>();
    // Test fit (SceneBuilder.TestFitAndPartStates.cs): the moved entities' container and the show/exist flags.
    private ITestFitData testFitData;
    private bool isShowTestFit = true;
    private bool isExistTestFit;
    private bool sceneAabbValid;

    // Rendering.
    private MaterialPropertyBlock tmpPropertyBlock = new MaterialPropertyBlock();
    private bool cachedColorCoding;
    private Color32 lastColorCoding;
    private float lastAlphaBlending;
    private float clippingHighlightThickness;
    private bool _clipping;
    private Plane _clippingPlane;
    private Transform _cameraTransform;
    private UnityStandardAssets.ImageEffects.EdgeDetectEffectNormals edgeEffect;
    private bool lastEdgeEffect;
    private Plane[] prevFrustumPlanes;
    private weather.Sun sunSettings;
    private Light sun;
    private const string sunName = "Sun";

    // Screenshots made at a requested size, numbered in the working folder.
    private bool doMakeBigScreenshot;
    internal static int bigScreenshotWidth = 3840;
    internal static int bigScreenshotHeight = 2160;
    internal static int bigScreenshotCounter;

    // Free lists of fragment buffers and combine slots, each under its own lock.
    private readonly object fragmentBufLock = new object();
    private Fragment.Buf fragmentBufFree;
    private readonly object fragmentCombineLock = new object();
    private FragmentCombine fragmentCombineFree;

    // Native intersect arguments, pinned once.
    private static GCHandle _intersectHandle;
    private static bool _intersectHandleInited;

    // Work buffers of the nearest-segment search.
    private static TriangleVertices cur_triangle_for_nearestSegment;

    // Fixed limits.
    private const float ZERO_TOLERANCE = 1e-06f;
    private const double MAX_SCENE_RAD = 100000.0;
    // 16-bit index buffers of the combined meshes.
    private const int MaxCombineVertixesCount = 65535;
    private const int MaxCombineIndexesCount = MaxCombineVertixesCount * 3;
    // "All memory" request in MB; also the full 16-bit range the point cloud intensity maps from.
    private const int MEMORY_ALL = 65536;
    // Reserve kept free (MB, files) for a new issue.
    private const int MEMORY_FOR_NEW_ISSUE_MB = 20;

    // Topology of a fragment's index data, as stored in the file.
    public enum CPTopology
    {
        TRIANGLE = 0,
        LINE_SERIES = 1,
        LINE_STRIP = 2,
    }

    // Handles passed to the native side: a normal handle (the native stand-in reads the target back).
    internal static GCHandle GCHandleAlloc(object o) => GCHandle.Alloc(o);
    internal static IntPtr GCHandleAddr(GCHandle h) => GCHandle.ToIntPtr(h);

    // Load/unload steps: reports the step's progress and stops at a user cancel (the result says so).
    private static bool IsLoadUnloadAborted(float progressValue, ref LoadUnloadProgress progress)
    {
        progress.pr?.Report(default(vim.AppOp.ProgressReporterCmd).SetProgress(progressValue));
        if (progress.ctx.CancellationToken.IsCancellationRequested)
        {
            progress.resInfo = amazon.lib.ResultInfo.UserCancel;
            return true;
        }
        return !progress.resInfo.IsOk;
    }

    // Material property ids of the scene shaders.
    private static class ShaderProperty
    {
        public static readonly int _Color = Shader.PropertyToID("_Color");
        public static readonly int _Color_Main = Shader.PropertyToID("_Color_Main");
        public static readonly int _Color_None = Shader.PropertyToID("_Color_None");
        public static readonly int _Color_Select = Shader.PropertyToID("_Color_Select");
        public static readonly int _Color_Transparency = Shader.PropertyToID("_Color_Transparency");
    }

    private partial class TreeModelScene
    {
        // mergeVisualOperations' comparer: are the cached and the requested operations of these kinds
        // the same (kind, selection and, with checkColor, colour)? The walk itself is CompareVisualOperations.
        private bool SelectedStatesComparer(HashSet<VisualOperationEnum> VOs, bool checkColor)
        {
            var context = new MergeContext { model = this };
            return CompareVisualOperations(VOs, checkColor, ref context);
        }
    }

    public partial class TreeModelCancelToken
    {
        // Thrown inside a tree-model operation when its cancel was requested; the operation turns it into UserCancel.
        public class CancelException : OperationCanceledException
        {
        }

        // A cancel request reaches only the operation this token was given to (RequestCancel checks busy_count).
        public void throwIfCancel()
        {
            var model = THIS?.treeModelSceneImpl;
            if (model != null && model.IsCancelRequested)
                throw new CancelException();
        }
    }

    // Arguments handed to the native loader through a GC handle; the native side fills or reads the arrays.
    private class LoadFragmentArgs
    {
        public Vector3[] vertices;
        public int[] indexes;
        public Color32[] colors;
        public Vector2[] uvs1;
        public Vector2[] uvs2;
        public Vector3[] normals;
        public Vector4[] tangents;
        public IntPtr pVertices;
        public IntPtr pNormals;
        public int vertices_offset;
        public int vertices_count;
        public int indexes_offset;
        public int indexes_count;
    }

    private class LoadTextureArgs
    {
        public byte[] buf;
    }

    // What the scene asks the test-fit container (044's TestFit.TestFitData) about moved entities.
    public interface ITestFitData
    {
        bool GetMatrix(EntityID entity, out Matrix4x4 matrix);
        bool GetTestFitRenderData(EntityID entity, int visible_color, out Matrix4x4 matrix, out int transformed_visible_color);
        bool IsExist(EntityID entity);
    }

    // A removed test-fit entity and the entity that takes its place (its parent), if any.
    public struct ResetTestFitArg
    {
        public EntityID exist;
        public EntityID? target;
    }

    // The native renderer library (StreamVIM): declarations of the calls the partials make.
    private const string StreamVIMLib = "StreamVIM";
    [DllImport(StreamVIMLib)] private static extern void SceneBuilder_CancelTextures();
    [DllImport(StreamVIMLib)] private static extern bool SceneBuilder_CycleBuf_AllocFragmentBuf(IntPtr setSizeArgs, IntPtr selectArgs);
    [DllImport(StreamVIMLib)] private static extern bool SceneBuilder_CycleBuf_AllocTextureBuf(int size, IntPtr selectArgs);
    [DllImport(StreamVIMLib)] private static extern void SceneBuilder_CycleBuf_FreeFragmentBuf(IntPtr freeArgs);
    [DllImport(StreamVIMLib)] private static extern void SceneBuilder_CycleBuf_FreeTextureBuf(IntPtr loadArgs);
    [DllImport(StreamVIMLib)] internal static extern void SceneBuilder_CycleBuf_Info(ref int all_used, ref int count_used, ref int all_free, ref int max_free);
    [DllImport(StreamVIMLib)] internal static extern void SceneBuilder_CycleBuf_Init(IntPtr args);
    [DllImport(StreamVIMLib)] internal static extern void SceneBuilder_CycleBuf_Reset();
    [DllImport(StreamVIMLib)] private static extern void SceneBuilder_DeleteTexture(IntPtr native);
    [DllImport(StreamVIMLib)] private static extern AnsferNativeTexture SceneBuilder_GetAnsferTexture(ref int index, ref IntPtr native, ref int errorCode);
    [DllImport(StreamVIMLib)] private static extern SupportedTextureFormat SceneBuilder_GetSupportedTextureFormat();
    [DllImport(StreamVIMLib)] private static extern float SceneBuilder_GetFragmentTriangle(IntPtr args);
    [DllImport(StreamVIMLib)] private static extern float SceneBuilder_IntersectFragment(IntPtr args);
    [DllImport(StreamVIMLib)] internal static extern float SceneBuilder_IntersectPointCloudFragment(IntPtr args);
    [DllImport(StreamVIMLib)] private static extern bool SceneBuilder_NearestFragment(IntPtr args);
    [DllImport(StreamVIMLib)] private static extern bool SceneBuilder_LoadFragment(IntPtr basePtr, long offset, int lenght, IntPtr args, int format);
    [DllImport(StreamVIMLib)] private static extern bool SceneBuilder_LoadPointCloudFragment(IntPtr basePtr, long offset, IntPtr args);
    [DllImport(StreamVIMLib)] private static extern bool SceneBuilder_LoadTexture(IntPtr fileHandle, long offset, int lenght, IntPtr args);
    [DllImport(StreamVIMLib)] private static extern void SceneBuilder_RequestTexture(int nativeIndex, IntPtr args);
    [DllImport(StreamVIMLib)] private static extern IntPtr SceneBuilder3_FileMap_New();
    [DllImport(StreamVIMLib)] private static extern void SceneBuilder3_FileMap_Delete(IntPtr fileMap);
    [DllImport(StreamVIMLib, CharSet = CharSet.Unicode)] private static extern IntPtr SceneBuilder3_FileMap_Map(IntPtr fileMap, IntPtr fileHandle, long offset, long lenght, ref uint baseOffset, string nameOfMappingObject);
    [DllImport(StreamVIMLib)] private static extern void SceneBuilder3_FileMap_UnMap(IntPtr fileMap);
    [DllImport(StreamVIMLib)] private static extern void SceneBuilder3_FileMap_UnMap_Read(IntPtr basePtr, long offset, IntPtr to, int lenght);
}
