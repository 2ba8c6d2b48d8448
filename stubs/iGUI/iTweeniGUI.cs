// Stands in for iTweeniGUI, the copy of the iTween tweening library that ships with iGUI: the
// tween arguments are kept per GameObject like the iTween stand-in keeps them; nothing animates.
using System.Collections;
using UnityEngine;

public class iTweeniGUI
{
    public enum EaseType { easeInQuad, easeOutQuad, easeInOutQuad, linear, spring, easeInOutSine }

    public static Hashtable Hash(params object[] args) => iTween.Hash(args);

    public static void ValueTo(GameObject target, Hashtable args) => iTween.ValueTo(target, args);

    public static void Stop(GameObject target) => iTween.Stop(target);
}
