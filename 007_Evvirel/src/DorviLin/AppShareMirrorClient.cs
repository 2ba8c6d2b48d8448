/*
 * Handles share-service RPC actions on the mirror side. Online status goes to eventOnOnline, a
 * clock offset is written to Utils.LocalClockOffset, and lock-host notices update a table keyed by
 * lock-host id and then by folder, which holds the owning peer id. The table is guarded by locking
 * the outer dictionary, so GetLockHost and IsLockHost can run on other threads while notices
 * arrive. Each change is also raised through eventOnLockHost.
 */
using amazon.lib;
using System;
using System.Collections.Generic;
using ralveto;

namespace DorviLin
{
    public class AppShareMirrorClient : AppMirrorClient
    {
        /// <summary>
        /// The first two constants equal their own names through nameof, and the rest give readable
        /// names to wire methods with other names.
        /// </summary>
        public static class RpcMethods
        {
            public const string rpcRequestLaunchCad = nameof(rpcRequestLaunchCad);
            public const string rpcRequestLaunchCadNew = nameof(rpcRequestLaunchCadNew);
            public const string OpenViewerAndConnectToIt = "rpcRequestLinkViewer";
            public const string OpenLinkSettingsRequest = "rpcRequestProjectLink";
            public const string LockProject = "rpcLockHostProject";
            public const string LaunchViewer = "rpcRequestLaunchViewer";
        }

        public Action<MsgOnline> eventOnOnline;

        public void rpcActionOnline(AppCommon from, byte[] data)
        {
            MsgOnline msg = MsgOnline.Deserialize(data);
            eventOnOnline?.Invoke(msg);
        }

        // прислали мировое время
        public void rpcActionClockOffset(AppCommon from, byte[] data)
        {
            MsgClockOffset msg = MsgClockOffset.Deserialize(data);
            Utils.LocalClockOffset = msg.offset;
        }

        // lock-api

        Dictionary<string, Dictionary<string, int>> mapLockHost = new Dictionary<string, Dictionary<string, int>>();
        public Action<string, string, int> eventOnLockHost;

        /// <summary>
        /// Returns -1 when either the lock-host id or the folder is unknown, and otherwise the
        /// owner's peer id.
        /// </summary>
        public int GetLockHost(string lockHostId, string folder)
        {
            lock (mapLockHost)
            {
                Dictionary<string, int> map;
                if (!mapLockHost.TryGetValue(lockHostId, out map))
                    return -1;

                // Lookups are lowercased, and stored keys are kept as received but compared
                // ignoring case, so a lock stored with capitals is still found here.
                folder = folder.ToLowerInvariant();

                int peer_id;
                if (!map.TryGetValue(folder, out peer_id))
                    return -1;

                return peer_id;
            }
        }
        public bool IsLockHost(string lockHostId, string folder)
        {
            return GetLockHost(lockHostId, folder) >= 0;
        }
        /// <summary>
        /// Reads the peer id from asInt and the lock-host id and folder from the first two strings.
        /// A non-negative id sets or replaces the owner, and a negative id removes the entry. For
        /// example, id 3 for "Proj" stores 3, and a later -1 for "proj" deletes it.
        /// </summary>
        public void rpcActionLockHost(AppCommon from, byte[] data)
        {
            MsgArg msg = MsgArg.Deserialize(data);
            int src_peer_id = msg.asInt.val;
            string lockHostId = msg.asStrings.list[0];
            string folder = msg.asStrings.list[1];
            lock (mapLockHost)
            {
                Dictionary<string, int> map;
                if (!mapLockHost.TryGetValue(lockHostId, out map))
                {
                    // Only these inner maps ignore case; lock-host ids stay case-sensitive.
                    map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    mapLockHost.Add(lockHostId, map);
                }

                if (src_peer_id >= 0)
                {
                    if (map.ContainsKey(folder))
                        map[folder] = src_peer_id;
                    else
                        map.Add(folder, src_peer_id);
                }
                else
                {
                    if (map.ContainsKey(folder))
                        map.Remove(folder);
                }
            }
            // Raised outside the lock, for removals too, with the negative id passed through
            // unchanged.
            eventOnLockHost?.Invoke(lockHostId, folder, src_peer_id);
        }

        public override void OnInputMsg(AppCommon from, Router.Msg msg)
        {
            base.OnInputMsg(from, msg);
        }

        public AppShareMirrorClient(int peer_id, AppConfig config) : base(peer_id, config) { }
    }
}
