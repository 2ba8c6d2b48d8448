/*
 * Runs one step of the scene builder's background thread. It reads camera, clip-plane and revision
 * data from env under its lock, then either rebuilds the render work list by walking each drawable
 * instance's tree front to back, or refreshes the existing list in place. It then batches small
 * mesh fragments into shared combined fragments and queues loads. threadStepN drives the step,
 * threadCombine turns renderList.ThreadWorkItems into ThreadItems plus a load queue while reusing
 * slots in thread.combineMap across steps, and threadCheckUnload moves instances through the
 * Request, Wait and Done unload states. Memory is handled in bands: below red_mem the step waits
 * for a wakeup, above max_mem garbage collection runs first, and above green_mem plus half the
 * yellow zone it runs again after combining.
 */
using System;
using UnityEngine;


public sealed partial class SceneBuilder {

    /// <summary>
    /// Works in four passes over renderList.ThreadWorkItems: recheck existing combined fragments,
    /// sort items into solo draws or combine slots under a frustum-memory budget, resolve the
    /// preload queue into the thread's load loop, then recycle the combine slots. Returns true when
    /// a regular item had an empty fragment slot while the screenshot state was still before
    /// ThreadBVH; threadStepN turns that into a wakeup.
    /// </summary>
    bool threadCombine() {
        int count, i, indxFragment;

        bool bReturnUnloadEquired = false;

        count = renderList.ThreadWorkItems.Count;
        for (i = 0; i < count; i++) {
            var item = renderList.ThreadWorkItems[i];
            // The regular access is tried first, and the point-cloud access is only looked at when
            // the regular one is invalid.
            GetObjAccess(item.objId, out ObjRegularAccess access, out ObjPointCloudAccess accessPointCloud);
            if (access.IsValid) {
                var fragment = access.instanceCadPart.ofragments[access.Const.ofragment_index + item.fragment_offset];
                if (fragment != null) {
                    // Fragments with a zero strategy_tick are skipped here. The others have it
                    // cleared and, when they are combined fragments, are checked against this
                    // item.
                    if (fragment.strategy_tick != 0) {
                        fragment.ClearStrategyTick(access.instanceCadPart.cadPart);
                        if (fragment is FragmentCombine fragmentCombine) {
                            // A combine is flushed when the item is hidden or in test-fit mode. It
                            // is also flushed when any member object is no longer reachable, has a
                            // different visible colour, or has a slot that no longer points at
                            // this combine. A mismatch in one member flushes the whole batch.
                            var isFlushMesh = VisibleColor.Hide(item.visible_color) || VisibleColor.TestFit(item.visible_color);
                            if (!isFlushMesh) {
                                foreach (var fragmentCombineItem in fragmentCombine.items) {
                                    if (!GetObjRegularAccess(fragmentCombineItem.objId, out var access2)) {
                                        isFlushMesh = true;
                                        break;
                                    }
                                    if (access2.visible_color != item.visible_color) {
                                        isFlushMesh = true;
                                        break;
                                    }
                                    if(access2.instanceCadPart.ofragments[access2.Const.ofragment_index + fragmentCombineItem.fragment_offset] != fragmentCombine) {
                                        isFlushMesh = true;
                                        break;
                                    }
                                }
                            }
                            if (isFlushMesh) {
                                // Any mismatch hands the whole combine to threadDestroy. Otherwise
                                // the combine only takes on the item's current colour, which the
                                // next step compares against.
                                threadDestroy(fragmentCombine, true);
                            } else {
                                fragmentCombine.visible_color = item.visible_color;
                            }
                        }
                    }
                }
            } else if(accessPointCloud.IsValid) {
                // Point-cloud fragments are indexed through the cad part's own fragments array,
                // not through an instance slot table.
                var cadPartPointCloud = accessPointCloud.instanceCadPart.cadPart;
                indxFragment = accessPointCloud.indxFragment;
                cadPartPointCloud.fragments[indxFragment].ClearStrategyTick(cadPartPointCloud);
            }
        }
        // The second pass spends a budget. cur_check_frustum_mem starts at min_frustum_mem and
        // grows with each combined fragment's driver memory. Once it passes max_frustum_mem, the
        // remaining items are not processed in this step.
        strategy.cur_check_frustum_mem = strategy.min_frustum_mem;
        for (i = 0; i < count; i++) {
            if (strategy.cur_check_frustum_mem > strategy.max_frustum_mem)
                break;
            var item = renderList.ThreadWorkItems[i];
            // Hidden items are neither drawn nor loaded.
            if (VisibleColor.Hide(item.visible_color))
                continue;

            GetObjAccess(item.objId, out ObjRegularAccess access, out ObjPointCloudAccess accessPointCloud);
            if (access.IsValid) {

                var instanceCadPart = access.instanceCadPart;
                var cadPart = instanceCadPart.cadPart;

                var fragment = instanceCadPart.ofragments[access.Const.ofragment_index + item.fragment_offset];
                // An empty slot means no fragment is assigned to this instance yet. Before the
                // screenshot reaches ThreadBVH, this asks for another step through the return
                // value.
                if (fragment == null) {
                    if (screenShot.state < ScreenShot.State.ThreadBVH) {
                        bReturnUnloadEquired = true;
                    }
                    continue;
                }

                if (fragment is FragmentCombine fragmentCombine) {
                    // A combine built in an earlier step is reused as is. A render_tick equal to
                    // cur_tick means another member item already added it this step, so it is
                    // neither queued again nor added a second time to ThreadItems.
                    if (fragmentCombine.IsNotLoaded && fragmentCombine.render_tick != strategy.cur_tick) {
                        thread.PreLoadingList.AddLast(new FragmentLoad() {
                            cadPart = cadPart,
                            fragment = fragmentCombine
                        });
                    }
                    fragmentCombine.MemCheckFrustum(cadPart);
                    if (fragmentCombine.render_tick != strategy.cur_tick) {
                        fragmentCombine.render_tick = strategy.cur_tick;
                        renderList.ThreadItems.Add(item);
                    }
                    continue;
                }

                // Anything that is not a combine is treated as FragmentMem here, and its material
                // supplies the shader type tested below.
                var fragmentMem = fragment as FragmentMem;
                var materialMem = cadPart.materials[fragmentMem.MaterialIndex];

                var shaderType = materialMem.shaderType;
                // Fragments with topology 1 take the empty branch, so they are neither queued for
                // loading nor added to the render list here.
                if (fragmentMem.def.topology == 1) {
                } else if (VisibleColor.TestFit(item.visible_color) || fragmentMem.def.verticesCount > MaxCombineVertixesCount * 0.5f || fragmentMem.def.indicesCount > MaxCombineIndexesCount * 0.5f || shaderType == ralveto.ShaderType.Billboard || shaderType == ralveto.ShaderType.Billboard16) {
                    if (fragment.IsNotLoaded) {
                        thread.PreLoadingList.AddLast(new FragmentLoad() {
                            cadPart = cadPart,
                            fragment = fragment
                        });
                    }
                    fragment.MemCheckFrustum(cadPart);
                    renderList.ThreadItems.Add(item);
                } else {
                    // The combine slot key packs the low 32 bits of visible_color, topology from
                    // bit 32, material uniqueIndex from bit 35 and exist from bit 57. Example:
                    // colour 0x10, topology 0, uniqueIndex 1 and exist 0 give 0x10 | (1 << 35) =
                    // 0x800000010. Fragments sharing colour, material, topology and exist map to
                    // the same slot.
                    long idx = item.visible_color & 0xffffffff;
                    idx |= ((long)materialMem.uniqueIndex) << 35;
                    idx |= ((long)fragmentMem.def.topology) << 32;
                    idx |= ((long)fragmentMem.def.exist) << 57;

                    // A slot lives in thread.combineMap across steps. A new slot starts with a
                    // fresh combine that carries the item's colour and material, and the material
                    // gets MemCheckFrustum like a drawn fragment.
                    if (!thread.combineMap.TryGetValue(idx, out var combineSlot)) {
                        combineSlot = new ThreadCombineSlot() {
                            fragmentCombine = fragmentCombine_New()
                        };
                        combineSlot.fragmentCombine.visible_color = item.visible_color;
                        combineSlot.fragmentCombine.materialMem = cadPart.materials[fragmentMem.MaterialIndex];
                        combineSlot.fragmentCombine.materialMem.MemCheckFrustum(cadPart);
                        thread.combineMap.Add(idx, combineSlot);
                    }

                    // When this fragment would push either count past its limit, the slot switches
                    // to a fresh combine and resets its counters. The earlier combine stays
                    // reachable through the preload entry already queued for it. Example: 900
                    // vertices in a slot plus a 200-vertex fragment exceed a 1000 limit, so the
                    // fragment starts the new batch.
                    if (combineSlot.verticesCount + fragmentMem.def.verticesCount > MaxCombineVertixesCount || combineSlot.indicesCount + fragmentMem.def.indicesCount > MaxCombineIndexesCount) {
                        combineSlot.fragmentCombine = fragmentCombine_New();
                        combineSlot.fragmentCombine.visible_color = item.visible_color;
                        combineSlot.fragmentCombine.materialMem = cadPart.materials[fragmentMem.MaterialIndex];
                        combineSlot.fragmentCombine.materialMem.MemCheckFrustum(cadPart);
                        combineSlot.verticesCount = 0;
                        combineSlot.indicesCount = 0;
                    }
                    combineSlot.verticesCount += fragmentMem.def.verticesCount;
                    combineSlot.indicesCount += fragmentMem.def.indicesCount;
                    combineSlot.fragmentCombine.items.Add(new Fragment.FragmentCombineItem() {
                        objId = item.objId,
                        fragment_offset = item.fragment_offset
                    });
                    // The combine's memUsage sums its members' usage. The member's driver memory
                    // also counts against the frustum budget checked at the top of the loop.
                    combineSlot.fragmentCombine.memUsage.Inc(fragmentMem.memUsage);
                    strategy.cur_check_frustum_mem += fragmentMem.memUsage.driver;
                    // The first item to land in a combine this step queues the combine for loading
                    // and stands in the render list for the whole batch. Later members only join
                    // its items.
                    if (combineSlot.fragmentCombine.render_tick != strategy.cur_tick) {
                        thread.PreLoadingList.AddLast(new FragmentLoad() {
                            cadPart = cadPart,
                            fragment = combineSlot.fragmentCombine
                        });
                        combineSlot.fragmentCombine.render_tick = strategy.cur_tick;
                        renderList.ThreadItems.Add(item);
                    }
                }
                continue;
            }

            // Point-cloud fragments are never combined. Each one is queued when not loaded, passed
            // to MemCheckFrustum and drawn alone.
            if (accessPointCloud.IsValid) {
                var cadPart = accessPointCloud.instanceCadPart.cadPart;
                indxFragment = accessPointCloud.indxFragment;
                var fragment = cadPart.fragments[indxFragment];

                if (fragment.IsNotLoaded) {
                    thread.PreLoadingList.AddLast(new FragmentLoad() {
                        cadPart = cadPart,
                        fragment = fragment
                    });
                }
                fragment.MemCheckFrustum(cadPart);
                renderList.ThreadItems.Add(item);
            }
        }
        // The third pass drains PreLoadingList into the thread's load loop and ends when First()
        // yields an entry with a null cadPart. Entries whose fragment is already loaded are passed
        // over.
        thread.loadLoopReset();
        while (true) {
            var fragmentLoad = thread.PreLoadingList.First();
            if (fragmentLoad.cadPart == null) {
                break;
            }

            var fragment = fragmentLoad.fragment;
            if (fragment.IsNotLoaded) {
                // Plain mesh and point-cloud fragments go straight to the load loop. So does a
                // combine whose nonzero useCounter shows it is already active.
                if (fragment is FragmentMem || fragment is FragmentPointCloud) {
                    thread.loadLoopAdd(fragmentLoad);
                    continue;
                }

                var fragmentCombine = fragment as FragmentCombine;
                if (fragmentCombine.useCounter != 0) {
                    thread.loadLoopAdd(fragmentLoad);
                    continue;
                }
                // Activating a combine sets useCounter to the member count and takes the material
                // with Use against the first member's cad part. Each member's slot is then pointed
                // at the combine, and the fragment it held is released with UnUse. A released
                // fragment that reaches zero uses and allows GC is pushed to the front of
                // worksList under its lock.
                if (fragmentCombine.items.Count > 1) {
                    fragmentCombine.useCounter = fragmentCombine.items.Count;

                    GetObjRegularAccess(fragmentCombine.items[0].objId, out var access);
                    var cadPart = access.instanceCadPart.cadPart;
                    fragmentCombine.materialMem.Use(access.instanceCadPart.cadPart);

                    foreach (var fragmentCombineItem in fragmentCombine.items) {
                        GetObjRegularAccess(fragmentCombineItem.objId, out var access2);
                        var accessConst = access2.Const;
                        var fragment2 = access2.instanceCadPart.ofragments[accessConst.ofragment_index + fragmentCombineItem.fragment_offset];
                        access2.instanceCadPart.ofragments[accessConst.ofragment_index + fragmentCombineItem.fragment_offset] = fragmentCombine;
                        fragment2.UnUse(access2.instanceCadPart.cadPart);
                        if (fragment2.useCounter == 0 && fragment2.IsEnableGC) {
                            lock (worksList) { 
                                worksList.AddFirst(new FragmentLoad() {
                                    cadPart = access2.instanceCadPart.cadPart,
                                    fragment = fragment2
                                });
                            }
                        }
                    }

                    thread.loadLoopAdd(cadPart, fragmentCombine);
                } else {
                    // A single-member combine is never activated. The fragment in the member's own
                    // slot is loaded instead, and only when it is not loaded yet.
                    var fragmentCombineItem = fragmentCombine.items[0];
                    GetObjRegularAccess(fragmentCombineItem.objId, out var access);
                    fragment = access.instanceCadPart.ofragments[access.Const.ofragment_index + fragmentCombineItem.fragment_offset];
                    if (fragment.IsNotLoaded) {
                         thread.loadLoopAdd(access.instanceCadPart.cadPart, fragment);
                    }
                }
            }
        }
        // Entries left in the preload list are discarded before ThreadToBuf is called on the
        // render list.
        thread.PreLoadingList.Clear();
        renderList.ThreadToBuf();

        // The fourth pass recycles slots for the next step. A combine with one member or a zero
        // useCounter was not activated, so it is emptied and kept. An activated combine now
        // belongs to its members' slots, so the slot gets a fresh combine with the same colour and
        // material. The counters always return to zero.
        foreach (var keyValue in thread.combineMap) {
            var combineSlot = keyValue.Value;
            int fragmentCombineCount = combineSlot.fragmentCombine.items.Count;
            if (fragmentCombineCount > 0) {
                if (fragmentCombineCount == 1 || combineSlot.fragmentCombine.useCounter == 0) {
                    combineSlot.fragmentCombine.items.Clear();
                    combineSlot.fragmentCombine.memUsage.clear();
                } else {
                    var fragmentCombineOld = combineSlot.fragmentCombine;
                    combineSlot.fragmentCombine = fragmentCombine_New();
                    combineSlot.fragmentCombine.visible_color = fragmentCombineOld.visible_color;
                    combineSlot.fragmentCombine.materialMem = fragmentCombineOld.materialMem;
                }
            }
            combineSlot.verticesCount = 0;
            combineSlot.indicesCount = 0;
        }

        return bReturnUnloadEquired;
    }

