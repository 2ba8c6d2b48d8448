/*
 * Models one actor in a notifier room: a connection with a numeric ID whose state lives in an
 * int-keyed property map. The constructor fills in default entries and then applies incoming
 * values through CacheProperties, which also copies known keys into typed properties such as
 * NickName and Flags. Local changes are written into CustomProperties or MasterProperties and
 * passed to the owning NetworkBaseClient. Custom updates that carry a single key are held back
 * until FlushDelayedProps. Each method that talks to the client catches its exceptions and logs
 * them through the client, or through Log when no client is set.
 */
using Notifier.protocol;
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using amazon.lib.WebSocketWrap;
using ralveto;

namespace amazon.lib.Notifier
{
    /// <summary>
    /// Удаленный актор. 
    /// Managed by EvvirelRoom
    /// </summary>
    public class EvvirelPlayer
    {

        /// <summary>
        /// Set at construction; afterwards only changeLocalID can replace it, and only on the local
        /// player.
        /// </summary>
        long actorID;
        /// <summary>
        /// уникальное: в пределах одного соединения
        /// </summary>
        public long ID { get { return actorID; } }

        protected internal NetworkBaseClient Client { get; set; }

        public bool CameraShare_slaveJoinRequest;

        /// <summary>
        /// Single-key custom updates waiting for FlushDelayedProps; a later update to the same key
        /// overwrites the earlier value, so only the latest value per key is sent.
        /// </summary>
        Dictionary<int, Obj> delayedProperties = new Dictionary<int, Obj>();

        public Dictionary<int, Obj> CustomProperties { get; private set; }
        public Dictionary<int, Obj> MasterProperties { get; private set; }

        /// <summary>
        /// идентификатор пользователя, должно быть уникально
        /// </summary>
        public string NickName { get; protected internal set; }

        /// <summary>
        /// Bitmask read by the Is* properties below; CacheProperties fills it from key 2 as a
        /// 64-bit value.
        /// </summary>
        public ActorFlag Flags { get; set; }
        /// <summary>
        /// Zero means the player follows no master camera, which is exactly what IsSlave tests;
        /// CacheProperties fills it from key 3.
        /// </summary>
        public long MasterCameraActorID { get; protected internal set; }

        public string FirstName { get; protected internal set; }
        public string LastName { get; protected internal set; }

        public string AvatarUrl { get; protected internal set; }

        public string EMail { get; protected internal set; }

        /// <summary>
        /// Клиент отключился BEZ LEAVE и вернулся?! - такого быть не должно!
        /// </summary>
        public bool IsDublicate { get { return (Flags & ActorFlag.Dublicate) != 0; } }

        /// <summary>
        /// Данному клиенту разрешена только слежка
        /// </summary>
        public bool IsIgnore { get { return (Flags & ActorFlag.Ignore) != 0; } }

        /// <summary>
        /// Сессия закрывается при отсоединении хотя бы одного мастера
        /// </summary>
        public bool IsMaster { get { return (Flags & ActorFlag.Master) != 0; } }

        /// <summary>
        /// Запрет следовать за этим пользователем в сессии (могут быть проблемы с мобильным приложением)
        /// </summary>
        public bool IsDisableCameraShare { get { return (Flags & ActorFlag.DisableCameraShare) != 0; } }

        /// <summary>
        /// Это экземпляр Master актора.
        /// </summary>
        public bool IsSlave { get { return MasterCameraActorID != 0; } }

        /// <summary>
        /// this.ID - можно обновлять только свои Custom Свойства
        /// </summary>
        public readonly bool IsLocal;

        /// <summary>
        /// Every entry is written into CustomProperties first, then the count decides how it is
        /// sent. Exactly one entry, e.g. {5: x}, is queued in delayedProperties for the next flush.
        /// Two or more, e.g. {5: x, 6: y}, go out at once through Client.OpProps. An empty map also
        /// goes to OpProps, and a null map throws inside the try and is only logged.
        /// </summary>
        public void SetCustomProperties(Dictionary<int, Obj> properties)
        {
            try
            {
                int pkey = 0;
                Obj pvalue = null;
                foreach (int k in properties.Keys)
                {
                    pkey = k;
                    pvalue = properties[k];
                    CustomProperties[k] = pvalue;
                }

                // With a single entry, pkey and pvalue still hold that entry after the loop, so no
                // second lookup is needed.
                if (properties.Count == 1) { delayedProperties[pkey] = pvalue; }
                else { Client.OpProps(properties); }

            }
            catch (Exception e)
            {
                if (Client != null)
                    Client.DebugMsg(WebSocketWrapLogLevel.Error, e.ToString());
                else
                    Log.Write($"EvvirelPlayer.Client == null: {e}");
            }
        }

        /// <summary>
        /// Sends all queued single-key updates in one OpProps call; remote players return at once,
        /// so their queue is never sent.
        /// </summary>
        protected internal void FlushDelayedProps()
        {
            if (!IsLocal)
                return;

            if (delayedProperties.Count > 0)
            {
                try
                {
                    Client.OpProps(delayedProperties);
                    // The queue is replaced only after OpProps returns; if the send throws, the
                    // entries stay and go out on the next flush.
                    delayedProperties = new Dictionary<int, Obj>();
                }
                catch (Exception e)
                {
                    if (Client != null)
                        Client.DebugMsg(WebSocketWrapLogLevel.Error, e.ToString());
                    else
                        Log.Write($"EvvirelPlayer.Client == null: {e}");
                }
            }
        }

