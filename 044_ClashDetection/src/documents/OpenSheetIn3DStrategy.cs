/*
 * Opens a sheet as a section cut in the 3D view. It first makes sure the 3D scene is loaded, then
 * continues on a coroutine owned by the given MonoBehaviour. The coroutine records a statistic and
 * switches to the section cut screen. It then waits for two frame ends before setting the section
 * plane derived from the sheet and viewport and assigning the sheet to the scene.
 */
using System.Collections;
using application.logic;
using aux;
using UnityEngine;

namespace documents {
    public static class OpenSheetIn3DStrategy
    {
        /// <summary>
        /// One shared instance is reused for every yield, so no new object is created per wait.
        /// </summary>
        private static readonly WaitForEndOfFrame WaitForEndOfFrame = new WaitForEndOfFrame();

        public static void LoadSceneIfNotLoaderAndOpenSheetIn3D(ralveto.Project.Sheet sheet, vim.SViewPort port, MonoBehaviour coroutineHolder, SheetStatistics.SectionCutOverSheetStatisticEvent.Source source)
        {
            Scene3DHelper.LoadTheSceneIfNotLoaded(state =>
            {
                // Other load states are ignored, so the sheet is opened only after a successful
                // load.
                if (state == SceneLoader.StateEnum.Loaded)
                {
                    coroutineHolder.StartCoroutine(OpenSheetIn3d(sheet, port, source));
                }
            });
        }

        private static IEnumerator OpenSheetIn3d(ralveto.Project.Sheet sheetDoc, vim.SViewPort port,
            SheetStatistics.SectionCutOverSheetStatisticEvent.Source source)
        {
            Statistics.AddStat(new SheetStatistics.SectionCutOverSheetStatisticEvent(source));
            
            // The screen is switched before the waits, and the plane and sheet are set only after
            // both have passed.
            Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SECTION_CUT;
            yield return WaitForEndOfFrame;
            yield return WaitForEndOfFrame;
            
            // The plane and the extra vector derived from the sheet and viewport are passed on
            // together to the section plane model.
            SheetsHelper.GetSheetPlaneExtended(sheetDoc, port, out Plane plane2, out Vector3 vector32);
            Singleton<SectionPlaneModel>.Instance.SetSectionPlane(plane2, vector32);
            Singleton<SceneSheet>.Instance.SetSheet(sheetDoc, port);
        }
    }
}
