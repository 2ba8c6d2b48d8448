/*
 * Exposes the global VWBridge5 instance through a static property, so callers can reach the bridge
 * through MarkersApp. The getter reads VWBridge5.Instance on every access and stores nothing of
 * its own.
 */
using amazon;
using amazon.lib;
using System.Security.Policy;
using DorviLin;
using SharedGui.Cads;
using vimexp;
using vim;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Windows.Interop;
using static ralveto.Utils;
using System.Windows;
using System.Security.Permissions;

namespace Evvirel
{
    public class MarkersApp
    {
        /// <summary>
        /// Singleton variable contains VWBridge5 global instance
        /// </summary>
        public static VWBridge5 Instance
        {
            get
            {
                return VWBridge5.Instance;
            }
        }
    }
}