        /// <summary>
        /// Кешируем все свойства клиента - например для вновь подключенных
        /// </summary>
        /// <param name="properties"></param>
        protected internal void CacheProperties(Dictionary<int, Obj> properties)
        {
            // A null map leaves the player unchanged; the constructor relies on this when no
            // initial properties are passed.
            if (properties == null)
                return;

            try
            {
                foreach (int k in properties.Keys)
                {
                    CustomProperties[k] = properties[k];
                }

                // Known keys also update typed properties: 1 NickName, 2 Flags, 3
                // MasterCameraActorID, 12 FirstName, 13 LastName, 20 AvatarUrl, 21 EMail. The raw
                // copy above runs first, so CustomProperties holds every incoming key even if one
                // of these reads throws.
                if (properties.TryGetValue(1, out Obj objNick))
                    NickName = objNick.asString;

                if (properties.TryGetValue(2, out Obj objFlags))
                    Flags = (ActorFlag)objFlags.asInt64.val;

                if (properties.TryGetValue(3, out Obj objMasterCameraActorID))
                    MasterCameraActorID = objMasterCameraActorID.asInt64.val;

                if (properties.TryGetValue(12, out Obj objFirstName))
                    FirstName = objFirstName.asString;

                if (properties.TryGetValue(13, out Obj objLastName))
                    LastName = objLastName.asString;

                if (properties.TryGetValue(20, out Obj objAvatarUrl))
                    AvatarUrl = objAvatarUrl.asString;

                if (properties.TryGetValue(21, out Obj objEMail))
                    EMail = objEMail.asString;

            }
            catch (Exception e)
            {
                if (Client != null)
                    Client.DebugMsg(WebSocketWrapLogLevel.Error, e.ToString());
                else
                    Log.Write($"EvvirelPlayer.Client == null: {e}");
            }
        }

        /// <summary>
        /// Кешируем все свойства мастер-клиента - например для вновь подключенных
        /// </summary>
        /// <param name="properties"></param>
        protected internal void CacheMasterProperties(Dictionary<int, Obj> properties)
        {
            if (properties == null)
                return;

            try
            {
                // Nothing is stored here. The update is forwarded only when this player is a
                // master and the local player follows it, i.e. the local MasterCameraActorID
                // equals this ID; all other calls are dropped.
                if (IsMaster && Client.LocalEvvirelPlayer.MasterCameraActorID == ID)
                {
                    Client.OnUpdateMasterProps(properties);
                }
            }
            catch (Exception e)
            {
                if (Client != null)
                    Client.DebugMsg(WebSocketWrapLogLevel.Error, e.ToString());
                else
                    Log.Write($"EvvirelPlayer.Client == null: {e}");
            }
        }

        public void SetMasterProperties(Dictionary<int, Obj> properties)
        {
            try
            {
                // Merges the entries into MasterProperties, then sends only the supplied entries
                // through Client.OpMasterProps, not the merged map.
                foreach (int k in properties.Keys)
                {
                    Obj value = properties[k];
                    MasterProperties[k] = value;
                }

                Client.OpMasterProps(properties);

            }
            catch (Exception e)
            {
                if (Client != null)
                    Client.DebugMsg(WebSocketWrapLogLevel.Error, e.ToString());
                else
                    Log.Write($"EvvirelPlayer.Client == null: {e}");
            }
        }

        public void ClearMasterProperties()
        {
            // Empties the local copy only; nothing is sent to the client.
            MasterProperties.Clear();
        }

        protected internal void changeLocalID(long newID)
        {
            // Only the local player's ID may change; calls on remote players do nothing.
            if (!IsLocal)
            {
                return;
            }

            actorID = newID;
        }
        protected internal EvvirelPlayer(NetworkBaseClient client, long actorID, bool isLocal, Dictionary<int, Obj> playerProperties = null)
        {
            Client = client;
            this.actorID = actorID;
            IsLocal = isLocal;

            CustomProperties = new Dictionary<int, Obj>();
            MasterProperties = new Dictionary<int, Obj>();

            NickName = "";
            FirstName = "";
            LastName = "";

            // These defaults give the map its standard keys before any server data arrives;
            // CacheProperties below then overwrites whichever of these keys playerProperties
            // supplies.
            CustomProperties.Add(1, new Obj(NickName));
            CustomProperties.Add(2, new Obj(0L));
            CustomProperties.Add(3, new Obj(0L));
            CustomProperties.Add(4, new Obj(ralveto.Utils.ProductVer));
            CustomProperties.Add(12, new Obj(FirstName));
            CustomProperties.Add(13, new Obj(LastName));
            CustomProperties.Add(20, new Obj((string)null));
            CustomProperties.Add(21, new Obj((string)null));
            CustomProperties.Add(30, new Obj((long)client.Product));
            // Key 31 is added only for the ShedulerNative product.
            if (client.Product == ProductEnum.ShedulerNative)
                CustomProperties.Add(31, new Obj(Utils.GlobalConfig.DeviceId));

            CacheProperties(playerProperties);
        }
    }
}
