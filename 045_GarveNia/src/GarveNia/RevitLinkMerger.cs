/*
 * Supplies the Revit parts of link merging: a factory that makes one RevitLinkMerger per merge
 * data set, and overrides that identify a model by its name plus its link number.
 * GetLinkInstanceMergeData and GetMainMergeData build merge records from a link instance or from
 * the host document. The host record has a null cadModelId, so FindMergeDataByTag matches it only
 * with records whose id is also null.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using vim;

namespace GarveNia
{
    public sealed class RevitLinkMergeFactory : vimexp.ILinkMergerFactory
    {
        public vimexp.ILinkMerger CreateLinkMerger(CadMergeData data)
        {
            return new RevitLinkMerger(data);
        }
    }

    public sealed class RevitLinkMerger : vimexp.LinkMergerBase
    {
        public RevitLinkMerger(CadMergeData data) : base(data)
        {
        }

        /// <summary>
        /// Name "a.rvt" with model id "2" gives "a.rvt : 2".
        /// </summary>
        protected override string GetModelName(CadModelMergeData md)
            => md.name + @" : " + md.cadModelId;

        /// <summary>
        /// Returns null when MergeData is null or when no model matches both the name and the id.
        /// </summary>
        protected override CadModelMergeData FindMergeDataByTag(CadModelMergeData modelTag) =>
            MergeData?.models.Find(mergeData => mergeData.name == modelTag.name && mergeData.cadModelId == modelTag.cadModelId);

        protected override void UpdateLinkImpl(CadModelMergeData modelMergeData, VimedTreeNode link) =>
            link.cad_model_id = modelMergeData.cadModelId;

        /// <summary>
        /// The path list holds only the link's file name, and the model id is the link number.
        /// </summary>
        public static CadModelMergeData GetLinkInstanceMergeData(Instance linkInst)
        {
            if (linkInst == null) throw new ArgumentNullException(nameof(linkInst));

            var linkName = CommonUtils.GetLinkInstanceFileName(linkInst);
            return new CadModelMergeData
            {
                name = linkName,
                path = new List<string> { linkName },
                cadModelId = CommonUtils.GetLinkInstanceNum(linkInst)
            };
        }

        public static CadModelMergeData GetMainMergeData(Document doc)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));

            var docName = CommonUtils.GetDocId(doc);
            return new CadModelMergeData
            {
                name = docName,
                path = new List<string> { docName },
                cadModelId = null
            };
        }
    }
}