    /// <summary>
    /// Computes a priority limit as the reciprocal of the squared size of two pixels (ppu).
    /// Orthographic: size 5 at 1000 pixels high gives scale 20/1000 = 0.02 and a limit of 2500.
    /// Perspective uses the field of view in degrees divided by 180: 60 degrees at 1080 pixels
    /// gives 120/194400 ≈ 6.17e-4, squared ≈ 3.81e-7, for a limit of about 2.62e6.
    /// </summary>
    float computeLimitPriority(Camera cam) {
        float ppu = 2.0f;
        if (cam.orthographic) {
            float scale = (2.0f * cam.orthographicSize * ppu) / cam.pixelHeight;
            float scale2 = scale * scale;
            return 1.0f / scale2;
        }
        var fov = cam.fieldOfView * ppu / (180.0f * cam.pixelHeight);
        float threshold = fov * fov;
        return 1.0f / threshold;
    }

    /// <summary>
    /// Runs one step of the builder thread. Below red_mem it blocks on threadEvent until woken; at
    /// or above red_mem it goes straight on. Any exception is logged, and every exit clears
    /// threadStepActive in finally.
    /// </summary>
    void threadStepN() {
        try {
            if (strategy.cur_mem < strategy.red_mem) {
                thread.threadEvent.WaitOne();
            }
            thread.threadStepActive = true;
            thread.threadWakeuped = false;
            // Run is checked after the wait and again between later phases, so a stop request ends
            // the step early.
            if (!thread.Run) {
                return;
            }

            bool bRestart;
            // strategy.Update can itself ask for a full rebuild, and the env checks below can add
            // to that.
            bRestart = strategy.Update(this);
            
            bool bFlushCombine = false;


            float zNear;
            float zFar;
            float zShadow;
            Plane[] frustumPlanes;
            Plane[] frustumPlanesShadow = null;
            Plane[] boxPlanes = null;
            bool renderAll;
            Vector3 fromSun;

            bool isCameraOrtho;

            bool isReturnUnloadEquired = false;

            long overMem;
            long toGcMem;

            // Values are read from env under env.Lock; array fields such as FrustumPlanes and
            // BoxPlanes are taken by reference. A changed revision forces a rebuild and a changed
            // revision_combined resets combines. breakByWalkCount forces a rebuild and a wakeup at
            // the end of the step.
            lock (env.Lock) {
                if (thread.env_revision != env.revision) {
                    bRestart = true;
                }
                thread.env_revision = env.revision;
                if (thread.env_revision_combined != env.revision_combined) {
                    bFlushCombine = true;
                    thread.env_revision_combined = env.revision_combined;
                }
                if (thread.breakByWalkCount) {
                    thread.breakByWalkCount = false;
                    bRestart = true;
                    isReturnUnloadEquired = true;
                }
                thread.CameraOrtho = env.CameraOrtho;
                thread.CameraPos = env.CameraPos;
                thread.LimitPriority = env.LimitPriority;
                thread.NearClipPlane = env.NearClipPlane;

                frustumPlanes = env.FrustumPlanes;
                zNear = env.NearClipPlane;
                zFar = env.FarClipPlane;
                zShadow = env.ShadowClipPlane;

                boxPlanes = env.BoxPlanes;

                // Clip planes go after the six frustum planes. Six clip planes fill
                // FrustumPlanesClip6 at indexes 6 to 11. Any other count uses FrustumPlanesClip1,
                // with only its first plane at index 6. Indexes 0 to 5 are filled later, outside
                // the lock.
                if (env.FrustumPlanesClip != null) {
                    if (env.FrustumPlanesClip.Length == 6) {
                        thread.FrustumPlanesClip = thread.FrustumPlanesClip6;
                        for (int i = 0; i < 6; i++) {
                            thread.FrustumPlanesClip6[6 + i] = env.FrustumPlanesClip[i];
                        }
                    } else {
                        thread.FrustumPlanesClip = thread.FrustumPlanesClip1;
                        thread.FrustumPlanesClip1[6] = env.FrustumPlanesClip[0];
                    }
                } else {
                    thread.FrustumPlanesClip = null;
                }

                fromSun = env.FromSun;
                renderAll = env.RenderAll;
            }

            // Without frustum planes there is nothing to walk, so only the unload states advance.
            if (frustumPlanes == null) {
                threadCheckUnload();
                return;
            }

            // Shadow planes are built only when the shadow distance lies beyond the near plane. A
            // twelve-plane clip never gets them, and a single clip plane gets them only when its
            // normal has a positive dot product with fromSun.
            if (zShadow > zNear) {
                var addShadow = thread.FrustumPlanesClip?.Length != 12;
                if (addShadow) {
                    if (thread.FrustumPlanesClip?.Length == 7) {
                        addShadow = Vector3.Dot(thread.FrustumPlanesClip[6].normal, fromSun) > 0.0f;
                    }
                }
                if (addShadow) {
                    frustumPlanesShadow = makePlanesForShadows(frustumPlanes, zNear, zShadow, thread.CameraPos, fromSun);
                }
            }

            isCameraOrtho = thread.CameraOrtho;

            // The six frustum planes fill the front of the clip array, which then replaces
            // frustumPlanes as frustum plus clip planes.
            if (thread.FrustumPlanesClip != null) {
                for (int i = 0; i < 6; i++) {
                    thread.FrustumPlanesClip[i] = frustumPlanes[i];
                }
                frustumPlanes = thread.FrustumPlanesClip;
            }

            thread.MaxDistance = zFar;

            // Combines are reset before any walk or combine pass of this step.
            if (bFlushCombine) {
                threadResetCombine();
            }

            // The excess over max_mem is read under lock_mem and collected before the walk.
            overMem = 0;
            lock (strategy.lock_mem) {
                overMem = strategy.cur_mem - strategy.max_mem;
            }
            if (overMem > 0) {
                threadGC(overMem);
            }

            // ThreadItems and the walk counters reset every step; ThreadWorkItems is kept unless a
            // rebuild follows.
            renderList.ThreadItems.Clear();
            strategy.cur_check_frustum_mem = strategy.min_frustum_mem;
            thread.WalkFragments = 0;

            // A full rebuild feeds test-fit objects first, for as long as threadBvhFuncObject
            // returns true. The root walker is then set up with priorityStackFB and run twice.
            if (bRestart) {
                renderList.ThreadWorkItems.Clear();
                if (IsShowTestFit && IsExistTestFit) {
                    lock (testFitObjects) {
                        foreach (var objID in testFitObjects.Keys) {
                            if (!threadBvhFuncObject(instanceCadParts[objID.IndxInstanceCadPart], 0, objID.IndxObj)) {
                                break;
                            }
                        }
                    }
                }

                thread.walkerRoot.Set(thread.priorityStackFB);

                // Pass 0 (requeredStep true) configures every instance walker, but pushes regular
                // ones only when their colour is Required. Pass 1 pushes all the already
                // configured walkers without reconfiguring them. So Required instances are
                // processed on their own first, then every instance is processed together.
                // Point-cloud walkers are pushed only in pass 1.
                for (int i = 0; i < 2; i++) {
                    thread.requeredStep = i == 0;
                    thread.walkerRoot.Reset();
                    // RenderAll walks against the six box planes instead of the camera frustum and
                    // adds no shadow walkers. Without exactly six box planes, nothing is pushed.
                    if (renderAll) {
                        if (boxPlanes != null && boxPlanes.Length == 6) {
                            foreach (var cad in cads) {
                                foreach (var instanceCadPart in cad.instanceCadParts) {
                                    if (!instanceCadPart.AccessibleDraw) {
                                        continue;
                                    }
                                    instanceCadPart.thread_visible_color = instanceCadPart.visible_color;
                                    if (VisibleColor.Hide(instanceCadPart.thread_visible_color)) {
                                        continue;
                                    }
                                    if (instanceCadPart is InstanceCadPartRegular icad) {
                                        if (thread.requeredStep) {
                                            // The camera position is moved into the instance's
                                            // local space with matrix_inverse, and the planes are
                                            // transformed with matrix into the instance's reusable
                                            // plane6 array.
                                            var camPos = instanceCadPart.matrix_inverse.MultiplyPoint3x4(thread.CameraPos);
                                            var planes = instanceCadPart.plane6;
                                            TransformPlanes(instanceCadPart.matrix, boxPlanes, planes);
                                            icad.walkerFrontToBackPlanes.Set(icad.cadPart.tree, instanceCadPart, thread.BvhFProcessObject,
                                                camPos, planes, !isCameraOrtho, thread.LimitPriority);
                                            if (VisibleColor.Required(instanceCadPart.thread_visible_color)) {
                                                thread.walkerRoot.PushRoot(icad.walkerFrontToBackPlanes);
                                            }
                                        } else {
                                            thread.walkerRoot.PushRoot(icad.walkerFrontToBackPlanes);
                                        }
                                    } else if (instanceCadPart is InstanceCadPartPointCloud icadPC) {
                                        if (thread.requeredStep) {
                                            var camPos = instanceCadPart.matrix_inverse.MultiplyPoint3x4(thread.CameraPos);
                                            var planes = instanceCadPart.plane6;
                                            TransformPlanes(instanceCadPart.matrix, boxPlanes, planes);
                                            icadPC.walkerFrontToBackPlanes.Set(icadPC.cadPart.tree, instanceCadPart, thread.PointCloudTreeFProcessObject, camPos, planes, !isCameraOrtho, thread.LimitPriority, 0.0f, 0.0f);
                                        } else {
                                            thread.walkerRoot.PushRoot(icadPC.walkerFrontToBackPlanes);
                                        }
                                    }
                                }
                            }
                        }
                    } else {
                        foreach (var cad in cads) {
                            foreach (var instanceCadPart in cad.instanceCadParts) {
                                if (!instanceCadPart.AccessibleDraw) {
                                    continue;
                                }
                                instanceCadPart.thread_visible_color = instanceCadPart.visible_color;
                                if (VisibleColor.Hide(instanceCadPart.thread_visible_color)) {
                                    continue;
                                }
                                if (instanceCadPart is InstanceCadPartRegular icad) {
                                    if (thread.requeredStep) {
                                        var camPos = instanceCadPart.matrix_inverse.MultiplyPoint3x4(thread.CameraPos);
                                        // The plane buffer matches the plane count: plane6 for 6
                                        // planes, plane7 for 7, and plane12 for any other count.
                                        var planes = frustumPlanes.Length == 6 ? instanceCadPart.plane6 : (frustumPlanes.Length == 7 ? instanceCadPart.plane7 : instanceCadPart.plane12);
                                        TransformPlanes(instanceCadPart.matrix, frustumPlanes, planes);
                                        icad.walkerFrontToBackPlanes.Set(icad.cadPart.tree, instanceCadPart, thread.BvhFProcessObject,
                                            camPos, planes, !isCameraOrtho, thread.LimitPriority);
                                        if (VisibleColor.Required(instanceCadPart.thread_visible_color)) {
                                            thread.walkerRoot.PushRoot(icad.walkerFrontToBackPlanes);
                                        }
                                        if (frustumPlanesShadow != null) {
                                            // Six shadow planes reuse the instance's shadow array;
                                            // other counts get a new array on each pass.
                                            planes = frustumPlanesShadow.Length == 6 ? instanceCadPart.shadow : new Plane[frustumPlanesShadow.Length];
                                            TransformPlanes(instanceCadPart.matrix, frustumPlanesShadow, planes);
                                            icad.walkerFrontToBackPlanesShadow.Set(icad.cadPart.tree, instanceCadPart, thread.BvhFProcessObject,
                                                camPos, planes, !isCameraOrtho, thread.LimitPriority);
                                            if (VisibleColor.Required(instanceCadPart.thread_visible_color)) {
                                                thread.walkerRoot.PushRoot(icad.walkerFrontToBackPlanesShadow);
                                            }
                                        }
                                    } else {
                                        thread.walkerRoot.PushRoot(icad.walkerFrontToBackPlanes);
                                        if (frustumPlanesShadow != null) {
                                            thread.walkerRoot.PushRoot(icad.walkerFrontToBackPlanesShadow);
                                        }
                                    }
                                } else if (instanceCadPart is InstanceCadPartPointCloud icadPC) {
                                    if (thread.requeredStep) {
                                        var camPos = instanceCadPart.matrix_inverse.MultiplyPoint3x4(thread.CameraPos);
                                        var planes = frustumPlanes.Length == 6 ? instanceCadPart.plane6 : (frustumPlanes.Length == 7 ? instanceCadPart.plane7 : instanceCadPart.plane12);
                                        TransformPlanes(instanceCadPart.matrix, frustumPlanes, planes);
                                        icadPC.walkerFrontToBackPlanes.Set(icadPC.cadPart.tree, instanceCadPart, thread.PointCloudTreeFProcessObject, camPos, planes, !isCameraOrtho, thread.LimitPriority, 0.0f, 0.0f);
                                    } else {
                                        thread.walkerRoot.PushRoot(icadPC.walkerFrontToBackPlanes);
                                    }
                                }
                            }
                        }
                    }
                    thread.walkerRoot.Process();
                }
            } else {
                // Without a rebuild, the previous work list is refreshed in place. Items whose
                // instance is no longer drawable become an ObjID(-1, -1) entry, and the rest take
                // the current visible colour.
                var workItems = renderList.ThreadWorkItems;
                int count = workItems.Count;
                for(int i =0;i < count; i++) {
                    var item = workItems[i];
                    GetObjAccess(item.objId, out ObjRegularAccess access, out ObjPointCloudAccess accessPointCloud);
                    if (access.IsValid) {
                        if (!access.instanceCadPart.AccessibleDraw) {
                            workItems[i] = new RenderList.Item() { objId = new ObjID(-1, -1) };
                            continue;
                        }
                        // access.strategy_tick is set to the current tick for each drawable
                        // regular item.
                        access.strategy_tick = strategy.cur_tick;
                        var visible_color = access.visible_color;
                        access.thread_visible_color = visible_color;
                        item.visible_color = visible_color;
                        workItems[i] = item;

                        if (VisibleColor.Hide(visible_color)) {
                            continue;
                        }

                        var accessConst = access.Const;
                        var i2 = accessConst.ofragment_index + item.fragment_offset;
                        var fragment = access.instanceCadPart.ofragments[i2];
                        var cadPart = access.instanceCadPart.cadPart;
                        // An empty slot is filled with the base fragment at fragment_index plus
                        // the item's offset. Use takes a use count on it, so threadCombine finds a
                        // fragment in the slot.
                        if (fragment == null) {
                            fragment = cadPart.fragments[accessConst.fragment_index + item.fragment_offset];
                            (fragment as FragmentMem).Use(cadPart);
                            access.instanceCadPart.ofragments[i2] = fragment;
                        }
                        fragment.MemCheckFrustum(cadPart);
                    } else if(accessPointCloud.IsValid) {
                        if (!accessPointCloud.instanceCadPart.AccessibleDraw) {
                            workItems[i] = new RenderList.Item() { objId = new ObjID(-1, -1) };
                            continue;
                        }
                        var visible_color = accessPointCloud.instanceCadPart.visible_color;
                        item.visible_color = visible_color;
                        workItems[i] = item;
                        continue;
                    }
                }
            }

            if (!thread.Run) {
                return;
            }

            // A true result from threadCombine joins the wakeup request.
            if (threadCombine()) {
                isReturnUnloadEquired = true;
            }

            if (!thread.Run) {
                return;
            }

            threadCheckUnload();

            // A second memory check follows combining. Anything above green_mem plus half the
            // yellow zone is collected with an extra quarter zone, at most once per
            // workExecCounter value. Example: cur 900, green 600 and yellow 200 give 200 over, so
            // 250 is requested. Any excess still requests a wakeup.
            toGcMem = 0;
            lock (strategy.lock_mem) {
                toGcMem = strategy.cur_mem - strategy.green_mem - strategy.yellow_zone_mem / 2;
            }
            if (toGcMem > 0) {
                if (thread.GCworkExecCounter != workExecCounter) {
                    threadGC(toGcMem + strategy.yellow_zone_mem / 4);
                    thread.GCworkExecCounter = workExecCounter;
                }
                isReturnUnloadEquired = true;
            }

            if (isReturnUnloadEquired) {
                thread._wakeup();
            }

            if (!thread.Run) {
                return;
            }

            // A step that reaches its end clears LowMemoryWarning_activated.
            strategy.LowMemoryWarning_activated = false;
        } catch (Exception e) {
            // The exception text is logged and the step ends.
            amazon.lib.Log.Write("SceneBuilder thread: {0}", e.ToString());
        } finally {
            thread.threadStepActive = false;
        }
    }

