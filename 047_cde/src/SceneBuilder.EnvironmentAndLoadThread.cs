/*
 * Part of the scene builder that deals with the lighting environment, scene-wide visual state and
 * the background fragment-loading thread. On the main side, it reads per-entity colours, resets
 * clash highlighting, sets up the sun, ambient light, skybox and fog, places or removes the
 * watermark, and sends batched visual-state changes to subscribers and the network client. On the
 * loading-thread side, a loop pulls fragments from the retry list and the load list and loads
 * them. It then sends each one either to the native-texture queue or straight to worksList. BVH
 * and point-cloud callbacks add render items to renderList under the memory budget held in
 * strategy. The combine helpers swap FragmentCombine slots back to their original fragments. Lists
 * shared between threads are guarded by locking worksList, LoadingList or LoadList.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using amazon.lib;
using aux;
using settings;
using UnityEngine;
using UnityEngine.Rendering;
using static ralveto.Project.Props5;

public sealed partial class SceneBuilder
{
    /// <summary>
    /// Fills map with one colour per selected entity of a drawable regular instance; other instance
    /// kinds leave map unchanged. Alpha marks the source: 255 for an override colour stored in
    /// visible_colors, 0 for the object's material diffuse colour.
    /// </summary>
    void getColors(InstanceCadPart instanceCadPart, Dictionary<EntityID, Color32> map)
    {
        InstanceCadPartRegular instanceCadPartRegular = instanceCadPart as InstanceCadPartRegular;
        if (instanceCadPartRegular == null || !instanceCadPartRegular.AccessibleDraw)
            return;

        CadPartRegular cadPart = instanceCadPartRegular.cadPart;
        ArrayStates selectedStates = instanceCadPart.dbc.IsSelectedStates;
        ArrayStates selectedStatesInHierarchy = instanceCadPart.dbc.IsSelectedStatesInHierarchy;
        int objectsCount = instanceCadPartRegular.visible_colors.Length;
        int factoryId = instanceCadPart.dbc.EntitiesFactoryId;
        for (int i = 0; i < objectsCount; i++)
        {
            int entityIndex = instanceCadPartRegular.dbc.objectToEntityMap[i];
            // Objects whose entity is not selected, directly or through the hierarchy, add
            // nothing.
            if (!selectedStatesInHierarchy.IsSet(entityIndex))
                continue;

            // The entity is replaced by the index PreviousSetBit finds in the directly selected
            // states, so a selection made higher in the hierarchy is keyed by that set bit; a
            // negative result means no such bit and the object is skipped.
            entityIndex = selectedStates.PreviousSetBit(entityIndex);
            if (entityIndex < 0)
                continue;

            EntityID entityId = new EntityID(factoryId, entityIndex, 0);
            // Several objects can map to the same entity; the first object met wins and later ones
            // are ignored, so Add never meets a duplicate key.
            if (map.ContainsKey(entityId))
                continue;

            int visible_color = instanceCadPartRegular.visible_colors[i];
            Color32 color;
            if (VisibleColor.Colored(visible_color))
            {
                if (VisibleColor.Clash(visible_color))
                {
                    // For a clash colour the packed value holds highlight bits, so the colour
                    // comes from the separately saved R, G and B arrays.
                    color = new Color32(instanceCadPartRegular.saveR_colors[i], instanceCadPartRegular.saveG_colors[i], instanceCadPartRegular.saveB_colors[i], 255);
                }
                else
                {
                    color = VisibleColor.Color32(visible_color);
                    color.a = 255;
                }
            }
            else
            {
                // No override colour: the object's first fragment gives the material, and that
                // material's diffuse colour is used.
                ObjectMem objectMem = cadPart.getObject(i);
                FragmentMem fragmentMem = cadPart.fragments[objectMem.fragment_index] as FragmentMem;
                color = cadPart.materials[fragmentMem.MaterialIndex].duffuseColor32;
                color.a = 0;
            }
            map.Add(entityId, color);
        }
    }

    /// <summary>
    /// Undoes clash highlighting. For regular instances, every entry with bit 0x80 set is rebuilt
    /// from the saved RGB bytes. For point clouds, the highlight level and all colours are cleared.
    /// </summary>
    void updateObjectsResetClashes(InstanceCadPart instanceCadPart)
    {
        InstanceCadPartRegular instanceCadPartRegular = instanceCadPart as InstanceCadPartRegular;
        if (instanceCadPartRegular != null)
        {
            int count = instanceCadPartRegular.visible_colors.Length;
            for (int i = 0; i < count; i++)
            {
                if ((instanceCadPartRegular.visible_colors[i] & 0x80) != 0)
                {
                    // Saved R, G and B go to bits 24, 16 and 8, the mask drops bits 0x010001FF
                    // from them, and only bits 0x13F of the old value are kept. For example, saved
                    // R=0xFF, G=0, B=0 gives 0xFF000000 & ~0x010001FF = 0xFE000000, then OR the
                    // kept flag bits; bit 0x80 is not among them, so the clash bit ends up
                    // cleared.
                    instanceCadPartRegular.visible_colors[i] =
                        ((instanceCadPartRegular.saveR_colors[i] << 24 | instanceCadPartRegular.saveG_colors[i] << 16 | instanceCadPartRegular.saveB_colors[i] << 8) & ~0x010001FF)
                        | (instanceCadPartRegular.visible_colors[i] & 0x13F);
                }
            }
            // Regular and point-cloud instances are handled separately; once the regular case is
            // done, the point-cloud cast is not tried.
            return;
        }

        InstanceCadPartPointCloud instanceCadPartPointCloud = instanceCadPart as InstanceCadPartPointCloud;
        if (instanceCadPartPointCloud != null)
        {
            instanceCadPartPointCloud.HighlightLevel = -1;
            int count = instanceCadPartPointCloud.visible_colors.Length;
            for (int i = 0; i < count; i++)
                instanceCadPartPointCloud.visible_colors[i] = 0;
        }
    }

    Camera getMainCamera()
    {
        return UnityHelpersShared.Camera3d;
    }

    /// <summary>
    /// The transform is cached the first time a camera exists; while Camera3d is null the getter
    /// keeps returning null and tries again on the next call.
    /// </summary>
    Transform cameraTransform
    {
        get
        {
            if (_cameraTransform != null) return _cameraTransform;
            _cameraTransform = UnityHelpersShared.Camera3d != null ? UnityHelpersShared.Camera3d.transform : null;
            return _cameraTransform;
        }
    }

    /// <summary>
    /// Looks the sun up by name with GameObject.Find on every get, and creates it under
    /// Scene.vimRoot with a Light component when it is missing, so callers should store the result,
    /// as applyEnvironment does.
    /// </summary>
    Light Sun
    {
        get
        {
            GameObject sunObject = GameObject.Find(sunName);
            if (sunObject == null)
            {
                sunObject = new GameObject(sunName, typeof(Light))
                {
                    transform = { parent = Scene.vimRoot.transform }
                };
            }
            return sunObject.GetComponent<Light>();
        }
    }

    public Vector3 ToSun { get; set; }

    static string GetWatermarkPath(ralveto.Project project)
    {
        return project.Prj5_EditorSceneSettings()?.ProjectSettings.WatermarkPath;
    }

    /// <summary>
    /// A null project leaves the current watermark as it is, while a project without a watermark
    /// path removes it.
    /// </summary>
    public void ApplyWatermark(ralveto.Project project)
    {
        if (project == null)
            return;
        string projectWatermarkPath = GetWatermarkPath(project);
        if (!string.IsNullOrEmpty(projectWatermarkPath))
        {
            var texture = TextureOperations.LoadTexture(projectWatermarkPath, true);
            Singleton<Watermark>.Instance.PlaceWatermark(texture);
        }
        else
        {
            Singleton<Watermark>.Instance.RemoveWatermark();
        }
    }

    /// <summary>
    /// The first three SetAstronomic arguments are the same everywhere in this class; only the
    /// fourth changes, which setSkyboxDay feeds with the time of day.
    /// </summary>
    public void setSkyboxColor(skyBoxColorType colorType)
    {
        // This enum case builds the sky and the sun light from one setting and keeps the sun
        // direction that setUnityLighting gave.
        if (colorType == skyBoxColorType.AutocadTwinMotion)
        {
            sunSettings.SetAstronomic(55, 8, 19, 6.2f, 0);
            setUnityLighting();
            setSkyboxTint();
            sunSettings.calculateSkyBox(false, Color.white);

            return;   
        }
        // The sky is built at 20, then the light is set again at 10.5 without rebuilding the sky.
        // The background keeps the first look, while the light and ambient use the second, and
        // ToSun is forced straight down.
        sunSettings.SetAstronomic(55, 8, 19, 20, 0);
        setUnityLighting();
        setSkyboxTint();
        sunSettings.calculateSkyBox(false, Color.white);

        sunSettings.SetAstronomic(55, 8, 19, 10.5f, 0);
        setUnityLighting();
        ToSun = Vector3.down;
    }

    public void setSkyboxDay(float TimeOfDay)
    {
        sunSettings.SetAstronomic(55, 8, 19, TimeOfDay, 0);
        setUnityLighting();
        setSkyboxTint();
        sunSettings.calculateSkyBox(false, Color.white);
    }

    public void setSkyboxNight()
    {
        // Same two-step pattern as the coloured background: the skybox is computed for 21.0, then
        // the lighting alone is reset to 10.5 with the sun pointing straight down.
        sunSettings.SetAstronomic(55, 8, 19, 21.0f, 0);
        setUnityLighting();
        setSkyboxTint();
        sunSettings.calculateSkyBox(false, Color.white);
        
        sunSettings.SetAstronomic(55, 8, 19, 10.5f, 0);
        setUnityLighting();
        ToSun = Vector3.down;
    }
        

    public void setSkyboxColor(Color color)
    {
        sunSettings.SetAstronomic(55, 8, 19, 10.5f, 0);
        setUnityLighting();
        setSkyboxTint();
        // Passing true with the colour makes calculateSkyBox use a solid colour instead of the
        // computed sky, while the light uses 10.5.
        sunSettings.calculateSkyBox(true, color);
        ToSun = Vector3.down;
    }

    /// <summary>
    /// Property presence is checked by name but written through the cached ids; a material with
    /// both properties only gets _Tint, and a skybox with neither is left unchanged.
    /// </summary>
    void setSkyboxTint()
    {
        if (RenderSettings.skybox != null)
        {
            if (RenderSettings.skybox.HasProperty("_Tint"))
            {
                RenderSettings.skybox.SetColor( TintPropertyId, Color.gray );
            }
            else if (RenderSettings.skybox.HasProperty("_SkyTint"))
            {
                RenderSettings.skybox.SetColor( SkyTintPropertyId, Color.gray * sunSettings.Diffuse );
            }
        }
    }

    /// <summary>
    /// Copies sunSettings into the Unity sun and ambient settings. sun and sunSettings must both be
    /// set first, or this throws. With Diffuse = 1 the ambient colour is (0.448, 0.504, 0.546).
    /// </summary>
    void setUnityLighting()
    {
        sun.color = sunSettings.Color;
        sun.intensity = sunSettings.Bright * 0.6f;
        sun.transform.rotation = Quaternion.LookRotation(sunSettings.FromLight);
        ToSun = sunSettings.ToSun;
        RenderSettings.ambientMode = AmbientMode.Flat;
        RenderSettings.ambientLight = new Color(0.32f, 0.36f, 0.39f) * 1.4f * sunSettings.Diffuse;
        RenderSettings.ambientIntensity = sunSettings.Diffuse;
    }

    /// <summary>
    /// Resets the camera to the origin looking along +X with +Y up, and notifies listeners of that
    /// pose. It then prepares the sun before ApplyBackground, because every background path calls
    /// setUnityLighting, which writes to sun and reads sunSettings.
    /// </summary>
    void applyEnvironment(ralveto.Project project)
    {
        ApplyWatermark(project);

        Vector3 position = new Vector3(0, 0, 0);
        Vector3 forward = new Vector3(1, 0, 0);
        Vector3 up = new Vector3(0, 1, 0);
        SingletonShared<IPlatformSpecific>.Instance.SetCameraTransformation(position, forward, up);
        UnityHelpersShared.FireOnCameraWasInitialized(position, forward, up);

        sun = Sun;
        // If the sun cannot be found or created, the background, depth texture, selection colour
        // and shadow refresh are all skipped.
        if (sun == null)
        {
            Debug.LogWarning("SceneBuilder: Can't find/create sun light!");
            return;
        }

        sun.type = LightType.Directional;
        // An existing sunSettings is kept, so weather state set earlier survives a second call.
        if( sunSettings == null)
            sunSettings = new weather.Sun();

        ApplyBackground();

        // Turns on the camera's depth texture by OR-ing the flag, so any other depth texture modes
        // already set stay on.
        getMainCamera().depthTextureMode |= DepthTextureMode.Depth;

        //  set shader parameters
        Color_Select = UnityHelpersShared.argb2color(SettingsServiceBase.Instance.CurrentSettings.SelectionColor.Value);
        

        SettingsServiceBase.Instance.CurrentSettings.RefreshRealTimeShadows();
    }

    /// <summary>
    /// Picks the background from the current settings. The horizon time case uses the stored day
    /// time, the night case uses fixed values, and any other type falls back to the solid
    /// background colour.
    /// </summary>
    public void ApplyBackground()
    {
        if (SettingsServiceBase.Instance.CurrentSettings.BackgroundType.Value == BackgroundTypeEnum.HorizonTime)
        {
            var dayTime = SettingsServiceBase.Instance.CurrentSettings.BackgroundDayTime.Value;
            setSkyboxDay(dayTime);
        }
        else if (SettingsServiceBase.Instance.CurrentSettings.BackgroundType.Value == BackgroundTypeEnum.HorizonNight)
            setSkyboxNight();
        else
            setSkyboxColor(UnityHelpersShared.argb2color(SettingsServiceBase.Instance.CurrentSettings.BackgroundColor.Value));
    }

    /// <summary>
    /// Sets the fog colour to the mean of the middle pixel row of four cube faces.
    /// </summary>
    void applyFog(Texture2D[] textures)
    {
        int[] kt = { 0, 1, 4, 5 }; // West, East, Down, Up
        Color clr = new Color(0, 0, 0, 0);
        for (int fi = 0; fi < kt.Length; fi++)
        {
            // A missing face is skipped but still counted in the divisor of 4. Two present faces
            // whose rows average pure white give (0.5, 0.5, 0.5, 0.5).
            if (textures[kt[fi]] == null) continue;
            Color[] pixels = textures[kt[fi]].GetPixels();
            Color clr_raw = new Color(0, 0, 0, 0);
            // Start index of row height/2 in the flat pixel array; for a 64x64 face that is 32*64
            // = 2048.
            int c = (textures[kt[fi]].height / 2) * (textures[kt[fi]].width); // Midle row
            for (int i = 0; i < textures[kt[fi]].width; i++) clr_raw += pixels[c + i];
            clr_raw /= textures[kt[fi]].width;
            clr += clr_raw;
        }
        clr /= kt.Length;

        RenderSettings.fogColor = clr;
    }

    void tryStartSketch(ralveto.Project project)
    {
    }
    
    /// <summary>
    /// Turns off the edge detection component on the main camera when the camera, the service and
    /// the component all exist; otherwise it does nothing.
    /// </summary>
    void stopSketch()
    {
        Camera cam = getMainCamera();
        if (cam != null)
        {
            EffectsService edgeDetect = cam.GetComponent<EffectsService>();
            if (edgeDetect != null && edgeDetect.EdgeDetectEffectNormalsComponent != null)
            {
                edgeDetect.EdgeDetectEffectNormalsComponent.enabled = false;
            }
        }
    }

    public static event Action<ChangedVisualState> OnChangedVisualState;
    
    /// <summary>
    /// While this counter is above zero, sendChangedVisualState only collects changes; the next
    /// call made at zero sends everything gathered in one merged state.
    /// </summary>
    public int ChangedVisualStateCacheLockCounter { get { return changedVisualStateCacheLockCounter; } }

    /// <summary>
    /// Merges state into the cache and, when not locked and there is something to report, hands the
    /// whole cache to event subscribers and then to the network client.
    /// </summary>
    void sendChangedVisualState(ChangedVisualState state)
    {
        changedVisualStateCache.Merge(state);
        if (changedVisualStateCacheLockCounter == 0 && !changedVisualStateCache.IsEmpty)
        {
            ChangedVisualState send = changedVisualStateCache;
            // The cache is swapped for a new one before the handlers run, so a change raised from
            // inside a handler is gathered separately and not lost or sent twice.
            changedVisualStateCache = new ChangedVisualState();

            if (OnChangedVisualState != null)
            {
                try
                {
                    OnChangedVisualState(send);
                }
                catch (Exception e)
                {
                    // An exception from any handler is logged and not rethrown, so the network
                    // post below still happens for this batch.
                    Log.Write(e.ToString());
                }
            }
            Singleton<NetworkControl>.Instance.Client?.TryMasterPostVisualState(send);
        }
    }

    /// <summary>
    /// Gives a texture a fixed slot in nativeTextures the first time it is requested, then asks
    /// native code to build it from its buffer.
    /// </summary>
    void threadAddForLoadNativeTexture(TextureMem textureMem)
    {
        CreateTextureArgs args = new CreateTextureArgs { buf = textureMem.buffer };

        if (textureMem.nativeIndex == -1)
        {
            nativeTextures.Add(textureMem);
            textureMem.nativeIndex = nativeTextures.Count - 1;
        }
        
        GCHandle pin = GCHandleAlloc(args);
        SceneBuilder_RequestTexture(textureMem.nativeIndex, GCHandleAddr(pin));
        // The arguments are pinned only for the length of the request call, so the native side can
        // use that address only during the call.
        pin.Free();
    }

    /// <summary>
    /// Polls native code for finished textures until it reports EMPTY or the thread is stopped.
    /// WAIT sleeps 5 ms and polls again, and OK stores the native handle, or an error flag, on the
    /// TextureMem at the returned slot.
    /// </summary>
    void threadWaitLoadingNativeTextures()
    {
        int index = 0;
        IntPtr native = IntPtr.Zero;
        int errorCode = 0;
        for (; ; )
        {
            if (!thread.Run)
                return;
            var res = SceneBuilder_GetAnsferTexture(ref index, ref native, ref errorCode);
            switch (res)
            {
                case AnsferNativeTexture.EMPTY:
                    return;
                case AnsferNativeTexture.WAIT:
                    Thread.Sleep(5);
                    break;
                case AnsferNativeTexture.OK:
                    var ansfer = nativeTextures[index];
                    if (errorCode != 0)
                    {
                        ansfer.error = true;
                        Log.Write("Can't create DXTtexture, err:{0}", errorCode);
                    }
                    else
                    {
                        ansfer.native = native;
                    }
                    break;
                // Any other result ends polling for this round; results still pending are
                // collected on a later call.
                default:
                    Log.Write("SceneBuilder_GetAnsferTexture return unsupported code: {0}", (int)res);
                    return;
            }
        }
    }

    /// <summary>
    /// Called from the load loop at most about every 100 ms. It collects native textures, then
    /// moves fragments from the front of the texture queue into worksList as LoadingMain, for as
    /// long as those fragments have no texture still being created.
    /// </summary>
    void threadLoad_WaitLoadingNativeTextures()
    {
        if (thread.NativeTexturesWorkList.Count == 0)
            return;

            threadWaitLoadingNativeTextures();
    
            lock (worksList)
            {
                for (;;)
                {
                    // An entry with a null cadPart marks an empty queue. The scan stops at the
                    // first fragment still waiting, so entries are released in queue order and
                    // none jumps ahead of an earlier one.
                    var work = thread.NativeTexturesWorkList.Peek();
                    if (work.cadPart == null)
                        break;
                    if (work.fragment.ExistTextureNativeCreating(work.cadPart))
                        break;
                    
                    thread.NativeTexturesWorkList.First();
                    work.fragment.loadState = Fragment.LoadState.LoadingMain;
                    worksList.AddLast(work);
                }
            }
        
    }
    
    #region Loading thread

    /// <summary>
    /// Loading thread body: waits while paused, chooses one fragment, loads it, and routes the
    /// result, until thread.Run turns false. threadLoadingBusy is false while looking for work and
    /// true while a load is running. threadLoadingActive is cleared even if an exception ends the
    /// loop.
    /// </summary>
    void threadLoadLoop()
    {
        int next_time_threadWaitLoadingNativeTextures = Environment.TickCount;
        
        try
        {
            thread.threadLoadingActive = true;
            while (thread.Run)
            {
                FragmentLoad fragmentLoad = new FragmentLoad();
                while (fragmentLoad.cadPart == null)
                {
                    thread.threadNotPausedEvent.WaitOne();
                    thread.threadLoadingBusy = false;

                    if (DeltaTicks(Environment.TickCount, next_time_threadWaitLoadingNativeTextures) > 100)
                    {
                        next_time_threadWaitLoadingNativeTextures = Environment.TickCount;
                        threadLoad_WaitLoadingNativeTextures();
                    }

                    // Under memory pressure no new work is taken; the thread wakes other work with
                    // _wakeup and, with fragmentLoad still empty, waits up to 10 ms on
                    // LoadListEvent.
                    if (strategy.MemCurGtRed ||
                        strategy.cur_mem_buf > strategy_max_mem_buf ||
                        strategy.LowMemoryWarning_activated)
                    {
                        thread._wakeup();
                    }
                    else
                    {
                        lock (thread.LoadingList)
                        {
                            // Fragments pushed back after a failed load are retried before
                            // anything new is taken from LoadList.
                            fragmentLoad = thread.LoadingList.First();
                        }

                        if (fragmentLoad.cadPart == null)
                        {
                            lock (thread.LoadList)
                            {
                                fragmentLoad = thread.LoadList.First();
                                if (fragmentLoad.cadPart != null)
                                {
                                    Fragment fragment = fragmentLoad.fragment;
                                    // A load list entry is claimed by setting LoadingThread, which
                                    // happens only while the fragment is unloaded and still in
                                    // use. The entry leaves LoadList only once the fragment is in
                                    // that state, and only that state lets the load below run.
                                    if (fragment.IsNotLoaded && fragment.useCounter > 0)
                                    {
                                        fragment.loadState = Fragment.LoadState.LoadingThread;
                                    }

                                    if (fragment.IsLoadingThread)
                                    {
                                        thread.LoadList.Remove(fragmentLoad);
                                    }
                                }
                            }
                        }
                    }

                    if (fragmentLoad.cadPart == null)
                        thread.LoadListEvent.WaitOne(10);
                    if (!thread.Run)
                        return;
                }

                Fragment fragment2 = fragmentLoad.fragment;
                if (fragment2 != null && fragment2.IsLoadingThread)
                {
                    thread.threadLoadingBusy = true;

                    int _worksCount = 0;
                    lock (worksList)
                    {
                        // Reads both queue lengths under the worksList lock; Load is told that
                        // nothing is pending only when both are zero.
                        _worksCount = worksList.Count + thread.NativeTexturesWorkList.Count;
                    }

                    // A failed load goes back to the front of LoadingList and the thread sleeps
                    // 100 ms before trying again; if the thread was stopped meanwhile, the loop
                    // exits instead.
                    if (fragment2.Load(fragmentLoad.cadPart, _worksCount == 0) == false)
                    {
                        if (!thread.Run)
                            break;
                        lock (thread.LoadingList)
                        {
                            thread.LoadingList.AddFirst(fragmentLoad);
                        }

                        Thread.Sleep(100);
                    }
                    else
                    {
                        if (!thread.Run)
                            break;
                        // Fragments whose textures are still being created by native code wait in
                        // the texture queue; the others go straight to worksList as LoadingMain.
                        if (fragment2.ExistTextureNativeCreating(fragmentLoad.cadPart))
                        {
                            fragment2.loadState = Fragment.LoadState.LoadingTexture;
                            thread.NativeTexturesWorkList.AddLast(fragmentLoad);
                        }
                        else
                        {
                            fragment2.loadState = Fragment.LoadState.LoadingMain;
                            lock (worksList)
                            {
                                worksList.AddLast(fragmentLoad);
                            }
                        }
                    }
                }
            }
        }
        catch (Exception e)
        {
            Log.Write(e.ToString());
        }
        finally
        {
            thread.threadLoadingActive = false;
        }
    }

    //  BVH

    bool threadBvhFuncObject(object context, int subPart, int triangleIndex)
    {
        if (!thread.Run)
            return false;

        InstanceCadPartRegular instanceCadPart = (InstanceCadPartRegular)context;

        // Subpart in the high 16 bits, triangle index in the low 16 bits: subPart 2 with
        // triangleIndex 5 gives 2*65536+5 = 131077. Returning true keeps the traversal going, and
        // false stops it.
        int objLocalIndex = (subPart << 16) | triangleIndex;

        if (objLocalIndex < 0 || objLocalIndex >= instanceCadPart.objConsts.Length)
            return true;

        ObjRegularAccess objAccess = new ObjRegularAccess(instanceCadPart, objLocalIndex);

        //  object color
        int visible_color = objAccess.visible_color;
        // Only objects whose colour matches the current required step are handled in this pass.
        if (thread.requeredStep != VisibleColor.Required(visible_color))
            return true;

        //  BVH objects can be used in multiple branches of tree AND in multiple sub parts of BVH, so we mark visited nodes for ignore repetition
        if (objAccess.strategy_tick == strategy.cur_tick)
            return true;
        objAccess.strategy_tick = strategy.cur_tick;
        

        //  new or changed color..
        if (visible_color != objAccess.thread_visible_color || !VisibleColor.Hide(visible_color))
        {

            CadPartRegular cadPart = instanceCadPart.cadPart;

            ObjRegularConst objConst = objAccess.Const;

            //  add deep fragments
            int fragment_index = objConst.fragment_index;
            int ofragment_index = objConst.ofragment_index;
            for (int k = 0; k < objConst.fragment_count; k++)
            {
                // Once the frustum memory budget is used up, false ends the whole traversal, so
                // the items already added for this object stay in the list.
                if (strategy.cur_check_frustum_mem >= strategy.max_frustum_mem)
                    return false;

                Fragment fragment = instanceCadPart.ofragments[ofragment_index];
                // Per-instance fragment slots are filled lazily from the shared cad part fragment,
                // taking a use reference the first time.
                if (fragment == null)
                {
                    fragment = cadPart.fragments[fragment_index];
                    ((FragmentMem)fragment).Use(cadPart);
                    instanceCadPart.ofragments[ofragment_index] = fragment;
                }

                // Loaded fragments are always counted, and any fragment is counted once the count
                // has reached the number rendered last update. After a wakeup, going past twice
                // that number breaks the walk and sets breakByWalkCount.
                if (fragment.IsLoaded || thread.WalkFragments >= update.FargmentsRendered)
                    thread.WalkFragments++;

                if (thread.threadWakeuped && thread.WalkFragments > update.FargmentsRendered * 2)
                {
                    thread.breakByWalkCount = true;
                    return false;
                }

                RenderList.Item item = new RenderList.Item();
                item.objId = new ObjID(instanceCadPart.index, objAccess.indxObj);
                item.fragment_offset = k;
                item.visible_color = visible_color;
                objAccess.thread_visible_color = visible_color;
                renderList.ThreadWorkItems.Add(item);

                fragment.MemCheckFrustum(cadPart);

                ofragment_index++;
                fragment_index++;
            }
        }
        return true;
    }

    /// <summary>
    /// Adds one render item per fragment in a valid range, taking a use reference only on fragments
    /// not yet in use. An invalid range is ignored and traversal continues, and running out of
    /// frustum memory stops it.
    /// </summary>
    bool threadPointCloudTreeFProcessObject(object context, int fragmentIndex, int fragmentsCount)
    {
        if (!thread.Run)
            return false;

        InstanceCadPartPointCloud instanceCadPart = (InstanceCadPartPointCloud)context;

        CadPartPointCloud cadPart = instanceCadPart.cadPart;
        if (fragmentIndex < 0 || fragmentsCount < 1 || fragmentIndex + fragmentsCount > cadPart.fragments.Length)
            return true;
        
        for (int i = 0; i < fragmentsCount; i++)
        {
            if (strategy.cur_check_frustum_mem >= strategy.max_frustum_mem)
                return false;
            
            var fragment = cadPart.fragments[fragmentIndex] as FragmentPointCloud;
            if (fragment.useCounter == 0)
                fragment.Use(cadPart);

            RenderList.Item item = new RenderList.Item();
            item.objId = new ObjID(instanceCadPart.index, fragmentIndex);
            item.fragment_offset = 0;
            item.visible_color = instanceCadPart.visible_color;
            renderList.ThreadWorkItems.Add(item);

            fragment.MemCheckFrustum(cadPart);

            fragmentIndex++;
        }
        return true;
    }

    #endregion

    #region combines

    /// <summary>
    /// Destroys every FragmentCombine in the fragment slots of every drawable regular instance,
    /// using threadDestroy's default visibility check.
    /// </summary>
    void threadResetCombine()
    {
        foreach (var _cad in cads)
        {
            foreach (var _instanceCadPart in _cad.instanceCadParts)
            {
                if (_instanceCadPart.AccessibleDraw == false)
                    continue;

                var instanceCadPart = _instanceCadPart as InstanceCadPartRegular;
                if (instanceCadPart == null)
                    continue;

                foreach (ObjRegularConst objConst in instanceCadPart.objConsts)
                {
                    int ofragment_index = objConst.ofragment_index;
                    for (int k = 0; k < objConst.fragment_count; k++)
                    {
                        var fragmentCombine = instanceCadPart.ofragments[ofragment_index] as FragmentCombine;
                        if(fragmentCombine != null)
                            threadDestroy(fragmentCombine);
                        ofragment_index++;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Undoes a combine. Each slot it still owns gets the original fragment back when chechVisible
    /// is set and the object is not hidden; otherwise the slot is cleared. Either way the combine
    /// loses one use reference per slot released.
    /// </summary>
    void threadDestroy(FragmentCombine fragmentCombine, bool chechVisible = true)
    {
        Fragment.FragmentCombineItem? an_object = null;

        foreach (var item in fragmentCombine.items)
        {
            ObjRegularAccess objAccess;
            if (!GetObjRegularAccess(item.objId, out objAccess))
                continue;

            // Remembers the last item that resolved, even one skipped below, so the unloading
            // check afterwards has a cad part.
            an_object = item;

            ObjRegularConst objConst = objAccess.Const;

            //  some other Combine was overwrited main fragment, no actions with now
            if (!ReferenceEquals(objAccess.instanceCadPart.ofragments[objConst.ofragment_index + item.fragment_offset],
                        fragmentCombine))
                continue;

            CadPartRegular cadPart = objAccess.instanceCadPart.cadPart;
            if (chechVisible && !VisibleColor.Hide(objAccess.thread_visible_color))
            {
                FragmentMem fragmentMem = (FragmentMem) cadPart.fragments[objConst.fragment_index + item.fragment_offset];
                fragmentMem.Use(cadPart);
                objAccess.instanceCadPart.ofragments[objConst.ofragment_index+item.fragment_offset] = fragmentMem;
                fragmentMem.ClearStrategyTick(cadPart);
            }
            else
            {
                objAccess.instanceCadPart.ofragments[objConst.ofragment_index+item.fragment_offset] = null;
            }

            fragmentCombine.UnUse(cadPart);

        }
        // If the combine's mesh or material is being unloaded, a work item for it goes to the
        // front of worksList so it is handled before waiting loads.
        if (an_object != null)
        {
            ObjRegularAccess objAccess;
            GetObjRegularAccess(an_object.Value.objId, out objAccess);

            CadPartRegular cadPart = objAccess.instanceCadPart.cadPart;
            if (fragmentCombine.IsUnloadingMeshOrMaterial(cadPart))
            {
                lock (worksList)
                {
                    worksList.AddFirst(new FragmentLoad() { cadPart = cadPart, fragment = fragmentCombine });
                }
            }
        }
    }

    #endregion
}
