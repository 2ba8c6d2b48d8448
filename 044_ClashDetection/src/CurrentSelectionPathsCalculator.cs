using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using amazon.lib;
using UnityEngine;
using UnityEngine.Assertions;

/// <summary>
/// Used for patterns creation.
/// Calculated set of paths to be expanded from current selection.
/// </summary>
public class CurrentSelectionPathsCalculator {
    /// <summary>
    /// The search stops at 30 paths or after about 400 ms in total, checked between packs, so a
    /// pack that has started always runs to its end.
    /// </summary>
    private const int MAX_PATHS_COUNT = 30;
    private const int MILLISECONDS_MAX = 400;
    private const int PACK_SIZE = 500;
    private const int LEVEL_X = 5;
    private const int ALLOWED_CHILDREN_ON_LEVEL_X = 3;
    private const int LEVEL_Y = 4;
    private const int ALLOWED_CHILDREN_ON_LEVEL_Y = 6;
    
    List<ralveto.Project.Props5.EntityID> selectedObjectsPaths;
    List<int> selectedObjectsPathsIndexes;

    static SceneBuilder.ITreeModel model => SceneBuilder.Instance?.TreeModel;

    /// <summary>
    /// When we finish with patterns - releasing memory
    /// since it's during import
    /// </summary>
    public void ReleaseMemory() {
        selectedObjectsPaths = null;
        selectedObjectsPathsIndexes = null;
    }

    /// <summary>
    /// Gets a list of paths to expand from current selection
    /// max paths count is 30,
    /// if path is too long, it won't be added as well.
    /// Returns a pack of simple paths to expand.
    /// </summary>
    /// <returns></returns>
    public List<List<ralveto.Project.Props5.EntityID>> GetPathsToExpandFromCurrentSelection() {
        if (model == null) {
            UnityEngine.Debug.LogError("Exception: called GetPathsToExpandFromCurrentSelection when no scene loaded");
            return new List<List<ralveto.Project.Props5.EntityID>>();
        }
        
        var stopwatchTotal = Stopwatch.StartNew();
        
        // Buffers are kept between calls and cleared for each pack; ReleaseMemory drops them.
        if (selectedObjectsPaths == null) selectedObjectsPaths = new List<ralveto.Project.Props5.EntityID>(3000);
        if (selectedObjectsPathsIndexes == null) selectedObjectsPathsIndexes = new List<int>(PACK_SIZE);

        List<List<ralveto.Project.Props5.EntityID>> paths = new List<List<ralveto.Project.Props5.EntityID>>();

        int count = (model as SceneBuilder.ISceneProps).CountSelected;
        int packsize = PACK_SIZE;

        //Collecting merged paths.
        for (int startindex = 0; startindex < count && paths.Count < MAX_PATHS_COUNT && stopwatchTotal.ElapsedMilliseconds < MILLISECONDS_MAX; startindex += packsize) {
            var stopwatch = Stopwatch.StartNew();
            selectedObjectsPaths.Clear();
            selectedObjectsPathsIndexes.Clear();
            
            (model as SceneBuilder.ISceneProps).GetPathSelected(selectedObjectsPathsIndexes, selectedObjectsPaths, startindex, packsize);

            stopwatch.Stop();
            
            // The path data is flat: each index is where a path starts, and it runs to the next
            // index or, for the last one, to the end of the list.
            AddPaths(paths, selectedObjectsPaths, selectedObjectsPathsIndexes, MAX_PATHS_COUNT);
        }
        
        
        stopwatchTotal.Stop();
        return paths;
    }

