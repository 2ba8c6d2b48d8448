/*
 * Wraps a BaseNotification's iGUIContainer so a viewer can parent, order, measure, time and close
 * it. Close only raises OnClose for the owner to act on. Sorting compares FadeTimer, and equality
 * compares Source.
 */
using System;
using UnityEngine;
using iGUI;

public class NotificationModel : IComparable<NotificationModel>, IEquatable<NotificationModel> {
    public Action<NotificationModel> OnClose = delegate { };
    public iGUIContainer contentHolder;
    public BaseNotification Source { get; private set; }

    public NotificationModel() {

    }

    public NotificationModel(BaseNotification source) {
        Init(source);
    }

    /// <summary>
    /// A null source leaves Source and contentHolder unset. SetParent, SetOrder and Rect then have
    /// no container to use, so they need an Init with a real notification first.
    /// </summary>
    public void Init(BaseNotification source) {
        if (source == null) {
            return;
        }

        Source = source;
        contentHolder = source.GetComponent<iGUIContainer>();
        contentHolder.setWidth(1f);
    }

    public void SetParent(Transform newParent) {
        contentHolder.transform.parent = newParent;
    }

    public void SetOrder(int order) {
        contentHolder.order = order;
    }

    public Rect Rect {
        get { return contentHolder.rect; }
    }

    public float FadeTimer { get; set; }

    public void Close() {
        OnClose(this);
    }

    /// <summary>
    /// A smaller FadeTimer sorts first: a timer of 1.0 against 2.0 gives -1, and equal timers give
    /// 0.
    /// </summary>
    int IComparable<NotificationModel>.CompareTo(NotificationModel other) {
        if (other.FadeTimer > FadeTimer) {
            return -1;
        }
        if (other.FadeTimer == FadeTimer) {
            return 0;
        }
        return 1;
    }

    public bool Equals(NotificationModel obj) {
        // The exact-type check means a model never equals an instance of a subclass, even with the
        // same Source.
        if (obj == null || GetType() != obj.GetType()) {
            return false;
        }
        return Source.Equals(obj.Source);
    }
}
