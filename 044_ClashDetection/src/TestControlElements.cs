/*
 * Test panel whose buttons are wired in Start. The request-control and new-session buttons build
 * notifications for hard-coded users through NotificationBuilder and add them to notifViewer. The
 * admin-panel button flips a flag and applies it to the collaboration admin window's visibility.
 */
using UnityEngine;

using aux;
using ui.common;
using notifications;
using amazon.lib.Notifier;

public class TestControlElements : MonoBehaviour {
    public Element RequestControl;
	public Element RequestOnline;
	public Element RequestNewSession;
	public Element ShowAdminPanel;
	public ui.common.Screen CameraShareScreen;
    [SerializeField]
    private bool showAdminPanel = true;
	public GameObject cameraShareUserElement;

    public NotificationViewer notifViewer;
	
	// Use this for initialization
	void Start () {
		RequestControl.clickCallback += OnRequestControl;
		RequestOnline.clickCallback += OnRequestOnline;
		RequestNewSession.clickCallback += OnRequestNewSession;
		ShowAdminPanel.clickCallback += OnShowAdminPanel;
	} 
	void OnRequestControl()
	{
        // The user id is the string "2", and the last name carries a trailing space.
        NetworkUser from = new NetworkUser(2.ToString(), "Jordan","Testerman ");

        var notif = Singleton<NotificationBuilder>.Instance.BuildRequestControlNotification(from);
        notifViewer.AddNotification(notif);
	}

	void OnRequestOnline()
	{
				
	}

	void OnRequestNewSession()
	{
        // This user's id is the string "0".
        NetworkUser from = new NetworkUser(0.ToString(), "Jordan", "Samplewood ");
		
        var notif = Singleton<NotificationBuilder>.Instance.BuildUserStartedNewSessionNotification(from);
        notifViewer.AddNotification(notif);
	}
	void OnShowAdminPanel()
	{
		// The flag flips before it is applied. Because it starts true, the first click hides the
		// admin panel.
		showAdminPanel = !showAdminPanel;
		Singleton<collaboration.iGUICollaborationAdminPanelWindow>.Instance.Visible = showAdminPanel;
	}
}
