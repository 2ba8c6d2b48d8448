/*
 * Async clash operations that each return a TreeModelResult task and take a TreeModelCancelToken:
 * apply colored clashes with an optional section box, apply clashes for a marker with an optional
 * index, or apply one or all clashes for a marker, plus a Clear call.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Evvirel.Clashes;
using static SceneBuilder;
using UnityEngine;
using vim;


public interface IClashOperation
{

    
    Task<TreeModelResult> ApplyClashesAndSaveBox(
        int clashes, List<ClashV70> clashColors, Evvirel.Clashes.ClashesAPI.Box? sectionBox,
        TreeModelCancelToken cancelToken);
    
    Task<TreeModelResult> ApplyNewClashes_IssueTracker(vim.Marker marker, int? clashIndex,
        List<ClashV70> clashColors,
        TreeModelCancelToken cancelToken);
    
    Task<TreeModelResult> ApplyClashOneAsync(vim.Marker marker, ClashSingleV50 clashData, bool redClashOpaque, TreeModelCancelToken cancelToken);
    
    Task<TreeModelResult> ApplyClashAllAsync(vim.Marker marker, List<ClashV50> clashes, bool redClashOpaque, TreeModelCancelToken cancelToken);
    
    void Clear();
}
