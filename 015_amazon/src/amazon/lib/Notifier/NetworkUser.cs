using System;
using System.Collections.Generic;

namespace amazon.lib.Notifier
{
    /// <summary>
    /// Участник conference. Может быть расположен на разных машинах. Содержит набор WebsocketActor(ов)
    /// Managed by EvvirelRoom
    /// </summary>
    public class NetworkUser
    {
        /// <summary>
        /// Key of this user in EvvirelRoom.Users; the room files players under their NickName, so
        /// it must match the NickName of every player in evvirelPlayers.
        /// </summary>
        public string UserId { get; protected internal set; }
        public bool IsLocal { get; protected internal set; }

        public string FirstName { get; protected internal set; }
        public string LastName { get; protected internal set; }

        public string AvatarUrl { get; protected internal set; }

        public string EMail { get; protected internal set; }

        /// <summary>
        /// Holds the camera share state that was in force before the latest change, so a caller can
        /// compare old and new.
        /// </summary>
        public CameraShareState CameraShare_StatePrev { get; protected internal set; }

        /// <summary>
        /// Обменивает данными о камере представляется несколькими акторами (CameraShare_State == CameraShareState.Master)
        /// и своей слежкой за камерой (CameraShare_State == CameraShareState.Slave) - слежка за камерой может быть только за одной камерой внутри одного процесса
        /// Все остальное регулируется через Notifyer.SendBroadcast*();
        /// </summary>
        public CameraShareState CameraShare_State { get; protected internal set; }
        /// <summary>
        /// Мастер камера, по умолчанию участник становится сам себе мастером.
        /// </summary>
        public NetworkUser CameraShare_Master { get; protected internal set; }

        /// <summary>
        /// Counters and swap fields are set only through protected internal setters; this class
        /// neither checks nor resets them.
        /// </summary>
        public int CameraShare_JoinRequests { get; protected internal set; }

        public int CameraShare_Slaves { get; protected internal set; }
        public bool CameraShare_SwapRequest { get; protected internal set; }
        public int CameraShare_SwapRequests { get; protected internal set; }
        public NetworkUser CameraShare_SwapRequestLocal { get; protected internal set; }

        /// <summary>
        /// Set once in the constructor from UTC time, so later comparisons must also use UTC.
        /// </summary>
        public DateTime CameraShare_SessionStartup { get; protected internal set; }

        /// <summary>
        /// Это устройства пользователя прикрепленные к сессии: на пере, десктоп, вторая вкладка, иное окно
        /// </summary>
        public Dictionary<long, EvvirelPlayer> evvirelPlayers = new Dictionary<long, EvvirelPlayer>();

        /// <summary>
        /// Every camera share field starts at its default, so a new user is in the Free state with
        /// no master, slaves or requests.
        /// </summary>
        public NetworkUser(string userId, string firstName, string lastName, string avatarUrl = null, string eMail = null)
        {
            UserId = userId;
            FirstName = firstName;
            LastName = lastName;
            AvatarUrl = avatarUrl;
            EMail = eMail;
            CameraShare_SessionStartup = DateTime.UtcNow;
        }

        public enum CameraShareState : byte { Free, Slave, Master, Ignore,
            // the viewer's (044) names: a session's leader and its followers; a busy user is ignored; a swap asked of a follower
            None = Free, NONE = Free, MASTER = Master, OWNER = Master, Leader = Master, MasterPotential = Master, SLAVE = Slave, Folowers = Slave, Client = Slave,
            Buzy = Ignore, READ_AS_PRIMARY = Slave, Slave_Request = 4 };
    }
}
