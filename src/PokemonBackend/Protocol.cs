/*
 * Declares the game's own records and calls on top of the Backend ones: PvP, rank, friend, guild,
 * record, throne and cross-server elf contest data, two call interfaces, and the cross-server
 * notification senders. Some records only inherit without adding fields, while
 * PokemonPlayerRankData carries every PlayerInfoData field plus its own. Every interface method
 * takes the caller's Session first and names players either by a long key or by separate sid and
 * pid ints. The senders pass their own method name, through nameof, and their arguments to
 * StreamConnection.Notify. Backend's notify proxy uses ActivityData and SystemNoticeData from
 * here.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Backend;
using EasyGame;

namespace PokemonBackend
{
    public class PvpInfoData
    {
        public int sid, pid, rank, score;
    }

    /// <summary>
    /// Adds no fields, so it has exactly sid, pid, rank and score. Because it derives from
    /// PvpInfoData, it is also accepted where a PvpInfoData is expected, but not the other way
    /// round.
    /// </summary>
    public class PetPvpInfoData : PvpInfoData { }

    /// <summary>
    /// Inherits every PlayerInfoData field and adds sid, pid, rank, value and ext, so one rank row
    /// carries its player's whole info alongside its place.
    /// </summary>
    public class PokemonPlayerRankData : PlayerInfoData
    {
        public int sid, pid, rank, value;
        public string ext;
    }

    public class Record
    {
        public int type, sid, pid, tsid, tpid;
    }

    /// <summary>
    /// Adds the id that DeleteRecord and DeleteRecords take; AddRecord takes a plain Record, and
    /// LoadRecords hands back RecordData.
    /// </summary>
    public class RecordData : Record
    {
        public int id;
    }

    public class FriendNoticeData
    {
        public int sid, pid, fsid, fpid;
    }

    /// <summary>
    /// Has the same four fields as FriendNoticeData but is a separate type, so neither can be
    /// passed where the other is expected.
    /// </summary>
    public class FriendRelationData
    {
        public int sid, pid, fsid, fpid;
    }

    public class ActivityData : EventItemData { }

    public class PokemonGuildData
    {
        public int id, sid;
        public string name;
    }

    public class PokemonGuildMemberData
    {
        public int sid, pid, guildId;
    }

    public class CDKey
    {
        public string code;
    }

    public class SystemNoticeData
    {
        public int sid;
        public DateTime beginTime, endTime;
        public int state;
        public string content;
    }

    public class WordTreasureDB
    {
        public int sid, id, tid;
        public string treasureitems;
    }

    /// <summary>
    /// The sender travels as a whole PlayerData, with key, info and map together; AddCacheMessage
    /// and OnSeverChat pass it with a cid.
    /// </summary>
    public class Message
    {
        public PlayerData sender;
        public string content;
    }

    public class ThroneInfo
    {
        public int tid, rank;
        public PlayerKey id;
        public PlayerInfoData info;
        public string units, battleProgress, home, newEquips, team, throne;
    }

    public class ThroneData
    {
        public int sid, tid;
        public string throneExt;
    }

    public class ThroneExtDB
    {
        public int rank;
        public PlayerKey key;
    }

    /// <summary>
    /// Has no fields, so an instance holds no data, and CrossServerElfInfo.ElfExtra stays null
    /// unless set.
    /// </summary>
    public class CrossServerElfExtra { }

    public class CrossServerElfInfo
    {
        public int sid, pid;
        public PlayerInfoData info;
        public string units, battleProgress, home, newEquips, team;
        public int integral, winCount;
        public CrossServerElfExtra ElfExtra;
    }

    public class CrossServerElfDB
    {
        public int cid, sid, pid, integral, winCount;
        public string extra;
    }

    public enum CrossServerMailType { Throne }

    /// <summary>The calls that game servers make to the cross-server service.</summary>
    public interface IPokemonCrossServerDataStorageImpl
    {
        /// <summary>
        /// Every call takes Session first, and six of the nine take a cid. UpdateElfContest takes
        /// the cid, change and guid that OnElfContestChangeNotify sends, plus a notify flag.
        /// UpdateThrone likewise takes OnThroneChangeNotify's guid, list and cid, plus rewards and
        /// the flag.
        /// </summary>
        void AddCacheMessage(Session session, Message msg, int cid);
        List<Message> GetAllMessage(Session session, int cid);
        List<ThroneInfo> GetThrone(Session session, int cid);
        void UpdateThrone(Session session, int cid, string guid, List<ThroneInfo> all, List<ThroneData> reward, bool notify);
        List<MailItem> GetMails(Session session, int sid);
        void RemoveMails(Session session, int sid);
        Task<PlayerData> QueryCrossServerPlayerData(Session session, long key);
        void UpdateElfContest(Session session, int cid, CrossServerElfInfo change, string guid, bool notify);
        List<CrossServerElfInfo> GetCrossServerElfContest(Session session, int cid);
    }

    /// <summary>The game's own calls to the storage service.</summary>
    public interface IPokemonDataStorageImpl
    {
        Task<int> CreatePokemonPvPInfo(Session session, PvpInfoData pvpInfoData);
        void UpdatePokemonPvPInfo(Session session, long playerKey, PvpInfoData pvpInfoData);
        Task<PvpInfoData> LoadPokemonPvPInfo(Session session, long playerKey);
        /// <summary>
        /// Two overloads share this name. This one, without sid, returns PvpInfoData; the one with
        /// sid returns PokemonPlayerRankData. So the number of int arguments decides the result's
        /// element type.
        /// </summary>
        Task<List<PvpInfoData>> LoadPokemonPvPRankList(Session session, int from, int count);
        Task<List<PvpInfoData>> LoadPokemonPvPInfoData(Session session, int sid, int from, int count);
        Task<List<PokemonPlayerRankData>> LoadPokemonPvPRankList(Session session, int sid, int from, int count);
        Task<int> CreatePokemonPetPvPInfo(Session session, PetPvpInfoData pvpInfoData);
        void UpdatePokemonPetPvPInfo(Session session, long playerKey, PetPvpInfoData pvpInfoData);
        Task<PetPvpInfoData> LoadPokemonPetPvPInfo(Session session, long playerKey);
        /// <summary>
        /// The same pairing as LoadPokemonPvPRankList: without sid it returns PetPvpInfoData, and
        /// with sid it returns PokemonPlayerRankData.
        /// </summary>
        Task<List<PetPvpInfoData>> LoadPokemonPetPvPRankList(Session session, int from, int count);
        Task<List<PetPvpInfoData>> LoadPokemonPetPvPInfoData(Session session, int sid, int from, int count);
        Task<List<PokemonPlayerRankData>> LoadPokemonPetPvPRankList(Session session, int sid, int from, int count);
        Task<List<PokemonPlayerRankData>> LoadPokemonFightRankList(Session session, int sid, int from, int count);
        Task<List<PokemonPlayerRankData>> LoadPokemonBattleLvRankList(Session session, int sid, int from, int count);
        Task LoadRechargeOrders(Session session);
        void UpdateRechargeState(Session session, int id);
        Task LoadRechargeOrdersIn(Session session, int[] sids);
        /// <summary>
        /// Unlike Backend's QueryRechargeOrder, this also takes a platform and returns the order
        /// directly rather than as a Task.
        /// </summary>
        OrderItem QueryPlayerRechargeOrder(Session session, int sid, int pid, int platform, string orderId);
        List<OrderItem> QueryPlayerRechargeOrders(Session session, int sid, int pid);
        Task<List<FriendNoticeData>> LoadFriendNotices(Session session, long playerKey);
        Task AddFriendNotice(Session session, FriendNoticeData notice);
        Task DeleteFriendNotice(Session session, long playerKey, long fPlayerKey);
        Task AddFriendRelation(Session session, FriendRelationData relation);
        Task<List<FriendRelationData>> LoadFriendRelations(Session session, long playerKey);
        Task DeleteFriendRelation(Session session, long playerKey, long fPlayerKey);
        Task AddRecord(Session session, Record record);
        Task<List<RecordData>> LoadRecords(Session session, long playerKey, int type);
        Task DeleteRecord(Session session, int id);
        Task DeleteRecords(Session session, int[] ids);
        Task AssistFriend(Session session, long playerKey, int deltaPoint);
        Task DeleteAssistRecord(Session session, long playerKey, long fkey, int type);
        void LoadActivities(Session session, int sid);
        Task LoadActivitiesIn(Session session, int[] sids);
        void ClearActivityData(Session session, string sql);
        Task<int> CreatePokemonGuild(Session session, PokemonGuildData guildData);
        Task UpdatePokemonGuild(Session session, PokemonGuildData guildData);
        Task<List<PokemonGuildData>> LoadPokemonGuilds(Session session, int sid, int from, int count);
        Task CreatePolemonGuildMember(Session session, PokemonGuildMemberData memberData);
        Task UpdatePokemonGuildMember(Session session, PokemonGuildMemberData memberData);
        Task<List<PokemonGuildMemberData>> LoadPokemonGuildMemberDatas(Session session, int guildId, int from, int count);
        Task<List<PokemonGuildMemberData>> LoadPokemonNoGuildMemberDatas(Session session, int sid, int from, int count);
        void DissovePokemonGuild(Session session, int guildId);
        Task<CDKey> QueryCDKey(Session session, string code);
        void DeleteCDKey(Session session, string code);
        Task LoadSystemNoticesIn(Session session, int[] sids);
        Task<List<PlayerRankData>> LoadPlayerRankDatas(Session session, int sid, int from, int count);
        Task CreatePlayerRankData(Session session, long playerKey, int i1, int value1, int i2, int value2);
        Task UpdatePlayerRankValue(Session session, long playerKey, int i, int value);
        void CreatePokemonThroneData(Session session, int sid, int tid, string ext);
        void UpdatePokemonThroneData(Session session, int sid, int tid, string throneExt);
        void CreatePokemonLevelData(Session session, int sid, int pid, int level, string pmids, int fightValue);
        /// <summary>
        /// Takes fightValue before pmids, the reverse of CreatePokemonLevelData; because one is an
        /// int and the other a string, a call written in the wrong order does not compile.
        /// </summary>
        void UpdatePokemonLevelData(Session session, int sid, int pid, int level, int fightValue, string pmids);
        void CreatePokemonBeastData(Session session, int sid, int week, string items, DateTime lastTime, int taskWeek);
        void UpdatePokemonBeastData(Session session, int sid, int week, string items, DateTime lastTime, int taskWeek);
        void CreatePokemonElfTask(Session session, int sid, int taskID, string pmids, DateTime lastTime);
        void UpdatePokemonElfTask(Session session, int sid, int taskID, string pmids, DateTime lastTime);
        void SaveWorldTreasure(Session session, WordTreasureDB treasure);
    }

    /// <summary>Notifications from the cross-server service to the game servers.</summary>
    public static class IPokemonCrossServerNotifyProxy
    {
        /// <summary>
        /// nameof sends the method name exactly as spelled here, OnSeverChat, so renaming it
        /// changes what is sent.
        /// </summary>
        public static void OnSeverChat(StreamConnection conn, Message msg, int cid)
        {
            conn.Notify(nameof(OnSeverChat), msg, cid);
        }

        /// <summary>
        /// Passes guid, list, then cid, whereas OnElfContestChangeNotify puts cid first; Notify
        /// gets each argument at the position it has in the call.
        /// </summary>
        public static void OnThroneChangeNotify(StreamConnection conn, string guid, List<ThroneInfo> all, int cid)
        {
            conn.Notify(nameof(OnThroneChangeNotify), guid, all, cid);
        }

        public static void OnNewMail(StreamConnection conn, CrossServerMailType type)
        {
            conn.Notify(nameof(OnNewMail), type);
        }

        public static void OnElfContestChangeNotify(StreamConnection conn, int cid, CrossServerElfInfo change, string guid)
        {
            conn.Notify(nameof(OnElfContestChangeNotify), cid, change, guid);
        }
    }
}
