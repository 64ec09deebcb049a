/*
 * Defines what game servers and the storage service exchange: a player key made of two ints with a
 * packed long form, plain field records for players, mail, recharge orders, events and ranks, the
 * interface of storage calls, and the notification senders that go the other way. Every storage
 * call takes the caller's Session first and names players by PlayerKey's long form rather than by
 * the struct. Each notification sender hands its own method name and its arguments to
 * StreamConnection.Notify. The file uses ActivityData and SystemNoticeData from the PokemonBackend
 * namespace, whose records build on the ones here.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using EasyGame;
using PokemonBackend;

namespace Backend
{
    /// <summary>A player's key: sid in the high 32 bits of the long form, pid in the low 32.</summary>
    public struct PlayerKey
    {
        public int sid;
        public int pid;

        public PlayerKey(int sid, int pid)
        {
            this.sid = sid;
            this.pid = pid;
        }

        /// <summary>
        /// Splits a packed key. The arithmetic shift keeps the sign of the high half for sid. The
        /// mask keeps the low 32 bits, which the cast reinterprets as a signed pid in the default
        /// unchecked context. Example: 12884901893, that is (3 &lt;&lt; 32) | 5, gives sid 3 and
        /// pid 5; 17179869183 gives sid 3 and pid -1.
        /// </summary>
        public PlayerKey(long key) : this((int)(key >> 32), (int)(key & 0xFFFFFFFFL)) { }

        /// <summary>
        /// pid goes through uint so it is zero-extended. A negative pid widened straight to long
        /// would fill the high 32 bits with ones and wipe out sid. Example: sid 3 and pid -1 give
        /// 12884901888 | 4294967295 = 17179869183, which the long constructor turns back into sid 3
        /// and pid -1.
        /// </summary>
        public static explicit operator long(PlayerKey key) { return ((long)key.sid << 32) | (uint)key.pid; }
        public static bool operator ==(PlayerKey a, PlayerKey b) { return a.sid == b.sid && a.pid == b.pid; }
        public static bool operator !=(PlayerKey a, PlayerKey b) { return !(a == b); }
        public override bool Equals(object obj) { return obj is PlayerKey key && key == this; }
        /// <summary>
        /// Hashes the packed long. Since each (sid, pid) pair packs to its own long, keys that are
        /// equal under == always hash alike, so PlayerKey works as a key in hash-based collections.
        /// </summary>
        public override int GetHashCode() { return ((long)this).GetHashCode(); }
    }

    public class PlayerInfoData
    {
        public string name;
        public int gender;
        public int icon;
        public int level;
        public int money;
        public int exp;
        public int energy;
        public int gem;
        public int recharge;
        public int fight;
        public DateTime lastActive;
        public DateTime muteReleaseTime;
    }

    /// <summary>
    /// One player as a whole: key, info fields and a map of string values. CreatePlayer and
    /// UpdatePlayerData take the info and the map as separate arguments.
    /// </summary>
    public class PlayerData
    {
        public PlayerKey id;
        public PlayerInfoData info;
        public Dictionary<string, string> extra;
    }

    public class MailItem
    {
        public int id, sid, pid;
        public string sender, title, detail, items;
        public DateTime time;
    }

    /// <summary>
    /// The explicit numbers fix the int each state becomes when cast, which is the form
    /// OrderItem.state and UpdateRechargeOrderState carry.
    /// </summary>
    public enum RechargeOrderState { UNHANDLE = 0, HANDLED = 1 }

    public class OrderItem
    {
        public int id, sid, pid, platform;
        public string orderid;
        public int money, state;
    }

    /// <summary>
    /// LoadActivities and HandleActivities take one of these states, and OnActivities below sends
    /// one list each for new, current and ended activities.
    /// </summary>
    public enum EventState { NEW = 0, CURRENT = 1, END = 2 }

    public class EventItemData
    {
        public int id, sid, state;
        public DateTime start, end;
    }

    public class PlayerRankData
    {
        public int sid, pid, v1, v2, v3, v4;
    }

    public class GameServiceInfo
    {
        public string IP;
        public int Port;
    }

    public class ServerItem
    {
        public int sid;
        public string connectionString;
    }

    /// <summary>The calls that game servers make to the storage service.</summary>
    public interface IDataStorageImpl
    {
        /// <summary>
        /// Every call takes Session first and a player as PlayerKey's long form. Calls that return
        /// void give the caller nothing to await or read, unlike the Task ones.
        /// </summary>
        void Register(Session session, string name, string secret);
        void PlayerLogin(Session session, long playerKey);
        Task CreatePlayer(Session session, long playerKey, PlayerInfoData info, Dictionary<string, string> extra);
        Task<PlayerData> LoadPlayer(Session session, long playerKey);
        void ResetPlayer(Session session, long playerKey);
        void LoadActivePlayers(Session session, int sid);
        Task<PlayerData> QueryPlayer(Session session, long playerKey, string[] extraList);
        Task<PlayerData[]> QueryPlayers(Session session, long[] playerKeys, string[] extraList);
        void UpdatePlayerData(Session session, long playerKey, PlayerInfoData info, Dictionary<string, string> extra);
        List<MailItem> LoadPlayerMails(Session session, long playerKey);
        void SendMail(Session session, long playerKey, string sender, string title, string detail, string items);
        void DeleteMail(Session session, long playerKey, int id, bool all);
        void OperationLog(Session session, long playerKey, string operation, string args, string result, DateTime time);
        void SetAllPlayerExt(Session session, int sid, string key, string value);
        Task Plunder(Session session, long a, int pmoney, long b);
        void PlayerLogout(Session session, long playerKey);
        void Mute(Session session, long playerKey, int hours, string reason);
        void ReleaseMute(Session session, long playerKey);
        Task<List<MailItem>> QueryPlayerMails(Session session, long playerKey, int days);
        Task SendPlayerMail(Session session, long playerKey, string sender, string title, string detail, string items);
        Task<int> ClearPlayerMailAttachments(Session session, int id);
        Task DeletePlayerMail(Session session, long playerKey, int id);
        bool CheckSameName(Session session, int sid, string name);
        Task<List<PlayerInfoData>> AllPlayerData(Session session, int sid);
        Task<List<PlayerRankData>> LoadPlayerRankData(Session session, int sid);
        Task CreatePlayerRank(Session session, int sid, int pid, int type, int value);
        Task UpdatePlayerRankItemValue(Session session, int sid, int pid, int type, int value);
        Task<OrderItem> QueryRechargeOrder(Session session, int sid, int pid, string orderid);
        Task<List<OrderItem>> QueryRechargeOrders(Session session, int sid, int pid);
        Task UpdateRechargeOrderState(Session session, int id, int state);
        /// <summary>
        /// running is optional, so a caller that leaves it out passes true.
        /// </summary>
        Task<List<EventItemData>> LoadActivities(Session session, EventState state, int sid, DateTime now, bool running = true);
        Task HandleActivities(Session session, EventState set, int eventId);
        Task RestorePoint(Session session, Dictionary<string, string> data, PlayerInfoData info, long pk);
    }

    /// <summary>Notifications from the storage service to a game server.</summary>
    public static class IDataStorageNotifyProxy
    {
        /// <summary>
        /// Each sender passes nameof of itself, so the name Notify gets is exactly the C# method
        /// name; renaming a sender changes the name that is sent.
        /// </summary>
        public static void OnLoadActivePlayers(StreamConnection conn, List<PlayerData> players)
        {
            conn.Notify(nameof(OnLoadActivePlayers), players);
        }

        public static void OnPlunder(StreamConnection conn, PlayerData player, int money, long target)
        {
            conn.Notify(nameof(OnPlunder), player, money, target);
        }

        public static void OnPlayerRecharge(StreamConnection conn, List<OrderItem> orders)
        {
            conn.Notify(nameof(OnPlayerRecharge), orders);
        }

        /// <summary>
        /// ActivityData and SystemNoticeData come from PokemonBackend, hence that namespace's
        /// import at the top; ActivityData adds nothing to EventItemData.
        /// </summary>
        public static void OnActivities(StreamConnection conn, List<ActivityData> newActivities, List<ActivityData> currentActivities, List<ActivityData> endActivities)
        {
            conn.Notify(nameof(OnActivities), newActivities, currentActivities, endActivities);
        }

        public static void OnSystemNotices(StreamConnection conn, List<SystemNoticeData> notices)
        {
            conn.Notify(nameof(OnSystemNotices), notices);
        }
    }
}
