using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

#if !UNITY_EDITOR
using UnityEngine.Rendering;
#endif
using UnityEngine;
using Vector3 = UnityEngine.Vector3;

using Tls = System.Threading.Thread;
using assert = System.Diagnostics.Debug;
using Object = UnityEngine.Object;
using vim;
using static vim.HostApp;
using static ralveto.Project;
using static ralveto.Project.Props5;
using ArrayStates = ralveto.Project.Props5.ArrayStates;
using UnityEngine.Rendering;

#if !UNITY_STANDALONE || UNITY_EDITOR || UNITY_SA
using TestFitData = System.Collections.Concurrent.ConcurrentDictionary<ralveto.Project.Props5.EntityID, UnityEngine.Matrix4x4>;
using Thread = System.Threading.Thread;
#else
using TestFitData = Evvirel.Core.Lockfree.AtomicDictionary<ralveto.Project.Props5.EntityID, UnityEngine.Matrix4x4>;
using Thread = Evvirel.Core.Lockfree.ThreadWrapper;
#endif

/// <summary>
/// Provide interface to TreeModelScene, and control cadparts cache, rtl and rendering streams.
/// </summary>
public sealed partial class SceneBuilder
{
    #region Data

    #region ICollider.Support

#if UNITY_STANDALONE || UNITY_SA

    public static event Action OnTestFitStateChanged;
    public static event Action OnTestFitCleared;

    public static bool IsTestFitAvailable => RuntimePropertiesShared.IsStandalone.Value && !VRManagerShared.Active;

