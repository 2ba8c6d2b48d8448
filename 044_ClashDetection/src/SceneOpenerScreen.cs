/*
 * Hands out the URL stored under the "url" PlayerPrefs key once: a found value is logged,
 * overwritten, saved and returned, so later calls return string.Empty.
 */
using aux;
using input2;
using application.logic;
using iGUI;
using UnityEngine;

public sealed class SceneOpenerScreen : MonoBehaviour
{
    public static string GetStartUrl()
	{
		string res = PlayerPrefs.GetString("url");
        Debug.Log("PlayerPrefs > raw  URL: " + res);

		if (string.IsNullOrEmpty(res))
			return string.Empty;

        PlayerPrefs.SetString("url", "");
        PlayerPrefs.Save();
		
		return res;
	}
    
}
