/*
 * Lets an avatar click show or hide a drop-down menu. The profile and logout entries first close
 * the menu, then raise onGo2Profile or onLogout. Both events may have no subscribers, so nothing
 * happens past closing the menu.
 */
using System;
using iGUI;
using UnityEngine;
using ui.common;

public class AvatarDropDown : MonoBehaviour
{
    [SerializeField]
    private Area avatar;
    
    [SerializeField]
    private iGUIElement dropDown;
    
    [SerializeField]
    private Area profile;
    
    [SerializeField]
    private Area logout;
    
    public event Action onLogout;

    public event Action onGo2Profile;

    private void Awake()
    {
        avatar.clickCallback += () =>
        {
            dropDown.enabled = !dropDown.enabled;
        };
        
        profile.clickCallback += Go2Profile;

        logout.clickCallback += ChangeUser;
    }

    private void ChangeUser()
    {
        dropDown.enabled = false;
        onLogout?.Invoke();
    }

    private void Go2Profile()
    {
        dropDown.enabled = false;
        onGo2Profile?.Invoke();
    }
}
