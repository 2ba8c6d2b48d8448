/*
 * Shows UI labels for rooms near the 3D camera and forwards clicks on them. Each scene load
 * rebuilds a slot list with one empty entry per room, and the rebuild repeats whenever the scene
 * manager reports a change. While IsVisible is set, LateUpdate spawns pooled labels for rooms at
 * the camera's height and in range, and recycles the rest. Outside VR the labels are scaled by
 * distance; in VR they turn to face the camera. Outside VR a click coroutine sends single and
 * double clicks on the topmost label to the one connected IConnection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using aux;
using UnityEngine;
using UnityEngine.UI;
using ui;
using static ralveto.Project.Props5;

public sealed class RoomsInScene5 : MonoBehaviour
{
    public static RoomsInScene5 Instance => Singleton<RoomsInScene5>.Instance;

    /// <summary>
    /// Ranges in world units, counted beyond each room's footprint radius.
    /// </summary>
    const float DetectionDistRegular = 28;
    const float DetectionDistVR = 34;

    float detectionDist;
    float detectionDistSqr;

    [SerializeField] private Canvas canvas;
    [SerializeField] private RectTransform roomsContainer;
    [SerializeField] private SceneRoom5 roomLabelPrefab;

    private IReadOnlyList<SceneBuilder.RoomData> rooms;
    private readonly IList<SceneRoom5> roomsLabels = new List<SceneRoom5>();

    private IEnumerator clicksHandler;

    void Start()
    {
        detectionDist = VRManagerShared.Active ? DetectionDistVR : DetectionDistRegular;
        // The square is cached for the visibility test in PositionRoomsLabels.
        detectionDistSqr = detectionDist * detectionDist;

        roomLabelPrefab.CreatePool(10);
        SceneLoader.Instance.SceneLoaded += SceneWasLoadedHandler;

        if (VRManagerShared.Active)
        {
            canvas.renderMode = RenderMode.WorldSpace;
            canvas.worldCamera = VRManagerShared.Instance.GetUI5Camera();
        }
        else
        {
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.pixelPerfect = true;

            // The coroutine is created only outside VR. In VR, clicksHandler stays null and no
            // room clicks are handled.
            clicksHandler = ClicksHandler(FirstClickAction, SecondClickAction);
        }
    }

    private bool labelsEnabled;

    public bool IsVisible
    {
        get => labelsEnabled;
        set
        {
            // Turning labels on only sets the flag, and labels appear on the next LateUpdate;
            // turning them off recycles all labels at once.
            if (labelsEnabled == value)
                return;

            labelsEnabled = value;

            if (!labelsEnabled)
            {
                HideAllLabels();
            }
        }
    }

    IConnection currentConnection;

    public interface IConnection
    {
        void HandleClick(EntityID entityId);
        void HandleSecondClick(EntityID entityId);
    }

    /// <summary>
    /// Only one connection is held, so a later Connect replaces the earlier handler.
    /// </summary>
    public void Connect(IConnection connection)
    {
        if (connection == null)
        {
            Debug.LogError("can't connect null, disconnect previour handler if you want events to not be handled");
            return;
        }
        SetConnection(connection);
    }

    public void Disconnect(IConnection connection)
    {
        // A handler can disconnect only itself, so an old handler cannot remove a newer one.
        if (currentConnection == connection)
        {
            SetConnection(null);
        }
    }

    void SetConnection(IConnection connection)
    {
        currentConnection = connection;
    }

    void HideAllLabels()
    {
        for (int i = 0; i < roomsLabels.Count; i++)
        {
            RecycleLabel(i);
        }
    }

    private void SceneWasLoadedHandler()
    {
        Scene.vimRoot.DBScenesManager.OnWasChanged += UpdateData;
        UpdateData();
    }

    private void UpdateData()
    {
        // Every pooled label is recycled, and the slots are refilled with nulls, so roomsLabels[i]
        // always corresponds to rooms[i].
        roomLabelPrefab.RecycleAll(true);
        roomsLabels.Clear();

        rooms = Scene.vimRoot?.DBScenesManager.Rooms;

        if (rooms == null)
        {
            return;
        }

        foreach (var _ in rooms)
        {
            roomsLabels.Add(null);
        }
    }

    void Update()
    {
        if (ApplicationQuitter.IsQuitting || !labelsEnabled)
        {
            return;
        }

        // Advances the click state machine by one step per frame, and only while labels are
        // enabled.
        clicksHandler?.MoveNext();
    }

    void LateUpdate()
    {
        if (ApplicationQuitter.IsQuitting || !labelsEnabled)
        {
            return;
        }

        PositionRoomsLabels();
    }

    /// <summary>
    /// Returns whether slot i held a label that was sent back to the pool.
    /// </summary>
    bool RecycleLabel(int i)
    {
        if (roomsLabels[i] != null)
        {
            roomsLabels[i].Recycle(true);
            roomsLabels[i] = null;
            return true;
        }

        return false;
    }

    void SpawnLabelIfNull(int i)
    {
        if (roomsLabels[i] == null)
        {
            var roomLabel = roomLabelPrefab.Spawn(roomsContainer.transform);
            string name = rooms[i].Name;
            roomLabel.label.text = name;
            roomLabel.name = name;
            roomsLabels[i] = roomLabel;
        }
    }

    /// <summary>
    /// For example, a click at t = 1.0 fires onSingleClick and records its position. A click at t =
    /// 1.2, within 0.35 s and 40 px, fires onSecondClick at the first position. Because a double
    /// click also fires onSingleClick first, a handler sees both. Resetting firstClickTime to 0
    /// makes the next click a single one, even when the second click was too far away to count.
    /// </summary>
    IEnumerator ClicksHandler(Action<Vector2> onSingleClick, Action<Vector2> onSecondClick)
    {
        float doubleClickThresholdDistanceSqr = 40 * 40;
        float doubleClickInterval = 0.35f;

        Vector3 doubleClickOrigin = Vector3.zero;
        float firstClickTime = 0;

        for (; ; )
        {
            if (Input.GetMouseButtonDown(0))
            {
                if (Time.time - firstClickTime > doubleClickInterval)
                {
                    doubleClickOrigin = UnityHelpersShared.ScreenMousePosition;
                    onSingleClick?.Invoke(doubleClickOrigin);

                    firstClickTime = Time.time;
                }
                else
                {
                    firstClickTime = 0;
                    if ((UnityHelpersShared.ScreenMousePosition - doubleClickOrigin).sqrMagnitude <
                        doubleClickThresholdDistanceSqr)
                    {
                        onSecondClick?.Invoke(doubleClickOrigin);
                    }
                }
            }

            yield return null;
        }
    }

    void FirstClickAction(Vector2 mousepos)
    {
        var room = GetRoomUnderMouse(mousepos);
        if (room != null)
        {
            currentConnection?.HandleClick(room.EntityId);
        }
    }

    void SecondClickAction(Vector2 mousepos)
    {
        var room = GetRoomUnderMouse(mousepos);
        if (room != null)
        {
            currentConnection?.HandleSecondClick(room.EntityId);
        }
    }

    class SceneRoomWrapper
    {
        public SceneRoom5 room;
        public int index;
    }

    /// <summary>
    /// Collects every spawned label whose icon or text rectangle contains the point. Sorting by
    /// LastIconSize in descending order returns the largest, and therefore closest, room.
    /// </summary>
    SceneBuilder.RoomData GetRoomUnderMouse(Vector2 mousepos)
    {
        var overlapped = new List<SceneRoomWrapper>();
        for (int i = 0; i < roomsLabels.Count; i++)
        {
            var sceneRoom = roomsLabels[i];
            if (sceneRoom != null)
            {
                var icon = sceneRoom.icon.transform as RectTransform;
                var label = sceneRoom.label.transform as RectTransform;

                if (UnityHelpersShared.RectangleContainsScreenPoint(icon, mousepos) ||
                    UnityHelpersShared.RectangleContainsScreenPoint(label, mousepos))
                {
                    overlapped.Add(new SceneRoomWrapper()
                    {
                        room = sceneRoom,
                        index = i
                    });
                }
            }
        }

        if (overlapped.Count > 0)
        {
            overlapped.Sort((a, b) => b.room.LastIconSize.CompareTo(a.room.LastIconSize));
            return rooms[overlapped[0].index];
        }

        return null;
    }

    void PositionRoomsLabels()
    {
        if (UnityHelpersShared.Camera3d == null || rooms == null)
            return;

        Camera camera3d = UnityHelpersShared.Camera3d;
        Transform camTransform = camera3d.transform;
        Vector3 camPos = camTransform.position;

        // Labels are raised to the configured camera height minus 0.5.
        float offset = Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight - 0.5f;

        for (int i = 0; i < rooms.Count; i++)
        {
            var room = rooms[i];

            SceneBuilder.Instance.Obj_ComputeFootprintPosAndRadius(room.ObjectsLink, out var roomPos,
                out var roomRadius);

            bool roomVisible = SceneHelper.IsObjectMatchHeight(roomPos.y, camPos.y);

            var roomPosMovedUp = roomPos + new Vector3(0, offset, 0);
            var dist2roomCenter = roomPosMovedUp - camPos;

            // This equals |d|² < (roomRadius + detectionDist)². With radius 5 and range 28, the
            // room's centre must be under 33 units away, since 33² = 1089.
            roomVisible &= dist2roomCenter.sqrMagnitude < roomRadius * roomRadius
                                                        + 2 * roomRadius *
                                                        detectionDist
                                                        + detectionDistSqr;

            if (roomVisible)
            {
                if (VRManagerShared.Active)
                {
                    Repaint(i, roomPosMovedUp, camTransform);
                }
                else
                {
                    var roomCameraScreenPos = camera3d.WorldToScreenPoint(roomPosMovedUp);
                    // A non-positive z means the point is behind the camera, so the label is
                    // recycled.
                    if (roomCameraScreenPos.z > 0)
                    {
                        roomCameraScreenPos = UnityHelpersShared.AdoptCameraToUI(roomCameraScreenPos);
                        Repaint(i, roomCameraScreenPos, dist2roomCenter, roomRadius);
                    }
                    else
                    {
                        roomVisible = false;
                    }
                }
            }

            if (!roomVisible)
            {
                RecycleLabel(i);
            }
        }

        // Larger icons get later sibling indexes and are drawn on top. With 8 children and an icon
        // size of 20, the ratio is 0.5 and the index is 4.
        var childCount = roomsContainer.transform.childCount;
        for (int i = 0; i < rooms.Count; i++)
        {
            var room = roomsLabels[i];
            if (room != null)
            {
                float lastSize = room.LastIconSize;
                float sizeRatio = (lastSize - IconSizeMin) / (IconSizeMax - IconSizeMin);
                room.container.SetSiblingIndex(Mathf.RoundToInt(childCount * sizeRatio));
            }
        }
    }

    void Repaint(int i, Vector3 roomPosMovedUp, Transform camTransform)
    {
        SpawnLabelIfNull(i);
        var room = roomsLabels[i];

        room.transform.position = roomPosMovedUp;
        var avatarToCamera = camTransform.position - room.transform.position;
        // The height is dropped so the label turns only around the vertical axis; the zero check
        // skips turning when the camera is directly above.
        avatarToCamera.y = 0;
        if (avatarToCamera != Vector3.zero)
        {
            room.transform.forward = -avatarToCamera;
        }
    }

    const float IconSizeMin = 10;
    const float IconSizeMax = 30;

    void Repaint(int i, Vector3 roomCameraScreenPos, Vector3 dist2roomCenter, float roomRadius)
    {
        SpawnLabelIfNull(i);
        const float FadingRange = 3f;
        // k is 0 within radius + 3 and 1 at radius + detectionDist. With radius 5, distance 20.5
        // and range 28, (20.5 − 5 − 3) / 25 = 0.5, which gives font 16, icon 20 and container 55.
        float k = Mathf.Clamp01((dist2roomCenter.magnitude - roomRadius - FadingRange) / (detectionDist - FadingRange));

        int fontSize = (int)Mathf.Lerp(24, 8, k);
        var room = roomsLabels[i];

        room.label.fontSize = fontSize;

        int iconSize = (int)Mathf.Lerp(IconSizeMax, IconSizeMin, k);

        room.icon.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, iconSize);
        room.icon.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, iconSize);

        const float containerSizeMin = 80;
        int containerSize = (int)Mathf.Lerp(containerSizeMin, IconSizeMax, k);

        var container = room.container.transform as RectTransform;
        container.anchoredPosition = roomCameraScreenPos;
        container.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, containerSize);
        container.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, containerSize);

        // The stored size is used later to pick among overlapping labels and to set the draw
        // order.
        room.LastIconSize = iconSize;
    }
}
