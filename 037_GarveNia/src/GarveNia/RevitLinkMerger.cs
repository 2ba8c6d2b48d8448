/*
 * Supplies the Revit side of link merging. The factory creates a RevitLinkMerger, which matches
 * models by both name and cadModelId and copies cadModelId onto tree nodes. The static helpers
 * build merge data for a link instance, from its file name and link number, and for the main
 * document, from its document id with a null cadModelId.
 */
using System;
using System.Collections.Generic;

using Autodesk.Revit.DB;
using vim;
using vimexp;

namespace GarveNia
{
	public sealed class RevitLinkMergeFactory : ILinkMergerFactory
	{
		public ILinkMerger CreateLinkMerger(CadMergeData data)
		{
			return new RevitLinkMerger(data);
		}
	}

	public sealed class RevitLinkMerger : LinkMergerBase
	{
		public RevitLinkMerger(CadMergeData data) : base(data)
		{
		}

		protected override string GetModelName(CadModelMergeData md)
		{
			return md.name + " : " + md.cadModelId;
		}

		protected override CadModelMergeData FindMergeDataByTag(CadModelMergeData modelTag)
		{
			// Returns null when there is no merge data or when no model has the same name and
			// cadModelId.
			return MergeData?.models.Find(mergeData => {
				return mergeData.name == modelTag.name && mergeData.cadModelId == modelTag.cadModelId;
			});
		}

		protected override void UpdateLinkImpl(CadModelMergeData modelMergeData, VimedTreeNode link)
		{
			link.cad_model_id = modelMergeData.cadModelId;
		}

		public static CadModelMergeData GetLinkInstanceMergeData(Instance linkInst)
		{
			if (linkInst is null)
				throw new ArgumentNullException("linkInst");
			string docName = CommonUtils.GetLinkInstanceFileName(linkInst);
			return new CadModelMergeData {
				name = docName,
				path = new List<string> { docName },
				cadModelId = CommonUtils.GetLinkInstanceNum(linkInst) // must be in sync with RevitLinkImporterDlg.SelectLink
			};
		}

		public static CadModelMergeData GetMainMergeData(Document doc)
		{
			if (doc is null)
				throw new ArgumentNullException("doc");
			string docId = CommonUtils.GetDocId(doc);
			return new CadModelMergeData {
				name = docId,
				path = new List<string> { docId },
				cadModelId = null
			};            
		}
	}
}
