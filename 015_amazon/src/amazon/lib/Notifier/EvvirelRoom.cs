/*
 * Keeps a room's actors in two views: Players indexes each EvvirelPlayer by ID, and Users groups
 * players under their NickName as NetworkUser entries. StorePlayer and RemovePlayer keep both
 * views in step. They raise the client's user-joined and user-left callbacks only when a user
 * gains its first player or loses its last, and grouping depends on the client's join state.
 */
using amazon.lib.WebSocketWrap;
using Notifier.protocol;
using System.Collections.Generic;

namespace amazon.lib.Notifier
{
    /// <summary>
    /// Сессия conferencе = комната в notifierе.
    /// Managed by NetworkBaseClient
    /// </summary>
    public class EvvirelRoom
    {
        NetworkBaseClient Client { get; }

        // Actor-ы, присоединившиеся к данному экземпляру комнаты
        public Dictionary<long, EvvirelPlayer> Players { get; } = new Dictionary<long, EvvirelPlayer>();

        /// <summary>
        /// Пользователи - разным пользователям может быть запрещена слежка. В пределах drawing-а userId должны быть уникальны
        /// Внутренний класс, содержит набор акторов объединенных одним NickName-ом
        /// </summary>
        public Dictionary<string, NetworkUser> Users { get; } = new Dictionary<string, NetworkUser>();

        public string Name { get; private set; }

        public int UserCount { get { return Users?.Count ?? 0; } }

        public NetworkUser GetUser(string userId)
        {
            NetworkUser user;
            Users.TryGetValue(userId, out user);
            return user;
        }

        public EvvirelPlayer GetPlayer(long id)
        {
            EvvirelPlayer player;
            Players.TryGetValue(id, out player);
            return player;
        }

        public void StorePlayer(EvvirelPlayer evvirelPlayer)
        {
            // The ID map is always updated; user grouping below runs only while Client is Joining
            // or Joined, and a null Client skips it.
            Players[evvirelPlayer.ID] = evvirelPlayer;
            if (Client?.State == ClientState.Joined || Client?.State == ClientState.Joining)
            {
                // Players are grouped by NickName, so connections sharing a NickName share one
                // NetworkUser.
                var user = GetUser(evvirelPlayer.NickName);
                bool addUserFlag = false;
                if (user == null)
                {
                    addUserFlag = true;
                    if (evvirelPlayer.IsLocal)
                    {
                        user = Client.LocalUser;
                    }
                    else
                    {
                        user = Client.CreateUser(
                            evvirelPlayer.NickName,
                            evvirelPlayer.FirstName,
                            evvirelPlayer.LastName,
                            evvirelPlayer.AvatarUrl,
                            evvirelPlayer.EMail);
                    }
                    Users[evvirelPlayer.NickName] = user;

                    user.IsLocal = evvirelPlayer.IsLocal;
                    // The local user object comes from the client and is reused, so its player map
                    // is emptied before this player is added.
                    if (evvirelPlayer.IsLocal) user.evvirelPlayers.Clear();
                }
                user.evvirelPlayers[evvirelPlayer.ID] = evvirelPlayer;

                // Raised after the player is attached, so the handler sees the user with at least
                // one player; later players of the same user raise nothing.
                if (addUserFlag) Client.OnNetworkUser_Joined(user);
            }
        }

        protected internal void RemovePlayer(EvvirelPlayer evvirelPlayer)
        {

            Players.Remove(evvirelPlayer.ID);
            if (Client != null)
            {
                // A PrevState of Joined also qualifies, so players removed right after the client
                // leaves the joined state still detach from their users.
                if (Client.State == ClientState.Joined || Client.State == ClientState.Joining || Client.PrevState == ClientState.Joined)
                {
                    NetworkUser user = GetUser(evvirelPlayer.NickName);
                    // A player that was never grouped finds no user here and is only removed from
                    // Players.
                    if (user != null)
                    {
                        user.evvirelPlayers.Remove(evvirelPlayer.ID);
                        // удаляем пользователя из списка, если это был последний его рабочий стол
                        if (user.evvirelPlayers.Count == 0)
                        {
                            Users.Remove(evvirelPlayer.NickName);
                            Client.OnNetworkUser_Leaved(user);
                        }
                    }
                }
            }
        }

        protected internal EvvirelRoom(NetworkBaseClient Client, string roomName)
        {
            this.Client = Client;
            Name = roomName;
        }
    }
}
