/*
 * Static access point for an IViewerMaster: Instance calls the delegate stored by
 * SetInstanceGetter on every read, so that setter must run first.
 */
using System;
using UnityEngine;

namespace DorviLin
{
    public class ViewerMasterShared
    {
        private static Func<IViewerMaster> instanceGetter;

        public static IViewerMaster Instance => instanceGetter();

        public static void SetInstanceGetter(Func<IViewerMaster> func)
        {
            instanceGetter = func;
        }
    }
}
