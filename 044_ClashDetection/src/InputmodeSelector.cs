/*
 * Creates the InputSystem instance on startup, except on iPhone and Android.
 */
using aux;
using UnityEngine;


public class InputmodeSelector : MonoBehaviour
{
    private void Awake()
    {
        if (Application.platform != RuntimePlatform.IPhonePlayer && Application.platform != RuntimePlatform.Android)
        {
            InputSystem.CreateInstance();
        }
    }
}
