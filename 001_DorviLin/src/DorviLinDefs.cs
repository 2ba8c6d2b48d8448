using static DorviLin.RPC;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using vim;

namespace DorviLin
{
    public enum AppType
    {
        /// <summary>
        /// This is the only negative value, and Share starts the range at 0.
        /// </summary>
        Unknown = -1,

        Share = 0,
        ShareGUI = 1,
        Console = 2,
        Editor = 3,
        Viewer = 4,
        Revit = 5,
        Autocad = 6,
        Navisworks = 7,
        NavisworksClashes = 8,
        Archicad = 9,
        Sketchup = 10,
        ImportFBX = 11,
        ImportIFC = 12,
        Rhino = 13,
        WelraRio = 14,
        Tekla = 15,
        TeklaStructures = Tekla, // the Tekla plug-in's (012) name
        ExportIFC = 16,
        ImportOBJ = 17,
        Inventor = 18,
        VectorWorks = 19,
        Bentley = 20,
        ImportRVM = 21,
        Import12d = 22,
        ImportSVF = 23,
        ExportToIfcSettings = 24,
        ImportGLTF = 25,
        Plant3D = 26,
        SchedulerService = 27,
        SchedulerGui = 28,
        SchedulerWebConnector = 29,
        // Named by 029's ServiceServer, which gives them a CAD mirror.
        CAD = 30,
        Test = 31,
        Link1 = 32,
        Updater = 33,
        // the DWG hosts the AutoCAD family's CAD master client (041 AppCadMasterClient) names: plug-ins, not headless CADs
        Nucleus = 34, Bricscad = 35, ZWCAD = 36, ZWCAD20183 = 37, ARES = 38, OZENG = 39, OZENGV2 = 40, SW2019 = 41,
        // 015 AppViewerMaster.newAppMirror's names of the CAD/plug-in types, at the numbers its comments give
        ViewerCadMaster = 5, ViewerCadMirror = 6, ViewerCadHybrid = 7, AminRevitHybrid = 8, ViewerAutodeskConverter = 9, AminFbx = 10, AminObj = 11, AminNavisworks = 12, AminArchicad = 13, AminVw = 14,
        AminRevitUnload = 15, ClashesArtist = 17, AminRevitClashes = 18, AminUpdater = 19, AminRevitToolset = 20, AminPublishSchedule = 21, AminRevitMasterMaterials = 22, AminRevitSharepointViews = 23, AminRevitOpenSheets = 25, AminRevitExportJpg = 26,
        AT_RESERVED = SchedulerService, // the task queue's (034) name for the scheduler service
    }

    public static class Constants
    {
        public const int ProcessExitCode_GeneralError = -1;

        public const string DorviLinArgument_SuggestChangingWorkingFolder = "info";
    }

    /// Allow processes to send arbitrary code to other processes in the service and communicate
    public delegate void RpcAction(AppCommon from, AppCommon to, byte[] data);
    /// <summary>
    /// The async forms take the same arguments and return a Task the caller can await.
    /// </summary>
    public delegate Task RpcActionAsync(AppCommon from, AppCommon to, byte[] data);

    public delegate void RpcActionBroadcast(AppCommon from, byte[] data);
    public delegate Task RpcActionBroadcastAsync(AppCommon from, byte[] data);
    
    /// <summary>
    /// A request returns a result together with a byte payload, and it can also read a stream of
    /// byte arrays while reporting progress.
    /// </summary>
    public delegate Task<(Result, byte[] Data)> RpcRequest(AppCommon from, AppCommon to,
        vim.AppOp.Context context, vim.AppOp.IProgressReporter progress, byte[] data, IAsyncEnumerable<byte[]> enumerable);
}
