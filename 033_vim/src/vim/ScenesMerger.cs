/*
 * Matches the models a CAD host reports against links found in a stored scene tree, and writes the
 * chosen link's uniqueId and evvirelId onto each CAD model. The static FindMatches picks a
 * subclass by host app and collects links from the tree: leaves only, or every node below the root
 * when MergeBranchLinks is set. The private FindMatches then runs the subclass's matching passes
 * over a shrinking copy of the links, asks FinalizeData to group models and links, and logs
 * unmatched models. Merge runs afterwards and shares links out within each group, removing
 * assigned links from the groups in EvvirelLinks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using amazon.lib;
using ralveto;
using static ralveto.Project;
using static ralveto.Utils;

namespace vim
{
    /// <summary>
    /// Subclasses supply the matching passes, the grouping of results and the per-model choice
    /// inside a group. The base class holds the pairing state and the shared helpers.
    /// </summary>
    public abstract class ScenesMerger
    {
        private static readonly Random _rnd = new Random();

        /// <summary>
        /// Builds a 64-bit id from two Random.Next values: the first fills the high 32 bits and the
        /// second, cast to uint, fills the low 32. Next never returns a negative value, so the top
        /// bit stays clear. The loop retries only on an all-zero result, so the id is never 0, the
        /// value UpdateCadMergeData writes for no match.
        /// </summary>
        public static ulong GenerateRandomUniqueId()
        {
            long rnd;
            do {
                rnd = (long) ((long) _rnd.Next() << 32) | ((uint) _rnd.Next());
            }
            while (rnd == 0);

            return (ulong)rnd;
        }

        /// <summary>
        /// True only when both sides have leftovers: at least one link group that no map entry
        /// points to (compared by reference) and at least one CAD group with no link group. Before
        /// FindMatches has run, both lists are null and reading this throws.
        /// </summary>
        public bool HasUnmatchedLinks => EvvirelLinks.Any(evvirelModel => Cad2EvvirelMap.All(item => !ReferenceEquals(item.evvirelGroup, evvirelModel))) &&
                                         Cad2EvvirelMap.Any(cad2rev => cad2rev.evvirelGroup == null);

        /// <summary>
        /// Link groups built by FinalizeData; Merge removes links from these groups as it assigns
        /// them.
        /// </summary>
        public List<EvvirelLinkItem.Group> EvvirelLinks { get; private set; }
        /// <summary>
        /// One entry per CAD group, holding the link group it matched or null; set by FindMatches
        /// and walked by Merge.
        /// </summary>
        public List<CadGroup2EvvirelGroupItem> Cad2EvvirelMap { get; private set; }

        /// <summary>
        /// Throws ArgumentException when the scene has no linked root. Revit, both Navisworks ids
        /// and the three nested-link hosts each get a dedicated merger. Any other host falls back
        /// to DefaultSceneMerger.
        /// </summary>
        public static ScenesMerger FindMatches(Project.Cad cadScene, CadMergeData cadMergeData, HostApp.Id hostAppId)
        {
            var root = cadScene.link?.root;
            if (root == null)
                throw new ArgumentException("Scene has no root", nameof(cadScene));
            var cadSceneName = cadScene.GetModelName();

            // The using declaration keeps the stopwatch alive until the method returns, so it
            // spans both choosing the merger and matching.
            using var stopwatch = LogStopwatch.New($"Start merge logic for {hostAppId} scene: '{cadSceneName}'");

            ScenesMerger merger;
            switch (hostAppId)
            {
                case HostApp.Id.Revit:
                    merger = new RevitSceneMerger();
                    break;
                case HostApp.Id.Navisworks:
                case HostApp.Id.NavisworksClashes:
                    merger = new NavisworksSceneMerger();
                    break;
                case HostApp.Id.Autocad:
                case HostApp.Id.Bentley:
                case HostApp.Id.Plant3d:
                    merger = new ArbitraryNestedLinksSceneMerger();
                    break;
                default:
                    merger = new DefaultSceneMerger();
                    break;
            }

            FindMatches(merger, root, cadMergeData);

            return merger;
        }

        /// <summary>
        /// The tree must be read with this merger's MergeBranchLinks, since that setting decides
        /// whether branch nodes count as links.
        /// </summary>
        public static void FindMatches(ScenesMerger merger, VimedTreeNode sceneRoot, CadMergeData cadMergeData)
        {
            var linksWithinScene = GetEvvirelLinksWithinScene(sceneRoot, merger.MergeBranchLinks);
            merger.FindMatches(linksWithinScene, cadMergeData);
        }
        
        /// <summary>
        /// Takes the stored links as a flat list, so no tree walk or path building happens. The
        /// merger is not returned; its lasting effect is the ids written onto models in
        /// cadMergeData during matching.
        /// </summary>
        public static void FindMatchesForRevitModel(CadMergeData evvirelLinks, CadMergeData cadMergeData)
        {
            Log.Write("Start merge logic for Revit scene");

            ScenesMerger merger = new RevitSceneMerger();
            var linksWithinScene = evvirelLinks.models.ConvertAll(item => new EvvirelLinkItem(item));
            merger.FindMatches(linksWithinScene, cadMergeData);
        }

        /// <summary>
        /// Keeps a stack of display names from the level below the root down to the current node:
        /// each enter pushes a name and each leave pops one.
        /// </summary>
        private static List<EvvirelLinkItem> GetEvvirelLinksWithinScene(VimedTreeNode root, bool collectBranchLinks)
        {
            var evvirelScenesWithinCad = new List<EvvirelLinkItem>();
            
            var path = new Stack<string>(32);
            var idx = 0; 
            var traverser = new VimedTreeNodeTraverser(root);

            traverser.OnNodeEnter += node => 
            {
                // The first node entered is the root. It is neither pushed nor collected, so every
                // path starts one level below it.
                if (idx++ == 0) return true;

                if (node.display_name == null)
                {
                    Log.Write("Evvirel link has empty 'display_name'");
                }
                
                // A null name becomes an empty entry, so the path still has one item per level.
                path.Push(node.display_name ?? string.Empty);
                
                // Collecting all links from children could be not desired in some cases
                if (collectBranchLinks || node.childs.Count == 0)
                {
                    // A Stack enumerates from its top, so Reverse gives the order from the top
                    // level down to this node. For root > A > B, leaf B gets the path [A, B]; with
                    // collectBranchLinks set, A is also collected, with [A].
                    evvirelScenesWithinCad.Add(new EvvirelLinkItem(node, path.Reverse()));
                }
                return true;
            };

            // The root was never pushed, so this guard stops a pop on an empty stack, which would
            // throw.
            traverser.OnNodeLeave += () => { if(path.Count > 0) path.Pop(); };
            traverser.Traverse(null);

            return evvirelScenesWithinCad;
        }

        /// <summary>
        /// Reads leaf nodes only and copies each link's names, ids and path into a new
        /// CadModelMergeData record.
        /// </summary>
        public static List<CadModelMergeData> GetDataForScheduledRevitMerge(VimedTreeNode root)
        {
            var linksWithinScene = GetEvvirelLinksWithinScene(root, false);

            return linksWithinScene.ConvertAll(item => new CadModelMergeData
            {
                name = item.Name, 
                userName = item.UserName,
                cadModelId = item.CadModelId,
                uniqueId = item.UniqueId, 
                evvirelId = item.EvvirelId,
                path = item.Path.ToList()
            });
        }


        /// <summary>
        /// Reads fields set in FindMatches, so it only has meaning while FindMatchesImpl runs.
        /// </summary>
        protected bool OnlySingleModelsToMerge => _evvirelLinks.Count == 1 && _cadModels2EvvirelLinks.Count == 1;
        /// <summary>
        /// When true, GetEvvirelLinksWithinScene collects every node below the root, not only the
        /// leaves.
        /// </summary>
        protected abstract bool MergeBranchLinks { get; }
        /// <summary>
        /// Runs the subclass's matching passes; matches are recorded through UpdateMatchedItem.
        /// </summary>
        protected abstract void FindMatchesImpl();
        /// <summary>
        /// Turns the model-to-link pairs into Cad2EvvirelMap and the link groups into EvvirelLinks.
        /// </summary>
        protected abstract void FinalizeData(IEnumerable<KeyValuePair<CadModelMergeData, EvvirelLinkItem>> cadScenes2evvirelLinks,
            IEnumerable<EvvirelLinkItem> evvirelLinks,
            out List<CadGroup2EvvirelGroupItem> dad2EvvirelMap,
            out List<EvvirelLinkItem.Group> EvvirelLinks);
        /// <summary>
        /// Picks a link from a group for one CAD model during Merge, or returns null when none
        /// fits.
        /// </summary>
        protected abstract EvvirelLinkItem FindBestEvvirelLinkForGroupMerge(CadModelMergeData link, List<EvvirelLinkItem> evvirelLinkGroup);

        
        /// <summary>
        /// Every link found in the scene, kept whole for FinalizeData and for pairing by position.
        /// </summary>
        private IReadOnlyList<EvvirelLinkItem> _evvirelLinks;
        /// <summary>
        /// Links still free to match. UpdateMatchedItem removes each link once it is taken, so the
        /// matching helpers never give one link to two models.
        /// </summary>
        private IList<EvvirelLinkItem> _evvirelLinksToSearchWithin;
        /// <summary>
        /// One pair per CAD model, in the order of cadMergeData.models; a null Value means not
        /// matched yet. It is built with ToArray, so entries are replaced by index and never added
        /// or removed.
        /// </summary>
        private IList<KeyValuePair<CadModelMergeData, EvvirelLinkItem>> _cadModels2EvvirelLinks;
        private void FindMatches(
            IReadOnlyList<EvvirelLinkItem> evvirelLinks,
            CadMergeData cadMergeData)
        {
            _evvirelLinks = evvirelLinks;
            
            _cadModels2EvvirelLinks = cadMergeData.models.Select(item => 
                new KeyValuePair<CadModelMergeData, EvvirelLinkItem>(item, null))
                .ToArray();

            // A copy is searched so matched links can be removed from it while _evvirelLinks
            // keeps the full set for FinalizeData.
            _evvirelLinksToSearchWithin = _evvirelLinks.ToList(); // Now we may delete elements from the list
            
            FindMatchesImpl();
            
            List<CadGroup2EvvirelGroupItem> cadGroup2EvvirelGroupItems;
            List<EvvirelLinkItem.Group> groupedEvvirelLinks;
            FinalizeData(_cadModels2EvvirelLinks, _evvirelLinks, out cadGroup2EvvirelGroupItems, out groupedEvvirelLinks);
            Cad2EvvirelMap = cadGroup2EvvirelGroupItems;
            EvvirelLinks = groupedEvvirelLinks;
            
            // Must run after Cad2EvvirelMap and EvvirelLinks are set, because HasUnmatchedLinks
            // reads both.
            LogUnmatchedModels();

            // Clears the working state after finalizing, so the matching helpers only work inside
            // FindMatches.
            _evvirelLinksToSearchWithin = null;
            _cadModels2EvvirelLinks = null;
        }

        /// <summary>
        /// idx indexes the pair list, not the search copy. The ids are written onto the CAD model
        /// straight away, so a match shows in cadMergeData before Merge runs.
        /// </summary>
        protected void UpdateMatchedItem(int idx, EvvirelLinkItem match)
        {
            var cad = _cadModels2EvvirelLinks[idx].Key;
            UpdateCadMergeData(cad, match);
            _evvirelLinksToSearchWithin.Remove(match);
            _cadModels2EvvirelLinks[idx] = new KeyValuePair<CadModelMergeData, EvvirelLinkItem>(cad, match);
        }

        protected void MatchFirstModelToFirstLink()
        {
            // Pairs them by position with no comparison, so it must run before any name or path
            // pass. With no models or no links yet there is nothing to pair.
            if (_cadModels2EvvirelLinks.Count > 0 && _evvirelLinks.Count > 0)
                UpdateMatchedItem(0, _evvirelLinks[0]);
        }

        /// <summary>
        /// Each pass visits only models still unmatched and hands matchFunc only the links still
        /// free. A later, looser pass therefore sees only what earlier passes left. Matching is
        /// greedy in model order: the first model that accepts a link keeps it.
        /// </summary>
        protected void MatchModelsToLinks(Func<CadModelMergeData, IEnumerable<EvvirelLinkItem>, EvvirelLinkItem> matchFunc)
        {
            for (var i = 0; i < _cadModels2EvvirelLinks.Count; i++)
            {
                if (_cadModels2EvvirelLinks[i].Value != null)
                    continue;
                
                var modelInCad = _cadModels2EvvirelLinks[i].Key;

                var match = matchFunc.Invoke(modelInCad, _evvirelLinksToSearchWithin);

                if (match != null)
                {
                    Log.Write("Cad model '{0}' matched to evvirel link '{1}'", modelInCad.name, match.UiName);
                    UpdateMatchedItem(i, match);
                }
            }
        }
        
        /// <summary>
        /// A model with no link group is logged as unmatched when some link group is also left
        /// unused, and as a new link otherwise. Only the first model's name in each group is
        /// logged.
        /// </summary>
        protected void LogUnmatchedModels()
        {
            var unmatched = HasUnmatchedLinks;
            foreach (var existGrp in Cad2EvvirelMap)
            {
                if (existGrp.evvirelGroup == null)
                {
                    Log.Write(unmatched? "Merge scenes: Cad model '{0}' is unmatched" : "Merge scenes: Cad model '{0}' evaluated as new link", existGrp.cadGroup[0].name);
                }
            }
        }

        /// <summary>
        /// For each model, FindBestEvvirelLinkForGroupMerge picks from what is left of the link
        /// group, and the pick is removed so the next model cannot get it. A model with no group or
        /// no pick has both ids reset to 0.
        /// </summary>
        private void MergeLinkInstancesSinglePass(CadGroup2EvvirelGroupItem pairGrp, EvvirelLinkItem.Group evvirelGroup)
        {
            foreach (var cadModel in pairGrp.cadGroup)
            {
                EvvirelLinkItem bestMatch = null;
                if (evvirelGroup != null)
                {
                    bestMatch = FindBestEvvirelLinkForGroupMerge(cadModel, evvirelGroup);
                }

                if (bestMatch != null)
                {
                    evvirelGroup.Remove(bestMatch);
                    Log.Write("Model '{0}' is assigned to evvirel link '{1}'", cadModel.name, bestMatch.UiName);
                }
                else
                {
                    Log.Write("Model '{0}' is treated as new", cadModel.name);
                }

                UpdateCadMergeData(cadModel, bestMatch);
            }
        }
        

        /// <summary>
        /// Subclasses can replace the per-group assignment; RevitSceneMerger does so to match
        /// instances by id first.
        /// </summary>
        protected virtual void MergeLinkInstances(CadGroup2EvvirelGroupItem pairGrp, EvvirelLinkItem.Group evvirelGroup)
        {
            MergeLinkInstancesSinglePass(pairGrp, evvirelGroup);
        }

        /// <summary>
        /// Needs FindMatches first, since Cad2EvvirelMap is null until then. It consumes the groups
        /// in EvvirelLinks, so a second call only sees the links left after the first.
        /// </summary>
        public void Merge()
        {
            foreach (var pairGrp in Cad2EvvirelMap)
            {
                var evvirelGroup = pairGrp.evvirelGroup;

                MergeLinkInstances(pairGrp, evvirelGroup);
            }
        }
        
        /// <summary>
        /// A null match writes 0 to both ids, which marks the model as having no link.
        /// </summary>
        protected static void UpdateCadMergeData(CadModelMergeData cad, EvvirelLinkItem evvirelMatch)
        {
            cad.uniqueId = evvirelMatch?.UniqueId ?? 0;
            cad.evvirelId = evvirelMatch?.EvvirelId ?? 0;

            var name = cad.name;
            var uniqueId = cad.uniqueId;
            var evvirelId = cad.evvirelId;

            Log.Write($"Cad model {name} got uniqueId = {uniqueId}, evvirelId = {evvirelId}");
        }

        /// <summary>
        /// Compares item by item, ignoring case, and stops as soon as either path runs out. So [A,
        /// B] and [A, B, C] give true, and an empty path equals any path. A null item on either
        /// side gives false.
        /// </summary>
        protected static bool PathsEqual(IEnumerable<string> path1, IEnumerable<string> path2)
        {
            using var enumerator = path1.GetEnumerator();
            using var enumerator1 = path2.GetEnumerator();

            while (enumerator.MoveNext() && enumerator1.MoveNext())
            {
                if (enumerator.Current == null || enumerator1.Current == null)
                {
                    return false;
                }
                
                if (!enumerator.Current.Equals(enumerator1.Current, StringComparison.InvariantCultureIgnoreCase))
                    return false;
            }
            return true;
        }
        
        /// <summary>
        /// Walks both paths from the last item backward, counts the positions whose names match
        /// ignoring case, and divides by the longer length. For [Site, A, B] against [A, B],
        /// reversed: B matches B and A matches A, while Site has no partner, so the score is 2 / 3,
        /// about 0.67. A null item in the first path never counts.
        /// </summary>
        protected static float ScoreOfMatchingItemsInPath(IReadOnlyList<string> path1, IReadOnlyList<string> path2)
        {
            var score = 0;
            using var enumerator = path1.Reverse().GetEnumerator();
            using var enumerator1 = path2.Reverse().GetEnumerator();

            while (enumerator.MoveNext() && enumerator1.MoveNext())
            {
                if (enumerator.Current?.Equals(enumerator1.Current, StringComparison.InvariantCultureIgnoreCase) ?? false) 
                    score++;
            }
            return (float)score / Math.Max(path1.Count, path2.Count);
        }
    }

    /// <summary>
    /// Models are never grouped: each CAD model and each link gets a group of its own, so the first
    /// item of a link group is the only candidate.
    /// </summary>
    public abstract class NoLinkInstancesSceneMerger : ScenesMerger
    {
        protected override EvvirelLinkItem FindBestEvvirelLinkForGroupMerge(CadModelMergeData link, List<EvvirelLinkItem> evvirelLinkGroup)
        {
            return evvirelLinkGroup.First();
        }

        protected override void FinalizeData(IEnumerable<KeyValuePair<CadModelMergeData, EvvirelLinkItem>> cadScenes2evvirelLinks,
            IEnumerable<EvvirelLinkItem> evvirelLinks,
            out List<CadGroup2EvvirelGroupItem> cad2EvvirelMap,
            out List<EvvirelLinkItem.Group> groupedEvvirelLinks)
        {
            // One single-link group per link, in scene order.
            var groupedEvvirelLinks_ = evvirelLinks.Select(item => new EvvirelLinkItem.Group(item.UiName, item)).ToList();
            // Each model gets the link group holding its match; a model with no match gets null
            // and is treated as new at Merge time.
            cad2EvvirelMap = cadScenes2evvirelLinks.Select(item => new CadGroup2EvvirelGroupItem
            {
                cadGroup = new List<CadModelMergeData>{ item.Key },
                evvirelGroup = item.Value != null ? 
                    groupedEvvirelLinks_.Find(itEvvirelGrp => itEvvirelGrp.Contains(item.Value)) : 
                    null
            }).ToList();
            groupedEvvirelLinks = groupedEvvirelLinks_;
        }
    }

    /// <summary>
    /// Matches in three passes of falling strictness. It then groups models by name and links by
    /// UiName, so that Merge can share several instances of one link out by instance id.
    /// </summary>
    public sealed class RevitSceneMerger : ScenesMerger
    {
        protected override bool MergeBranchLinks => false;
        
        /// <summary>
        /// An instance is identified by the CAD model id it came from.
        /// </summary>
        private static bool LinkInstanceEquals(EvvirelLinkItem rl, CadModelMergeData md)
        {
            return rl.CadModelId == md.cadModelId;
        }
        
        private static bool Equals(CadModelMergeData md, EvvirelLinkItem rl)
        {
            return PartiallyEquals(md,rl) && LinkInstanceEquals(rl, md);
        }

        private const string IfcRvtExt = ".ifc.rvt";
        private const string IfcExt = ".ifc";
        
        /// <summary>
        /// Accepts an ignore-case match of the link's name or user name with the model name.
        /// Otherwise, for a link name containing '.ifc.rvt', it compares the link name up to and
        /// including '.ifc' with the same number of leading characters of the model name. For
        /// 'Site.ifc.rvt' the suffix starts at index 4, so 4 + 4 = 8 characters, 'Site.ifc', are
        /// compared, and a model named 'Site.ifc' matches.
        /// </summary>
        private static bool PartiallyEquals(CadModelMergeData md, EvvirelLinkItem rl)
        {
            // Check if equal (ignore case)
            if (rl.Name.Equals(md.name, StringComparison.OrdinalIgnoreCase) ||
                rl.UserName?.Equals(md.name, StringComparison.OrdinalIgnoreCase) == true)
            {
                return true;
            }

            // Maybe Revit removed duplicated extension
            var indexOfIfcRvtExt = rl.Name.IndexOf(IfcRvtExt, StringComparison.OrdinalIgnoreCase);
            if (indexOfIfcRvtExt < 0) 
                return false;
            
            return string.Compare(rl.Name, 0, md.name, 0, indexOfIfcRvtExt + IfcExt.Length, StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>
        /// Runs the position pass first, then name plus instance id, then name alone, so the loose
        /// name-only pass only sees models the stricter passes left.
        /// </summary>
        protected override void FindMatchesImpl()
        {
            MatchFirstModelToFirstLink();
            Log.Write("Trying to match by full link name and number");
            MatchModelsToLinks((modelInCad, linksToSearch) => linksToSearch.FirstOrDefault(link => Equals(modelInCad, link)));
            Log.Write("Trying to match by link name only");
            MatchModelsToLinks((modelInCad, linksToSearch) => linksToSearch.FirstOrDefault(link => PartiallyEquals(modelInCad, link)));
        }

        /// <summary>
        /// With a null group, every model is logged as new and the method returns without calling
        /// UpdateCadMergeData, so these models keep whatever ids they already have.
        /// </summary>
        private void MergeLinkInstancesTwoPasses(CadGroup2EvvirelGroupItem pairGrp, EvvirelLinkItem.Group evvirelGroup)
        {
            if (evvirelGroup == null)
            {
                pairGrp.cadGroup.ForEach(item => { Log.Write("Model '" + item.name + " : " + item.cadModelId + "' is treated as new"); });
                return;
            }
            
            // First pass tries to find a specific instance of evvirel link (by name and source cad model id)
            List<CadModelMergeData> tempCad = new List<CadModelMergeData>(pairGrp.cadGroup);
            // The loop walks cadGroup while matched models are dropped from the tempCad copy, so
            // the list being walked is never changed, which would throw.
            foreach (var cadModel in pairGrp.cadGroup)
            {
                var bestMatch = FindBestEvvirelLinkForGroupMerge(cadModel, evvirelGroup);
                if (bestMatch != null)
                {
                    UpdateCadMergeData(cadModel, bestMatch);
                    evvirelGroup.Remove(bestMatch);
                    tempCad.Remove(cadModel);
                    Log.Write("Model '{0} : {1}' is assigned to evvirel link '{2}'", cadModel.name, cadModel.cadModelId, bestMatch.UiName);
                }
            }

            // Second pass takes all remaining instances one by one
            foreach (var cadModel in tempCad)
            {
                // Leftover models take leftover links in group order, whatever their id; once the
                // links run out, the rest get null and ids of 0. Example: models 10, 11 and 12
                // with links 11 and 20. The first pass pairs 11, then model 10 takes link 20 and
                // model 12 becomes new.
                var bestMatch = evvirelGroup.FirstOrDefault();
                if (bestMatch != null)
                {
                    evvirelGroup.Remove(bestMatch);
                    Log.Write("Model '{0} : {1}' is assigned to evvirel link '{2}'", cadModel.name, cadModel.cadModelId, bestMatch.UiName);
                }
                else
                {
                    Log.Write("Model '{0}' is treated as new", cadModel.name);
                }

                UpdateCadMergeData(cadModel, bestMatch);
            }            
        }        
        
        protected override void MergeLinkInstances(CadGroup2EvvirelGroupItem pairGrp, EvvirelLinkItem.Group evvirelGroup)
        {
            MergeLinkInstancesTwoPasses(pairGrp, evvirelGroup);
        }

        protected override EvvirelLinkItem FindBestEvvirelLinkForGroupMerge(CadModelMergeData link, List<EvvirelLinkItem> evvirelLinkGroup)
        {
            // Only an exact CadModelId hit counts, so every other model is left to the second pass
            // in MergeLinkInstancesTwoPasses.
            return evvirelLinkGroup.Find(item => LinkInstanceEquals(item, link));
        }

        protected override void FinalizeData(IEnumerable<KeyValuePair<CadModelMergeData, EvvirelLinkItem>> cadScenes2evvirelLinks,
            IEnumerable<EvvirelLinkItem> evvirelLinks,
            out List<CadGroup2EvvirelGroupItem> cad2EvvirelMap,
            out List<EvvirelLinkItem.Group> groupedEvvirelLinks)
        {
            // Links that share a UiName form one group.
            var groupedEvvirelLinks_ = evvirelLinks.GroupBy(item => item.UiName)
                .Select(groupedByUiName => new EvvirelLinkItem.Group(groupedByUiName.Key, groupedByUiName)).ToList();

            // Models that share a name form one entry. Its link group is the group holding the
            // first model's match; the other models' matches are not used for this lookup.
            cad2EvvirelMap = cadScenes2evvirelLinks.GroupBy(item => item.Key.name).Select(groupedByName => new CadGroup2EvvirelGroupItem
            {
                cadGroup = groupedByName.Select(kv => kv.Key).ToList(),
                evvirelGroup = groupedByName.First().Value != null ? 
                    groupedEvvirelLinks_.Find(itEvvirelGrp => itEvvirelGrp.Contains(groupedByName.First().Value)) : 
                    null
            }).ToList();
            
            groupedEvvirelLinks = groupedEvvirelLinks_;
        }
    }

    /// <summary>
    /// Collects every node below the root as a link and matches on path.
    /// </summary>
    public sealed class ArbitraryNestedLinksSceneMerger : NoLinkInstancesSceneMerger
    {
        protected override bool MergeBranchLinks => true;
        
        public static bool Equals(CadModelMergeData md, EvvirelLinkItem rl)
        {
            return PathsEqual(rl.Path, md.path);
        }

        protected override void FindMatchesImpl()
        {
            // With exactly one model and one link, the two are paired without comparing paths.
            if (OnlySingleModelsToMerge)
            {
                Log.Write("There are only single models");
                MatchFirstModelToFirstLink();
                return;
            }
            
            Log.Write("Trying to match by full path");
            MatchModelsToLinks((modelInCad, linksToSearch) => linksToSearch.FirstOrDefault(link => Equals(modelInCad, link)));
        }
    }

    /// <summary>
    /// After pairing the first model with the first link, matches on name or user name, ignoring
    /// case under the invariant culture.
    /// </summary>
    public sealed class AutocadSceneMerger : NoLinkInstancesSceneMerger
    {
        protected override bool MergeBranchLinks => false;
        
        public static bool Equals(CadModelMergeData md, EvvirelLinkItem rl)
        {
            return rl.Name.Equals(md.name, StringComparison.InvariantCultureIgnoreCase) ||
                   rl.UserName?.Equals(md.name, StringComparison.InvariantCultureIgnoreCase) == true;
        }

        protected override void FindMatchesImpl()
        {
            MatchFirstModelToFirstLink();
            Log.Write("Trying to match by name");
            MatchModelsToLinks((modelInCad, linksToSearch) => linksToSearch.FirstOrDefault(link => Equals(modelInCad, link)));
        }
    }
    
    public sealed class NavisworksSceneMerger : NoLinkInstancesSceneMerger
    {
        protected override bool MergeBranchLinks => false;
        
        public static bool Equals(CadModelMergeData md, EvvirelLinkItem rl)
        {
            return PathsEqual(rl.Path, md.path);
        }

        /// <summary>
        /// There is no position pass here. Models are first matched on their full path, then any
        /// still free are matched by name to the link with the closest path.
        /// </summary>
        protected override void FindMatchesImpl()
        {
            // First try to match the scope (path) and then the name
            Log.Write("Trying to match by full path");
            MatchModelsToLinks((modelInCad, linksToSearch) => linksToSearch.FirstOrDefault(link => Equals(modelInCad, link)));
            Log.Write("Looking for partial path match");
            MatchModelsToLinks(FindMostMatchingPath);
        }

        /// <summary>
        /// Considers only links whose Name equals the model name, ignoring case, and keeps the one
        /// with the highest path score. Ties keep the earlier link. A score must beat 0, so a link
        /// that shares no item at matching positions is never picked, and null means no candidate.
        /// </summary>
        private static EvvirelLinkItem FindMostMatchingPath(CadModelMergeData modelInCad, IEnumerable<EvvirelLinkItem> evvirelLinksToSearch)
        {
            var maxScore = 0f;
            EvvirelLinkItem foundLink = null;
            foreach (var linkItem in evvirelLinksToSearch)
            {
                if (!linkItem.Name.Equals(modelInCad.name, StringComparison.InvariantCultureIgnoreCase))
                {
                    continue;
                }

                var score = ScoreOfMatchingItemsInPath(linkItem.Path, modelInCad.path);
                if (score <= maxScore) 
                    continue;
                
                maxScore = score;
                foundLink = linkItem;
            }

            return foundLink;
        }        
    }

    /// <summary>
    /// Pairs only the first model with the first link. FinalizeData returns empty lists, so Merge
    /// has nothing to do and HasUnmatchedLinks is false. The only effect is the ids written onto
    /// that first model during matching.
    /// </summary>
    public sealed class DefaultSceneMerger : ScenesMerger
    {
        protected override bool MergeBranchLinks => false;

        protected override EvvirelLinkItem FindBestEvvirelLinkForGroupMerge(CadModelMergeData link, List<EvvirelLinkItem> evvirelLinkGroup)
        {
            return evvirelLinkGroup.First();
        }

        protected override void FindMatchesImpl()
        {
            MatchFirstModelToFirstLink();
        }

        protected override void FinalizeData(IEnumerable<KeyValuePair<CadModelMergeData, EvvirelLinkItem>> cadScenes2evvirelScenes,
            IEnumerable<EvvirelLinkItem> evvirelLinks,
            out List<CadGroup2EvvirelGroupItem> cad2EvvirelMap,
            out List<EvvirelLinkItem.Group> groupedEvvirelLinks)
        {
            cad2EvvirelMap = new List<CadGroup2EvvirelGroupItem>();
            groupedEvvirelLinks = new List<EvvirelLinkItem.Group>();
        }        
    }
}
