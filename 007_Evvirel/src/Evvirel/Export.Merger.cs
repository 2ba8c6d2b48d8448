/*
 * Collects merge data for linked MicroStation models. It walks a tree that starts at the active
 * DGN file, then visits its normal, non-hidden models, their point clouds and their displayed
 * reference attachments. Each node yields a CadModelMergeData with its display name, its
 * root-first path, its source file and a hidden flag. The collector hooks the traverser's events:
 * entering a node pushes onto parallel path and hidden stacks, leaving pops them, and the children
 * callback records the node. The static model_names set drops repeated scene names across the
 * whole walk. Later merges look up entries by exact path.
 */
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.MstnPlatformNET;
using System.Linq;
using System.Collections.Generic;
using ralveto;
using vim;
using vimexp;
using Project = vimexp.Project;

namespace Evvirel {
    public sealed class MicroStationLinkMerger : LinkMergerBase {
        public MicroStationLinkMerger(CadMergeData data) : base(data) { }

        /// <summary>
        /// Models are named by their joined path.
        /// </summary>
        protected override string GetModelName(CadModelMergeData md) => md.path.ToPathString();
        
        /// <summary>
        /// With no tag, the id comes straight from the link's scene id and no merge entry is looked
        /// up.
        /// </summary>
        public override void UpdateLink(CadModelMergeData modelTag, VimedTreeNode link, out ulong evvirelId) {
            if (modelTag == null) {
                evvirelId = Project.GetEvvirelIdFromSceneId(link.source_id);
            } else {
                base.UpdateLink(modelTag, link, out evvirelId);
            }
        }

        /// <summary>
        /// A file node is named by its file. A node with no point cloud is named by its model and
        /// attachment. A point cloud node is named by its model and query.
        /// </summary>
        public static string GetNameForPath(DGNPair dgn_pair) {
            return dgn_pair.dgnFile != null ?
                Export.GetDgnFileName(dgn_pair.dgnFile) :
                dgn_pair.pq == null ?
                    Export.GetSceneName(dgn_pair.model, dgn_pair.attach) :
                    Export.GetPointCloudSceneName(dgn_pair.model, dgn_pair.pq);
        }

        public static CadModelMergeData GetLeafModelMergeData(DGNPair dgn_pair, IEnumerable<string> path, bool hidden) {
            return GetModelMergeData(dgn_pair, path, hidden);
        }
        
        private static CadModelMergeData GetModelMergeData(DGNPair dgn_pair, IEnumerable<string> path, bool hidden) {
            // Stack enumeration is top-first, so it is reversed into root-first order. For
            // example, pushes of file, model and attachment enumerate as attachment, model, file
            // and are stored as file, model, attachment.
            return new CadModelMergeData {
                name = GetNameForPath(dgn_pair),
                path = new List<string>(path.Reverse()),
                sourceFileName = dgn_pair.dgnFile == null ? dgn_pair.model.GetDgnFile().GetFileName() : dgn_pair.dgnFile.GetFileName(),
                hidden = hidden,
                cadModelId = null
            };
        }

        protected override void UpdateLinkImpl(CadModelMergeData modelMergeData, VimedTreeNode link) {}

        /// <summary>
        /// Entries match only when every path element is equal and in order. A null MergeData gives
        /// null.
        /// </summary>
        protected override CadModelMergeData FindMergeDataByTag(CadModelMergeData modelTag) {
            return MergeData?.models.Find(link => Enumerable.SequenceEqual(link.path, modelTag.path));
        }

        /// <summary>
        /// Each call builds a new collector, which resets model_names.
        /// </summary>
        public static CadMergeData GetMergeData() {
            var data = new CadMergeData();
            var mergeDataCollector = new MergeDataCollector();
            return mergeDataCollector.Collect();
        }
        
        private class MergeDataCollector {
            /// <summary>
            /// Used to remove duplicates
            /// </summary>
            public static HashSet<string> model_names;

            private readonly ModelTraverser _modelTraverser;
            private readonly CadMergeData _mergeData = new CadMergeData {
                models = new List<CadModelMergeData>()
            };
            /// <summary>
            /// These two stacks are pushed and popped together, so their tops always refer to the
            /// same node.
            /// </summary>
            private readonly Stack<string> _path = new Stack<string>(32);
            private readonly Stack<bool> _hidden = new Stack<bool>(32);
            
