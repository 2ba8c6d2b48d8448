/*
 * Builds one multi-line label from a far-scenes report: the scene count, then a block of scene
 * positions, then, for each scene, its far or near models and its oversized models. Each block is
 * a list joined by newline plus two spaces, with a two-space indent on the first item. SmartJoin
 * combines the blocks with a newline and leaves out empty ones. Vectors are formatted through the
 * report's own unit formatter.
 */
using System.Collections.Generic;
using aux;
using FarScenesReport = SceneBuilder.FarScenesReport;

namespace messagesqueue
{
    public class ScenesFarFromEachOtherMessagePresenter<VIEW> : BaseMessagePresenter<ScenesFarFromEachOtherMessage, VIEW> where VIEW : class, IBaseMessageView
    {
        public ScenesFarFromEachOtherMessagePresenter(ScenesFarFromEachOtherMessage data, VIEW prefab) : base(data, prefab) { }

        protected override string GetLabelText()
        {
            var farScenesReport = data.Data;
            // Placeholder 0 is the scene count. Placeholder 1 is the scene block joined with the
            // models block.
            return string.Format(
                UserText.SceneOpening_FarScenes_MessageFormat,
                farScenesReport.SceneCount,
                SmartJoin('\n', GetSceneListCaption(farScenesReport.Scenes), GetModelListCaption(farScenesReport.Models)));
        }

        protected override string GetSourceText()
        {
            return UserText.OpeningScene;
        }

        /// <summary>
        /// One line per scene, with its name and position, e.g. two scenes give "  A…\n  B…".
        /// </summary>
        private string GetSceneListCaption(IReadOnlyList<FarScenesReport.SceneData> list)
        {
            return $"  {ListUtil.FormStringGeneric(list, "\n  ", x => string.Format(UserText.SceneOpening_FarScenes_ScenePositionFormat, x.Name, FarScenesReport.FormatVectorToUnitString(x.PositionNavisVec)))}";
        }

        private string GetModelListCaption(IReadOnlyList<FarScenesReport.ModelsData> list)
        {
            // Each scene entry embeds its own far-model and huge-model sublists, joined by a
            // newline, inside the per-scene template.
            return $"  {ListUtil.FormStringGeneric(list, "\n  ", x => string.Format(UserText.SceneOpening_FarScenes_SceneHasFarModelsFormat, x.Name, SmartJoin('\n', GetFarModelListCaption(x.FarModels), GetHugeModelListCaption(x.HugeModels))))}";
        }

        private string GetFarModelListCaption(IReadOnlyList<FarScenesReport.FarModelData> list)
        {
            // The IsFar flag of each model picks the far template or the near template. Both get
            // the name and the position.
            return $"  {ListUtil.FormStringGeneric(list, "\n  ", x => string.Format(x.IsFar ? UserText.SceneOpening_FarScenes_FarModelFormat : UserText.SceneOpening_FarScenes_NearModelFormat, x.Name, FarScenesReport.FormatVectorToUnitString(x.PositionNavisVec)))}";
        }

        private string GetHugeModelListCaption(IReadOnlyList<FarScenesReport.HugeModelData> list)
        {
            // Huge models report their size vector, not a position.
            return $"  {ListUtil.FormStringGeneric(list, "\n  ", x => string.Format(UserText.SceneOpening_FarScenes_HugeModelFormat, x.Name, FarScenesReport.FormatVectorToUnitString(x.SizeNavisVec)))}";
        }

        /// <summary>
        /// Behaves like string.Join, but, return other array elements when one is null or empty
        /// </summary>
        string SmartJoin(char joinChar, string s1, string s2)
        {
            // With "a" and "" this returns "a", not "a\n". With two empty strings it returns an
            // empty string. A null argument counts as empty.
            bool s1Empty = string.IsNullOrEmpty(s1);
            bool s2Empty = string.IsNullOrEmpty(s2);
            if (s1Empty && s2Empty) return string.Empty;
            if (s1Empty) return s2;
            if (s2Empty) return s1;
            return string.Join(joinChar, s1, s2);
        }
    }
}
