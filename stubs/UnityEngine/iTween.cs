// Stand-in for iTween (a Unity asset for tweening values over time): only the members the viewer calls. There is no
// frame loop here, so ValueTo only records the running tween on its GameObject until Stop removes it.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class iTween
{
    public enum LoopType { none, loop, pingPong }

    public enum EaseType { easeInQuad, easeOutQuad, easeInOutQuad, linear, spring, easeInOutSine }

    private static readonly Dictionary<GameObject, Hashtable> running = new Dictionary<GameObject, Hashtable>();

    /// <summary>Builds the argument table from name/value pairs.</summary>
    public static Hashtable Hash(params object[] args)
    {
        var table = new Hashtable(args.Length / 2);
        for (int i = 0; i + 1 < args.Length; i += 2)
            table[args[i]] = args[i + 1];
        return table;
    }

    public static void ValueTo(GameObject target, Hashtable args)
    {
        lock (running)
            running[target] = args;
    }

    public static void Stop(GameObject target)
    {
        lock (running)
            running.Remove(target);
    }
}