    /// <summary>
    /// Moves instance unloading forward one stage per call. Request releases GC-enabled fragments,
    /// Wait polls until none is still unloading, and then the state becomes Done. Any instance in
    /// Request, or in Wait with unloading still pending, triggers a wakeup so the thread calls
    /// back.
    /// </summary>
    void threadCheckUnload() {
        bool bWakeupUnload = false;
        foreach (var cad in cads) {
            foreach (var instanceCadPart in cad.instanceCadParts) {
                if (instanceCadPart.Loaded) {
                    // A continue inside this switch moves to the next instance and leaves this
                    // instance's state unchanged for a retry.
                    switch (instanceCadPart.unloadState) {
                        case InstanceCadPart.UnloadState.Request:
                            bool bExistIsNonDisposed = false;
                            if (instanceCadPart is InstanceCadPartRegular icad) {
                                var cadPartRegular = icad.cadPart;
                                // Each objConst owns fragment_count consecutive slots starting at
                                // ofragment_index.
                                foreach (var consta in icad.objConsts) {
                                    var i1 = consta.ofragment_index;
                                    for (var j = 0; j < consta.fragment_count; i1++, j++) {
                                        var fragment = icad.ofragments[i1];
                                        if (fragment != null) {
                                            if (fragment.IsEnableGC) {
                                                // The slot is cleared before UnUse. A fragment whose
                                                // mesh or material is now unloading goes to the
                                                // front of worksList and skips threadDestroy; other
                                                // combined fragments are destroyed here.
                                                icad.ofragments[i1] = null;

                                                fragment.UnUse(cadPartRegular);
                                                if (fragment.IsUnloadingMeshOrMaterial(cadPartRegular)) {
                                                    lock(worksList)
                                                        worksList.AddFirst(new FragmentLoad() {
                                                            cadPart = cadPartRegular,
                                                            fragment = fragment
                                                        });
                                                    continue;
                                                }
                                                if(fragment is FragmentCombine fc) {
                                                    threadDestroy(fc, false);
                                                }
                                            } else {
                                                // A fragment that disallows GC keeps the instance in
                                                // Request.
                                                bExistIsNonDisposed = true;
                                            }
                                        }
                                    }
                                }
                            } else if(instanceCadPart is InstanceCadPartPointCloud pointCloudCadpart) {
                                foreach (var fragment in pointCloudCadpart.cadPart.fragments) {
                                    if (fragment.IsEnableGC) {
                                        // Point-cloud fragments are released only while their
                                        // counter is positive, and are then queued if unloading.
                                        if (fragment.useCounter > 0) {
                                            fragment.UnUse(pointCloudCadpart.cadPart);
                                        }
                                        if (fragment.IsUnloading) {
                                            lock(worksList)
                                                worksList.AddFirst(new FragmentLoad() {
                                                    cadPart = pointCloudCadpart.cadPart,
                                                    fragment = fragment
                                                });
                                        }
                                    } else {
                                        bExistIsNonDisposed = true;
                                    }
                                }
                            }
                            // Every Request instance asks for a wakeup, whether or not it can move
                            // on.
                            bWakeupUnload = true;
                            if (bExistIsNonDisposed) {
                                continue;
                            }
                            // With everything released, the instance moves to Wait, which is
                            // polled on later calls.
                            instanceCadPart.unloadState = InstanceCadPart.UnloadState.Wait;
                            break;
                        case InstanceCadPart.UnloadState.Wait:
                            // Wait checks the cad part's shared fragments array rather than the
                            // instance slots.
                            bool bUnloading = false;
                            if (instanceCadPart is InstanceCadPartRegular icadPartRegular) {
                                var cadPartRegular = icadPartRegular.cadPart;
                                for (var i = 0; i < cadPartRegular.fragments.Length; i++) {
                                    if (cadPartRegular.fragments[i].IsUnloadingMeshOrMaterial(cadPartRegular)) {
                                        bUnloading = true;
                                        break;
                                    }
                                }
                            } else if (instanceCadPart is InstanceCadPartPointCloud pointCloudCadpart) {
                                foreach(var fragment in pointCloudCadpart.cadPart.fragments) {
                                    if (fragment.IsUnloading) {
                                        bUnloading = true;
                                        break;
                                    }
                                }
                            }
                            if (bUnloading) {
                                bWakeupUnload = true;
                                continue;
                            }
                            // No fragment is still unloading, so the instance's unload is
                            // finished.
                            instanceCadPart.unloadState = InstanceCadPart.UnloadState.Done;
                            break;
                    }
                }
            }
        }
        if (bWakeupUnload) {
            thread._wakeup();
        }
    }
}