            public MergeDataCollector() {
                var rootDgnFile = Session.Instance.GetActiveDgnModel().GetDgnFile();
                model_names = new HashSet<string>();
                _modelTraverser = new ModelTraverser( new List<DGNPair> {
                    new DGNPair(rootDgnFile)
                });
                _modelTraverser.OnNodeEnter += OnNodeEnter;
                _modelTraverser.OnNodeLeave += OnNodeLeave;
                _modelTraverser.OnGetModelChildren += OnGetModelChildren;
            }

            public CadMergeData Collect() {
                _modelTraverser.Traverse();
                return _mergeData;
            }

            /// <summary>
            /// Each node is entered as not hidden.
            /// </summary>
            private bool OnNodeEnter(DGNPair dgn_pair) {
                _path.Push(GetNameForPath(dgn_pair));
                var hidden = false;
                _hidden.Push(hidden);
                return true;
            }
            
            private void OnNodeLeave() {
                _path.Pop();
                _hidden.Pop();
            }

            /// <summary>
            /// GetModelMergeData always returns a new object, so each call adds one entry and
            /// returns true.
            /// </summary>
            private bool OnGetModelChildren(DGNPair dgn_pair) {
                var md = GetLeafModelMergeData(dgn_pair, _path, _hidden.Peek());
                if (md != null) _mergeData.models.Add(md);
                return md != null;
            }

            private class ModelTraverser : TreeTraverser<DGNPair> {
                protected override IEnumerable<DGNPair> GetChildren(DGNPair dgn_pair) {
                    // Because this is an iterator, the callback and all model loading run only
                    // when the caller starts enumerating the result.
                    bool processChildren = OnGetModelChildren == null ? true : OnGetModelChildren(dgn_pair);
                    if (dgn_pair.dgnFile != null) {
                        // File nodes produce only normal, non-hidden models that load successfully
                        // and whose scene name has not been seen.
                        foreach (ModelIndex mIndex in dgn_pair.dgnFile.GetModelIndexCollection()) {
                            if (mIndex.ModelType != DgnModelType.Normal)
                                continue;

                            if (mIndex.IsHidden)
                                continue;

                            StatusInt stat = StatusInt.Success;
                            DgnModel m = dgn_pair.dgnFile.LoadRootModelById(out stat, (ModelId)mIndex.Id);
                            if (stat == StatusInt.Success) {
                                var scene_name = Export.GetSceneName(m);
                                // HashSet.Add returns false for a name already present, which
                                // skips the duplicate.
                                var exists = !model_names.Add(scene_name);
                                if (exists)
                                    continue;
                                yield return new DGNPair(m, null, null);
                            }
                        }
                    } else {
						// A point cloud node has no children of its own.
						if (dgn_pair.pq != null)
							yield break;
						
						dgn_pair.model.ReadAndLoadDgnAttachments(new DgnAttachmentLoadOptions(true, false, false));
						
						// Each point cloud becomes a child node with its query set. Such a node
						// stops at the yield break above.
						IEnumerable<Element> pc_elements = dgn_pair.model.GetGraphicElements().
							Where(e => e is PointCloudElement);
						foreach (Element e in pc_elements) {
							PointCloudQuery pq = PointCloudQuery.GetAsPointCloudQuery(e);
							if (pq != null) {
								var exists = !model_names.Add(Export.GetPointCloudSceneName(dgn_pair.model, pq));
								if (exists)
									continue;
								yield return new DGNPair(dgn_pair.model, null, pq);
							}
						}
						
						// An attachment at nest depth 0 does not expand its own references. A
						// model root with no attachment lists the model's attachments instead.
						if (dgn_pair.attach != null && dgn_pair.attach.NestDepth == 0)
							yield break;
						
						DgnAttachmentCollection attachments = dgn_pair.attach == null ?
							dgn_pair.model.GetDgnAttachments() :
						    dgn_pair.attach.GetDgnAttachments();
						    
						foreach (DgnAttachment child in attachments) {
							// Skipped: attachments with no model, attachments not displayed, and
							// nested attachments flagged DoNotDisplayAsNested. Attachments are not
							// checked against model_names.
							if (child.GetDgnModel() == null || !child.IsDisplayed)
								continue;
							if (child.DoNotDisplayAsNested && child.GetParentDgnAttachment() != null)
								continue;
							yield return new DGNPair(child.GetDgnModel(), child, null);
						}
                    }
                }
                public ModelTraverser(IEnumerable<DGNPair> root_pair) : base(root_pair) {}
                public event System.Func<DGNPair, bool> OnGetModelChildren;
            }
        }
    }
}
