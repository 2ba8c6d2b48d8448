/*
 * A singleton factory for on-screen notifications. Each builder clones a prefab, initializes it
 * for a network user or a document node, and wraps it in a NotificationModel. The notification's
 * click events are wired to the model's Close. The three user notifications share the
 * cameraShareUserElement prefab and differ in state and text. The viewpoint notification clones
 * the serialized NewViewPointNotification instead.
 */
using amazon.lib.Notifier;
using aux;
using UnityEngine;
using documents;

public class NotificationBuilder : MonoBehaviour {
    /// <summary>
    /// Forwards to the shared Singleton instance, so every caller gets the same builder.
    /// </summary>
    public static NotificationBuilder Instance => Singleton<NotificationBuilder>.Instance;

    public GameObject cameraShareUserElement;
    [SerializeField] private NewViewPointNotification viewpointNotification;

    public NotificationModel BuildRequestControlNotification(NetworkUser user) {
        var notif = GenerateCollUserElement();
        notif.Initialize(user, CameraShareNotification.StateEnum.HaveSentRequestToSwap, UserText.RequestingControl);
        var model = new NotificationModel(notif);
        // Either kind of click closes the model. Close only raises the model's OnClose, so
        // removing the notification is left to whoever subscribed.
        notif.OnWholeElementClick += model.Close;
        notif.OnSelectorClick += model.Close;
        return model;
    }

    public NotificationModel BuildUserStartedNewSessionNotification(NetworkUser user) {
        var notif = GenerateCollUserElement();
        notif.Initialize(user, CameraShareNotification.StateEnum.AnotherSessionUser, UserText.StartedNewSession);
        // This sets the label to the user's first and last name after Initialize has run. The
        // request-control notification does not set this label.
        notif.textLabel.Value = user.FirstName + " " + user.LastName;

        var model = new NotificationModel(notif);
        notif.OnWholeElementClick += model.Close;
        notif.OnSelectorClick += model.Close;
        return model;
    }

    public NotificationModel BuildUserQuitSessionNotification(NetworkUser user) {
        var notif = GenerateCollUserElement();
        notif.Initialize(user, CameraShareNotification.StateEnum.Empty, UserText.QuitTheSession);
        notif.textLabel.Value = user.FirstName + " " + user.LastName;

        var model = new NotificationModel(notif);
        notif.OnWholeElementClick += model.Close;
        notif.OnSelectorClick += model.Close;
        return model;
    }

    public NotificationModel BuildNewViewPointNotification(DocumentNode node) {
        var notif = CreateItem<NewViewPointNotification>(viewpointNotification.gameObject);

        notif.Node = node;
        var model = new NotificationModel(notif);
        // Here only the action click closes the model.
        notif.actionClicked += model.Close;
        return model;
    }

    /// <summary>
    /// Returns null when no prefab is assigned or when the clone lacks a CameraShareNotification.
    /// </summary>
    CameraShareNotification GenerateCollUserElement() {
        if (cameraShareUserElement == null) return null;

        var notif = CreateItem<CameraShareNotification>(cameraShareUserElement);
        if (notif == null) return null;

        return notif;
    }

    /// <summary>
    /// Clones original with Unity's Instantiate and returns the clone's T component, or null when
    /// it has none.
    /// </summary>
    T CreateItem<T>(GameObject original) where T : Component {
        var gObj = Instantiate(original);
        if (gObj == null) {
            return null;
        }

        return gObj.GetComponent<T>();
    }
}
