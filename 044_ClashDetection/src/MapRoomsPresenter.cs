/*
 * Draws room name labels over the map as UI text placed at each room's screen position. Repaint is
 * the entry point: when rooms are enabled, RepaintImpl walks the SceneBuilder rooms and drops any
 * room that is off the selected level, outside contentHolder, or seen while the camera is zoomed
 * out too far. Each room left gets a RoomView that is cached by the room's hash code and stamped
 * with the current rendered frame. ReleaseObsoleteViews then releases every cached view whose
 * stamp is older than this frame.
 */
using System.Collections.Generic;
using aux;
using UnityEngine;
using UnityEngine.UI;

public sealed class MapRoomsPresenter: MonoBehaviour
{
    [SerializeField]
    private RectTransform contentHolder;
    
    [SerializeField]
    private RoomView    roomViewPrefab;
    
    /// <summary>
    /// These are orthographic sizes, and a larger size shows a wider area. Labels are hidden above
    /// minRoomsZoom and use the largest font at or below maxRoomsZoom.
    /// </summary>
    private float maxRoomsZoom = 30f;
    private float minRoomsZoom = 80f;
    private int   minFontSize              = 8;
    private int   maxFontSize              = 14;

    private Dictionary<int, RoomView>                 model2viewCache = new Dictionary<int, RoomView>();
    /// <summary>
    /// Reused between calls to hold the entries that must be removed from model2viewCache.
    /// </summary>
    private List<KeyValuePair<int, RoomView>> obsoleteNodes   = new List<KeyValuePair<int, RoomView>>();


    private void Start()
    {
        roomViewPrefab.CreatePool(10);
    }

    public void Repaint(MapModel model, Camera camera)
    {
        // This early return also skips ReleaseObsoleteViews, so views from earlier frames stay on
        // screen.
        if (model == null || camera == null || SceneBuilder.Instance == null)
        {
            return;
        }

        if (model.AreRoomsEnabled.Value)
        {
            RepaintImpl(model, camera);
        }

        // This runs even when rooms are disabled, so in that case every view painted in an earlier
        // frame is released.
        ReleaseObsoleteViews();
    }

    private void RepaintImpl(MapModel model, Camera camera)
    {
        var rooms = SceneBuilder.Instance?.Rooms;
        if (rooms == null)
        {
            return;
        }

        if (camera.orthographicSize > minRoomsZoom)
        {
            return;
        }

        Vector3 roomPosition = default;
        float roomSize = default;
        foreach (var room in rooms)
        {
            SceneBuilder.Instance.Obj_ComputeFootprintPosAndRadius(room.ObjectsLink, out roomPosition, out roomSize);
            
            // проверяем высоту комнаты, не рисуем за пределами выбранного уровня
            float modelElevation = model.SelectedLevel.Value != null ? model.SelectedLevel.Value.elevation : model.CurrentLevel.elevation;
            if (!SceneHelper.IsObjectMatchHeight(roomPosition.y, modelElevation))
            {
                continue;
            }

            Vector2 screenPos = camera.WorldToScreenPoint(roomPosition);
            screenPos = UnityHelpersShared.AdoptCameraToUI(screenPos);
            if (!UnityHelpersShared.RectangleContainsScreenPoint(contentHolder, screenPos))
            {
                continue;
            }

            // The zoom is mapped onto 0..1 and then onto the font size. For example, size 55 gives
            // (55-30)/50 = 0.5 and a font of Lerp(14, 8, 0.5) = 11, while size 30 or less gives
            // 14.
            float colorLerpVal = Mathf.Clamp01((camera.orthographicSize - maxRoomsZoom) / (minRoomsZoom - maxRoomsZoom));
            int fontSizeCurrent = (int)Mathf.Lerp(maxFontSize, minFontSize, colorLerpVal);
            
            string roomName = room.Name;

            // The room's hash code is the cache key, so a room keeps the same view across frames.
            RoomView view = Spawn(room.GetHashCode());
            view.Repaint(room.GetHashCode(), screenPos, roomName, fontSizeCurrent);
        }
    }

    /// <summary>
    /// Releases all views whatever their frame stamp and empties the cache, so the next Repaint
    /// builds new ones.
    /// </summary>
    public void ReleaseViews()
    { 
        foreach (var kv in model2viewCache)
        {
            kv.Value.Release();
        }
        model2viewCache.Clear();
    }

    private void ReleaseObsoleteViews()
    {
        foreach (var kv in model2viewCache)
        {
            // A view repainted in this frame holds the current renderedFrameCount, and anything
            // older was filtered out by RepaintImpl.
            if (kv.Value.WasRenderedInFrame < Time.renderedFrameCount)
            {
                obsoleteNodes.Add(kv);
            }
        }
        
        // Removal waits for this second pass because changing a Dictionary while enumerating it
        // throws.
        if (obsoleteNodes.Count > 0)
        {
            foreach (var kv in obsoleteNodes)
            {
                kv.Value.Release();
                model2viewCache.Remove(kv.Key);
            }
            obsoleteNodes.Clear();
        }
    }
    
    private RoomView GetView(int id)
    {
        if (model2viewCache.TryGetValue(id, out RoomView v))
        {
            return v;
        }
        return null;
    }
    
    private RoomView Spawn(int id)
    {
        RoomView v = GetView(id);
        if (v != null)
        {
            return v;
        }
        
        v = Build();
        if (v == null)
        {
            return null;
        }
        
        // Passing false keeps the view's local UI layout instead of its world position under the
        // new parent.
        v.transform.SetParent(contentHolder, false);
        
        model2viewCache.Add(id, v);
        
        return v;
    }
    
    private RoomView Build()
    {
        return roomViewPrefab.Spawn<RoomView>();
    }
}