    public void SetTestFitContainer(ITestFitData testFitData)
    {
        this.testFitData = testFitData;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private bool GetTestFitMatrix(ObjID objId, int visible_color, out Matrix4x4 matrix)
    {
        if (IsShowTestFit && VisibleColor.TestFit(visible_color) && testFitData != null && testFitObjects.TryGetValue(objId, out var testFitObject))
        {
            return testFitData.GetMatrix(testFitObject.entityID, out matrix);
        }

        matrix = default;
        return false;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private bool GetTestFitRenderData(ObjID objId, int visible_color, out Matrix4x4 matrix, out int transformed_visible_color)
    {
        if (IsShowTestFit && VisibleColor.TestFit(visible_color) && testFitData != null && testFitObjects.TryGetValue(objId, out var testFitObject))
        {
            return testFitData.GetTestFitRenderData(testFitObject.entityID, visible_color, out matrix, out transformed_visible_color);
        }

        matrix = default;
        transformed_visible_color = visible_color;
        return false;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private bool GetTestFitMatrix(EntityID entity, out Matrix4x4 matrix)
    {
        if (IsShowTestFit && testFitData != null)
        {
            return testFitData.GetMatrix(entity, out matrix);
        }

        matrix = default;
        return false;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private bool IsTestFit(ObjID objId, int visible_color)
    {
        return IsShowTestFit && VisibleColor.TestFit(visible_color) && testFitData != null
            && testFitObjects.TryGetValue(objId, out var testFitObject) && testFitData.IsExist(testFitObject.entityID);
    }

    public bool IsShowTestFit
    {
        get => isShowTestFit;
        set
        {
            if (isShowTestFit != value)
            {
                isShowTestFit = value;
                OnTestFitStateChanged?.Invoke();
            }
        }
    }

    public bool IsExistTestFit
    {
        get => isExistTestFit;
        private set
        {
            if (isExistTestFit != value)
            {
                isExistTestFit = value;
                OnTestFitStateChanged?.Invoke();
            }
        }
    }

    public bool IsVisibleTestFit => IsExistTestFit && IsShowTestFit;

    /// <summary>
    /// Add item from TestFit for temp rendering
    /// </summary>
    /// <param name="entitiesExcludeHeads">
    /// Exclude heads for instances, heads just copy from here, we exclude headers because we don't know new values, and when apply will found heads and index will be rebuild 
    /// </param>
    public void AddToTestFit(IEnumerable<EntityID> entitiesExcludeHeads)
    {
        foreach (var exist in entitiesExcludeHeads)
        {
            var objIdList = treeModelSceneImpl?.GetRenderObjects(exist);
            if (objIdList?.Count > 0)
            {
                var instanceCadPart = instanceCadParts[objIdList[0].IndxInstanceCadPart] as InstanceCadPartRegular;
                var cadPart = instanceCadPart.cadPart;
                var visibleColors = instanceCadPart.visible_colors;

                lock (testFitObjects)
                {
                    testFitObjects.EnsureCapacity(objIdList.Count);
                    foreach (var objId in objIdList)
                    {
                        if (testFitObjects.TryGetValue(objId, out var testFitObject))
                        {
                            if (testFitObject.entityID.IdInFactory > exist.IdInFactory)
                            {
                                // Only one TestFit visible, it's with the highest revision.
                                continue;
                            }
                        }

                        var objmem = cadPart.getObject(objId.IndxObj);
                        var aabbMin = new Vector3();
                        var aabbMax = new Vector3();
                        if (objmem.tree_index > 0)
                        {
                            var tree = cadPart.tree;
                            var node = tree.m_quantizedContiguousNodes[objmem.tree_index];
                            aabbMin = tree.unQuantize(ref node.aabbMin);
                            aabbMax = tree.unQuantize(ref node.aabbMax);
                        }

                        testFitObjects[objId] = new TestFitObject(exist, aabbMin, aabbMax);
                        visibleColors[objId.IndxObj] |= 256;
                    }
                }
            }
        }
        lock (testFitObjects)
        {
            IsExistTestFit = testFitObjects.Count > 0;
        }
    }

    /// <summary>
    /// Remove item from TestFit
    /// </summary>
    /// <param name="entitiesExcludeHeads">
    /// Exclude heads for instances, heads just copy from here, we exclude headers because we don't know new values, and when apply will found heads and index will be rebuild 
    /// </param>
    [Obsolete("Use ResetTestFit")]
    public void RemoveFromTestFit(IEnumerable<EntityID> entitiesExcludeHeads)
    {
        foreach (var exist in entitiesExcludeHeads)
        {
            var objIdList = treeModelSceneImpl?.GetRenderObjects(exist);
            if (objIdList?.Count > 0)
            {
                var instanceCadPart = instanceCadParts[objIdList[0].IndxInstanceCadPart] as InstanceCadPartRegular;
                var visibleColors = instanceCadPart.visible_colors;

                lock (testFitObjects)
                {
                    foreach (var objId in objIdList)
                    {
                        if (testFitObjects.TryGetValue(objId, out var testFitObject))
                        {
                            if (testFitObject.entityID.Equals(exist))
                            {
                                _ = testFitObjects.Remove(objId);
                                visibleColors[objId.IndxObj] &= ~256;
                            }
                        }
                    }
                }
            }
        }
        lock (testFitObjects)
        {
            IsExistTestFit = testFitObjects.Count > 0;
        }
    }

    public void ResetTestFit(IEnumerable<ResetTestFitArg> entitiesResetHeadPairs)
    {
        foreach (var resetHeads in entitiesResetHeadPairs)
        {
            var exist = resetHeads.exist;
            var objIdList = treeModelSceneImpl?.GetRenderObjects(exist);
            if (objIdList?.Count > 0)
            {
                var instanceCadPart = instanceCadParts[objIdList[0].IndxInstanceCadPart] as InstanceCadPartRegular;
                var visibleColors = instanceCadPart.visible_colors;

                lock (testFitObjects)
                {
                    foreach (var objId in objIdList)
                    {
                        if (testFitObjects.TryGetValue(objId, out var testFitObject))
                        {
                            if (testFitObject.entityID.Equals(exist))
                            {
                                if (resetHeads.target is { } target)
                                {
                                    testFitObjects[objId] = new TestFitObject(target, testFitObject.aabbMin, testFitObject.aabbMax);
                                }
                                else
                                {
                                    _ = testFitObjects.Remove(objId);
                                    visibleColors[objId.IndxObj] &= ~256;
                                }
                            }
                        }
                    }
                }
            }
        }
        lock (testFitObjects)
        {
            IsExistTestFit = testFitObjects.Count > 0;
        }
    }

    public void TestFitClear()
    {
        IsShowTestFit = false;
        IsExistTestFit = false;
        foreach (var objId in testFitObjects.Keys)
        {
            var instanceCadPart = instanceCadParts[objId.IndxInstanceCadPart] as InstanceCadPartRegular;
            instanceCadPart.visible_colors[objId.IndxObj] &= ~256;
        }
        lock (testFitObjects)
        {
            testFitObjects.Clear();
        }
        OnTestFitCleared?.Invoke();
    }
#endif

    #endregion //ICollider.Support

    #region TreeModelSceneImpl

    #region StartUnloadAll

    private void unloadAllLoaded()
    {
        foreach (InstanceCadPart instanceCadPart in instanceCadParts)
        {
            switch (instanceCadPart)
            {
                case InstanceCadPartRegular o:
                    if (o.AccessibleDraw)
                    {
                        CadPartRegular cadPart = o.cadPart;
                        foreach (Fragment fragment in o.ofragments)
                        {
                            fragment?.UnloadLoaded(cadPart);
                        }
                    }
                    break;
                case InstanceCadPartPointCloud o:
                    if (o.AccessibleDraw)
                    {
                        CadPartPointCloud cadPart = o.cadPart;
                        foreach (Fragment fragment in cadPart.fragments)
                        {
                            fragment?.UnloadLoaded(cadPart);
                        }
                    }
                    break;
            }
        }
    }

    private AproximateUseResources GetAproximateUseResources(List<EntityID> heads)
    {
        var aproximateUseResources = new AproximateUseResources { max_nofiles = -1, max_ram = (long)-1 };
        aproximateUseResources.db_nofiles = treeModelSceneImpl.items.Count * 3;
        foreach (var head in heads)
        {
            var icp = treeModelSceneImpl.GetInstanceCadPart(head);
            if (icp?.CadPartBase is not { } cadPart) continue;
            aproximateUseResources.ram += cadPart.memUsage.all;
            aproximateUseResources.ram += icp.memUsage.all;

            if (cadPart is CadPartRegular cadPartReqular)
            {
                var cpr = cadPartReqular.prj_cad_part;
                if (cpr.scene_props != null) aproximateUseResources.db_nofiles += 2;
                if (cpr.scene_user_props != null) aproximateUseResources.db_nofiles += 1;
            }
        }

        amazon.lib.Log.Write("AproximateUseResources: files {0}/{1}, mem {2:0.00}/{3:0.00} state:{4}",
            aproximateUseResources.db_nofiles, aproximateUseResources.max_nofiles,
            memMB(aproximateUseResources.ram), memMB(aproximateUseResources.max_ram),
            aproximateUseResources.State);

        return aproximateUseResources;
    }

    #endregion

    #region Native API for texture streaming

    // call dll only once for native setup, even if this member will be called multiple times
    static SupportedTextureFormat supportedTextureFormat
    {
        get
        {
            if (_supportedTextureFormat == SupportedTextureFormat.UNKNOWN)
            {
                _supportedTextureFormat = SceneBuilder_GetSupportedTextureFormat();
                amazon.lib.Log.Write("SupportedTextureFormat: {0}, maxTextureSize: {1}", _supportedTextureFormat.ToString(), SystemInfo.maxTextureSize);
            }
            return _supportedTextureFormat;
        }
    }
    public static NativeTextureFormat GetNativeTextureFormat()
    {
        switch (supportedTextureFormat)
        {
            case SupportedTextureFormat.PVRTC: return NativeTextureFormat.PVRTC;
            case SupportedTextureFormat.DXT: return NativeTextureFormat.DXT;
            default: return NativeTextureFormat.DEFAULT;
        }
    }

    #endregion

    #endregion

    public ITreeModel TreeModel => treeModelSceneImpl;

    public ITreeModelSwitchback TreeModelSwitchback => treeModelSceneImpl;

    #region Selections

    private void updatePartSelected(InstanceCadPart instanceCadPart, bool partIsSelected)
    {
        switch (instanceCadPart)
        {
            case InstanceCadPartPointCloud o:
                if (partIsSelected)
                {
                    o.visible_color |= 16;
                }
                else
                {
                    o.visible_color &= ~16;
                }
                break;
        }
    }
    private void updateObjectsSelected(InstanceCadPart instanceCadPart)
    {
        if (instanceCadPart is not InstanceCadPartRegular o || !o.AccessibleDraw)
        {
            return;
        }
        ArrayStates isSelectedStatesInHierarchy = instanceCadPart.dbc.IsSelectedStatesInHierarchy;
        int[] visibleColors = o.visible_colors;
        int num = visibleColors.Length;
        for (int i = 0; i < num; i++)
        {
            if (isSelectedStatesInHierarchy.IsSet(instanceCadPart.dbc.objectToEntityMap[i]))
            {
                visibleColors[i] |= 16;
            }
            else
            {
                visibleColors[i] &= ~16;
            }
        }
        RefreshRender(false);
    }
    private void setPartAllSelected(InstanceCadPart instanceCadPart)
    {
        switch (instanceCadPart)
        {
            case InstanceCadPartPointCloud o:
                o.visible_color |= 16;
                break;
        }
    }
    private void setObjectsAllSelected(InstanceCadPart instanceCadPart)
    {
        if (instanceCadPart is not InstanceCadPartRegular o || !o.AccessibleDraw)
        {
            return;
        }
        int[] visibleColors = o.visible_colors;
        int num = visibleColors.Length;
        for (int i = 0; i < num; i++)
        {
            visibleColors[i] |= 16;
        }
        RefreshRender(false);
    }
    #endregion Selections

    #region Hides

    private void updatePartHide(InstanceCadPart instanceCadPart, bool partIsHidden)
    {
        switch (instanceCadPart)
        {
            case InstanceCadPartPointCloud o:
                if (partIsHidden)
                {
                    o.visible_color |= 4;
                }
                else
                {
                    o.visible_color &= ~4;
                }
                break;
        }
        env.visibleChanged = true;
    }
    private void updateObjectsHide(InstanceCadPart instanceCadPart)
    {
        if (instanceCadPart is not InstanceCadPartRegular o || !o.AccessibleDraw)
        {
            return;
        }
        ArrayStates isHiddenStatesInHierarchy = instanceCadPart.dbc.IsHiddenStatesInHierarchy;
        int[] visibleColors = o.visible_colors;
        int num = visibleColors.Length;
        bool flag = true;
        for (int i = 0; i < num; i++)
        {
            if (isHiddenStatesInHierarchy.IsSet(instanceCadPart.dbc.objectToEntityMap[i]))
            {
                visibleColors[i] |= 4;
                continue;
            }
            flag = false;
            visibleColors[i] &= ~4;
        }
        if (flag)
        {
            instanceCadPart.visible_color |= 4;
        }
        else
        {
            instanceCadPart.visible_color &= ~4;
        }
        env.visibleChanged = true;
    }
    private void updatePartHideAndTransparency(InstanceCadPart instanceCadPart, bool partIsHidden)
    {
        switch (instanceCadPart)
        {
            case InstanceCadPartPointCloud o:
                if (partIsHidden)
                {
                    o.visible_color |= 4;
                    o.visible_color &= ~3;
                }
                else
                {
                    o.visible_color &= ~(4 | 3);
                }
                break;
        }
        env.visibleChanged = true;
    }
    private void updateObjectsHideAndTransparency(InstanceCadPart instanceCadPart)
    {
        if (instanceCadPart is not InstanceCadPartRegular o || !o.AccessibleDraw)
        {
            return;
        }
        ArrayStates isHiddenStatesInHierarchy = instanceCadPart.dbc.IsHiddenStatesInHierarchy;
        int[] visibleColors = o.visible_colors;
        int num = visibleColors.Length;
        bool flag = true;
        for (int i = 0; i < num; i++)
        {
            if (isHiddenStatesInHierarchy.IsSet(instanceCadPart.dbc.objectToEntityMap[i]))
            {
                visibleColors[i] |= 4;
                visibleColors[i] &= ~3;
                continue;
            }
            flag = false;
            visibleColors[i] &= ~(4 | 3);
        }
        if (flag)
        {
            instanceCadPart.visible_color |= 4;
        }
        else
        {
            instanceCadPart.visible_color &= ~4;
        }
        env.visibleChanged = true;
    }
    #endregion Hides

    #region Require

    private void updateObjectsRequire(InstanceCadPart instanceCadPart)
    {
        if (instanceCadPart is not InstanceCadPartRegular o || !o.AccessibleDraw)
        {
            return;
        }
        ArrayStates isRequiredStatesInHierarchy = instanceCadPart.dbc.IsRequiredStatesInHierarchy;
        int[] visibleColors = o.visible_colors;
        int num = visibleColors.Length;
        bool flag = false;
        for (int i = 0; i < num; i++)
        {
            if (isRequiredStatesInHierarchy.IsSet(instanceCadPart.dbc.objectToEntityMap[i]))
            {
                flag = true;
                visibleColors[i] |= 64;
            }
            else
            {
                visibleColors[i] &= ~64;
            }
        }

        if (flag)
        {
            instanceCadPart.visible_color |= 64;
        }
        else
        {
            instanceCadPart.visible_color &= ~64;
        }
        env.visibleChanged = true;
    }

    #endregion Require

    #region Colorizes

    private void updatePartSelectedColor(InstanceCadPart instanceCadPart, Color32 color, bool partIsSelected)
    {
        switch (instanceCadPart)
        {
            case InstanceCadPartPointCloud o:
                if (partIsSelected)
                {
                    int num = VisibleColor.ToVisibleColor(color);
                    o.visible_color = (o.visible_color & 0x010001FF) | num;
                }
                break;
        }
    }
    private void updateObjectsSelectedColor(InstanceCadPart instanceCadPart, Color32 color)
    {
        if (instanceCadPart is not InstanceCadPartRegular o || !o.AccessibleDraw)
        {
            return;
        }
        ArrayStates isSelectedStatesInHierarchy = instanceCadPart.dbc.IsSelectedStatesInHierarchy;
        int[] visibleColors = o.visible_colors;
        int num = VisibleColor.ToVisibleColor(color);
        int num2 = visibleColors.Length;
        for (int i = 0; i < num2; i++)
        {
            if (isSelectedStatesInHierarchy.IsSet(o.dbc.objectToEntityMap[i]))
            {
                if (VisibleColor.Clash(visibleColors[i]))
                {
                    visibleColors[i] |= 8;
                    o.saveR_colors[i] = color.r;
                    o.saveG_colors[i] = color.g;
                    o.saveB_colors[i] = color.b;
                    continue;
                }

                visibleColors[i] = (visibleColors[i] & 0x010001FF) | num;
            }
        }
    }
    #endregion Colorizes

    #region Transparents

    private void setPartAllUntransparent(InstanceCadPart instanceCadPart)
    {
        switch (instanceCadPart)
        {
            case InstanceCadPartPointCloud o:
                o.visible_color &= ~3;
                break;
        }
    }
    private void setObjectsAllUntransparent(InstanceCadPart instanceCadPart)
    {
        if (instanceCadPart is not InstanceCadPartRegular o || !o.AccessibleDraw)
        {
            return;
        }
        int[] visibleColors = o.visible_colors;
        int num = visibleColors.Length;
        for (int i = 0; i < num; i++)
        {
            visibleColors[i] &= ~3;
        }
    }
    private void updatePartSelectedIsolateInTransparency(InstanceCadPart instanceCadPart, Color32 color, bool partIsSelected)
    {
        switch (instanceCadPart)
        {
            case InstanceCadPartPointCloud o:
                if (partIsSelected)
                {
                    o.visible_color &= ~3;
                }
                else
                {
                    o.visible_color = (o.visible_color & ~3) | TransparencyV5.Color2Bits(color);
                }
                break;
        }
    }
    private void updateObjectsSelectedIsolateInTransparency(InstanceCadPart instanceCadPart, Color32 color)
    {
        if (instanceCadPart is not InstanceCadPartRegular o || !o.AccessibleDraw)
        {
            return;
        }
        int num = TransparencyV5.Color2Bits(color);
        ArrayStates isSelectedStatesInHierarchy = instanceCadPart.dbc.IsSelectedStatesInHierarchy;
        int[] visibleColors = o.visible_colors;
        int num2 = visibleColors.Length;
        for (int i = 0; i < num2; i++)
        {
            if (isSelectedStatesInHierarchy.IsSet(instanceCadPart.dbc.objectToEntityMap[i]))
            {
                visibleColors[i] &= ~3;
            }
            else
            {
                visibleColors[i] = (visibleColors[i] & ~3) | num;
            }
        }
    }
    private void updatePartSelectedTransparent(InstanceCadPart instanceCadPart, Color32 color, bool partIsSelected)
    {
        switch (instanceCadPart)
        {
            case InstanceCadPartPointCloud o:
                if (partIsSelected)
                {
                    o.visible_color = (o.visible_color & ~3) | TransparencyV5.Color2Bits(color);
                }
                break;
        }
    }
    private void updateObjectsSelectedTransparent(InstanceCadPart instanceCadPart, Color32 color)
    {
        if (instanceCadPart is not InstanceCadPartRegular o || !o.AccessibleDraw)
        {
            return;
        }
        int num = TransparencyV5.Color2Bits(color);
        ArrayStates isSelectedStatesInHierarchy = instanceCadPart.dbc.IsSelectedStatesInHierarchy;
        int[] visibleColors = o.visible_colors;
        int num2 = visibleColors.Length;
        for (int i = 0; i < num2; i++)
        {
            if (isSelectedStatesInHierarchy.IsSet(instanceCadPart.dbc.objectToEntityMap[i]))
            {
                visibleColors[i] = (visibleColors[i] & ~3) | num;
            }
        }
    }
    #endregion Transparents

    #region Resets

    private void updatePartSelectedResetColor(InstanceCadPart instanceCadPart, bool partIsSelected)
    {
        const int mask = 0x010001F7;
        switch (instanceCadPart)
        {
            case InstanceCadPartPointCloud o:
                if (partIsSelected)
                {
                    o.visible_color &= mask;
                }
                break;
        }
    }
    private void updateObjectsSelectedResetColor(InstanceCadPart instanceCadPart)
    {
        if (instanceCadPart is not InstanceCadPartRegular o || !o.AccessibleDraw)
        {
            return;
        }
        ArrayStates isSelectedStatesInHierarchy = instanceCadPart.dbc.IsSelectedStatesInHierarchy;
        int[] visibleColors = o.visible_colors;
        int num = visibleColors.Length;
        const int mask = 0x010001F7;
        for (int i = 0; i < num; i++)
        {
            if (isSelectedStatesInHierarchy.IsSet(o.dbc.objectToEntityMap[i]))
            {
                if (VisibleColor.Clash(visibleColors[i]))
                {
                    visibleColors[i] &= ~8;
                    o.saveR_colors[i] = 0;
                    o.saveG_colors[i] = 0;
                    o.saveB_colors[i] = 0;
                    continue;
                }

                visibleColors[i] &= mask;
            }
        }
    }
    private void updatePartSelectedResetTransparency(InstanceCadPart instanceCadPart, bool partIsSelected)
    {
        switch (instanceCadPart)
        {
            case InstanceCadPartPointCloud o:
                if (partIsSelected)
                {
                    o.visible_color &= ~3;
                }
                break;
        }
    }
    private void updateObjectsSelectedResetTransparency(InstanceCadPart instanceCadPart)
    {
        if (instanceCadPart is not InstanceCadPartRegular o || !o.AccessibleDraw)
        {
            return;
        }
        ArrayStates isSelectedStatesInHierarchy = instanceCadPart.dbc.IsSelectedStatesInHierarchy;
        int[] visibleColors = o.visible_colors;
        int num = visibleColors.Length;
        const int mask = ~3;
        for (int i = 0; i < num; i++)
        {
            if (isSelectedStatesInHierarchy.IsSet(instanceCadPart.dbc.objectToEntityMap[i]))
            {
                visibleColors[i] &= mask;
            }
        }
    }
    private void updatePartResetColor(InstanceCadPart instanceCadPart)
    {
        const int mask = 0x010001F7;
        switch (instanceCadPart)
        {
            case InstanceCadPartPointCloud o:
                o.visible_color &= mask;
                break;
        }
    }
    private void updateObjectsResetColor(InstanceCadPart instanceCadPart)
    {
        if (instanceCadPart is not InstanceCadPartRegular o || !o.AccessibleDraw)
        {
            return;
        }
        int[] visibleColors = o.visible_colors;
        int num = visibleColors.Length;
        const int mask = 0x010001F7;
        for (int i = 0; i < num; i++)
        {
            if (VisibleColor.Clash(visibleColors[i]))
            {
                visibleColors[i] &= ~8;
                o.saveR_colors[i] = 0;
                o.saveG_colors[i] = 0;
                o.saveB_colors[i] = 0;
                continue;
            }

            visibleColors[i] &= mask;
        }
    }
    private void updatePartResetTransparency(InstanceCadPart instanceCadPart)
    {
        switch (instanceCadPart)
        {
            case InstanceCadPartPointCloud o:
                o.visible_color &= ~3;
                break;
        }
    }
    private void updateObjectsResetTransparency(InstanceCadPart instanceCadPart)
    {
        if (instanceCadPart is not InstanceCadPartRegular o || !o.AccessibleDraw)
        {
            return;
        }
        int[] visibleColors = o.visible_colors;
        int num = visibleColors.Length;
        const int mask = ~3;
        for (int i = 0; i < num; i++)
        {
            visibleColors[i] &= mask;
        }
    }
    #endregion Resets

    #region PartForester

    private void updatePartAllHideRequireSelect(InstanceCadPart instanceCadPart, bool partIsSelected, bool partIsHidden)
    {
        switch (instanceCadPart)
        {
            case InstanceCadPartPointCloud o:
                if (partIsSelected)
                {
                    o.visible_color |= 16;
                }
                else
                {
                    o.visible_color &= ~16;
                }
                bool heed = (o.visible_color & 4) != 0;
                if (partIsHidden != heed)
                {
                    env.visibleChanged = true;
                }
                if (partIsHidden)
                {
                    o.visible_color |= 4;
                }
                else
                {
                    o.visible_color &= ~4;
                }
                break;
        }
    }

    private void updateObjectsAllHideRequireSelect(InstanceCadPart instanceCadPart)
    {
        if (instanceCadPart is not InstanceCadPartRegular o || !o.AccessibleDraw)
        {
            return;
        }
        ArrayStates isSelectedStatesInHierarchy = instanceCadPart.dbc.IsSelectedStatesInHierarchy;
        ArrayStates isHiddenStatesInHierarchy = instanceCadPart.dbc.IsHiddenStatesInHierarchy;
        ArrayStates isRequiredStatesInHierarchy = instanceCadPart.dbc.IsRequiredStatesInHierarchy;
        int[] visibleColors = o.visible_colors;
        int num = visibleColors.Length;
        bool flag = true;
        bool flag2 = false;
        var isSetBufSelected = new ArrayStates.IsSetBuffer(isSelectedStatesInHierarchy);
        for (int i = 0; i < num; i++)
        {
            int entityId = instanceCadPart.dbc.objectToEntityMap[i];

            int visibleColor = visibleColors[i];
            if (isSetBufSelected.IsSet(entityId))
            {
                visibleColor |= 16;
            }
            else
            {
                visibleColor &= ~16;
            }
            bool h = isSetBufSelected.IsSet(isHiddenStatesInHierarchy);
            bool i2 = (visibleColor & 4) != 0;
            if (h != i2)
            {
                env.visibleChanged = true;
            }
            if (h)
            {
                visibleColor |= 4;
            }
            else
            {
                flag = false;
                visibleColor &= ~4;
            }
            bool j = isSetBufSelected.IsSet(isRequiredStatesInHierarchy);
            bool k = (visibleColor & 64) != 0;
            if (j != k)
            {
                env.visibleChanged = true;
            }
            if (j)
            {
                flag2 = true;
                visibleColor |= 64;
            }
            else
            {
                visibleColor &= ~64;
            }

            visibleColors[i] = visibleColor;
        }

        if (flag2)
        {
            instanceCadPart.visible_color |= 64;
        }
        else
        {
            instanceCadPart.visible_color &= ~64;
        }

        if (flag)
        {
            instanceCadPart.visible_color |= 4;
        }
        else
        {
            instanceCadPart.visible_color &= ~4;
        }
    }

    private void updateObjectsSetClashes(InstanceCadPart instanceCadPart, bool IsOpaque, Color32 color)
    {
        if (instanceCadPart is not InstanceCadPartRegular o || !o.AccessibleDraw)
        {
            return;
        }
        ArrayStates isSelectedStatesInHierarchy = instanceCadPart.dbc.IsSelectedStatesInHierarchy;
        int[] visibleColors = o.visible_colors;
        int num = visibleColors.Length;
        int num2 = 192;
        if (IsOpaque)
        {
            num2 |= 0x01000000;
        }
        for (int i = 0; i < num; i++)
        {
            if (isSelectedStatesInHierarchy.IsSet(o.dbc.objectToEntityMap[i]))
            {
                int num3 = visibleColors[i];
                if (!VisibleColor.Clash(num3))
                {
                    o.saveR_colors[i] = (byte)((num3 >> 24) & 0xFF);
                    o.saveG_colors[i] = (byte)((num3 >> 16) & 0xFF);
                    o.saveB_colors[i] = (byte)((num3 >> 8) & 0xFF);
                }
                visibleColors[i] = (((color.r << 24) | (color.g << 16) | (color.b << 8)) & ~0x010001FF) | num2 | (num3 & 0x17F);
            }
        }
    }

    #endregion PartForester
    #endregion TreeModelSceneImpl
}