    /// <summary>
    /// Adds paths to collection
    /// </summary>
    public static void AddPaths(List<List<ralveto.Project.Props5.EntityID>> paths,
        List<ralveto.Project.Props5.EntityID> selectedObjectsPaths,
        List<int> selectedObjectsPathsIndexes,
        int maxPathCount
        ) {
        List<ralveto.Project.Props5.EntityID> currentPath = new List<ralveto.Project.Props5.EntityID>();
        //with all this paths we need to make few decisions
        for (int i = 0; i < selectedObjectsPathsIndexes.Count; i++) {
            if (paths.Count >= maxPathCount) {
                break;
            }
            //start index of current path
            int startIndex = selectedObjectsPathsIndexes[i];
            //end index of current path
            int endIndex = (i == selectedObjectsPathsIndexes.Count - 1) ? selectedObjectsPaths.Count : selectedObjectsPathsIndexes[i + 1];
            //clearing buffer
            currentPath.Clear();
            bool isApproved;
            for (int k = startIndex; k < endIndex; k++) {
                currentPath.Add(selectedObjectsPaths[k]);
            }
            if (paths.Any()) {
                //decisions on clping, if path should be merged or added or removed

                //the biggest if in the entire history of Humanity
                var lastPath = paths[paths.Count - 1];

                //1st
                var equalLength = CalculateEqualLength(currentPath, lastPath, int.MaxValue);
                // When the last stored path is a prefix of the current one, it is replaced by the
                // longer current path.
                if (currentPath.Count > lastPath.Count && equalLength == lastPath.Count) {
                    //we have equality but current is longer then last, so we have to RemoveLast, and continue
                    paths.RemoveAt(paths.Count - 1);
                    isApproved = true;
                } else if (currentPath.Count == lastPath.Count && equalLength == lastPath.Count - 1) {
                    //our last element is uniquest and should be skipped
                    isApproved = false;
                } else if(equalLength >= 3) {
                    //2nd, we have matching with one of the Xs lasts
                    int levelLength = ALLOWED_CHILDREN_ON_LEVEL_X;
                    // When the last 3 paths and the current one share at least 5 leading elements,
                    // the current path is dropped; for example, a fourth child under the same
                    // 5-deep parent.
                    equalLength = CalculateEqualLength(currentPath, paths, levelLength);
                    if (equalLength >= LEVEL_X) {
                        isApproved = false;
                    }
                    else {
                        //3rd we have matching with one of the Ys lasts (constant LEVEL_Y)
                        levelLength = ALLOWED_CHILDREN_ON_LEVEL_Y;
                        // Otherwise the last 6 paths and the current one are checked for a shared
                        // prefix of at least 4 elements.
                        equalLength = CalculateEqualLength(currentPath, paths, levelLength);
                        if (equalLength >= LEVEL_Y) {
                            isApproved = false;
                        } else {
                            isApproved = true;
                        }
                    }


                } else {
                    isApproved = true;
                }
            } else {
                isApproved = true;
            }

            if(isApproved) {
                paths.Add(new List<ralveto.Project.Props5.EntityID>(currentPath));
            }
        }
    }

    /// <summary>
    /// Calcualtes the equal length of a specific path for given collection of paths(used in cliping)
    /// </summary>
    static int CalculateEqualLength(List<ralveto.Project.Props5.EntityID> path, List<List<ralveto.Project.Props5.EntityID>> paths, int lastPathsCountToCheck) {
        // Returns -1 when there are fewer stored paths than the window; that value is below any
        // level threshold, so the path is accepted.
        if(paths.Count < lastPathsCountToCheck) {
            return -1;
        }
        int equalLength = int.MaxValue;
        //from last to (length - 2)

        //clmapingcheck
        for(int i = paths.Count - lastPathsCountToCheck; i < paths.Count - 1; i++) {
            var lastPath = paths[i];
            var lastPrevPath = paths[i + 1];
            equalLength = CalculateEqualLength(lastPath, lastPrevPath, equalLength);
        }
        var lastPath2 = paths[paths.Count - 1];
        equalLength = CalculateEqualLength(lastPath2, path, equalLength);
        return equalLength;
    }

    /// <summary>
    /// Calculating the length of coincidence of 2 paths
    /// </summary>
    static int CalculateEqualLength(List<ralveto.Project.Props5.EntityID> a, List<ralveto.Project.Props5.EntityID> b, int maxCheckLength) {
        // The result is capped by maxCheckLength, so callers can pass a running minimum.
        int minLength = Mathf.Min(a.Count, b.Count, maxCheckLength);
        for (int i = 0; i < minLength; i++) {
            if (!a[i].Equals(b[i])) {
                return i;
            }
        }
        return minLength;
    }

}
