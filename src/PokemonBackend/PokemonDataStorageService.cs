/*
 * Stores and loads game-server data in MySQL through Game.DatabaseMysql, and keeps some
 * cross-server state in memory. The persisted data covers PvP and pet-PvP standings, rank lists,
 * friends, player records, guilds, activities, system notices, recharge orders, CD keys and
 * per-server event tables. Many inserts and updates build their SQL by reflecting over the public
 * fields of a data type, so column names must equal field names. Polling loaders read pending rows
 * and push them to session.Connection through the notify proxies, often advancing a state column
 * in the same SQL batch. Chat messages, throne entries and elf-contest entries live in per-cid
 * in-memory collections. Changes to them are broadcast to every client in _holder.Clients.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EasyGame;
using System.Reflection;
using System.Threading.Tasks;
using Backend;

namespace PokemonBackend
{
    partial class PokemonDataStorageService : DataStorageService, IPokemonDataStorageImpl, IPokemonCrossServerDataStorageImpl
    {
        /// <summary>
        /// Marks one recharge order as handled by setting its state to RechargeOrderState.HANDLED.
        /// LoadRechargeOrders only returns UNHANDLE rows, so after this call the order stops being
        /// delivered again.
        /// </summary>
        private void UpdateRechargeState(int id)
        {
            string sql = "update t_player_recharge set state=@p1 where id=@p0;";
            Game.DatabaseMysql.ExecuteSQL(sql, id, (int)RechargeOrderState.HANDLED);
        }

        /// <summary>
        /// Splits the packed key into sid and pid and returns the first matching t_player_pvp row,
        /// or null when the player has no PvP row yet.
        /// </summary>
        private async Task<PvpInfoData> LoadPokemonPvPInfo(long playerKey)
        {
            PlayerKey pk = new PlayerKey(playerKey);
            var infos = await Game.DatabaseMysql.QueryObjectsAsync<PvpInfoData>("select * from t_player_pvp where sid=@p0 and pid=@p1;", pk.sid, pk.pid);
            if (infos.Count == 0) return null;
            return infos[0];
        }
        private void UpdatePokemonPvPInfo(long playerKey, PvpInfoData pvpInfoData)
        {
            PlayerKey pk = new PlayerKey(playerKey);
            FieldInfo[] fields = typeof(PvpInfoData).GetFields();
            // sid and pid are dropped from the SET list because they already fill @p0 and @p1 in
            // the WHERE clause.
            fields = fields.Where(e => e.Name != "sid" && e.Name != "pid").ToArray();
            int length = fields.Length;
            // Numbering starts at 2 so the SET placeholders come after the two key slots. The SQL
            // text and the parameter array both walk the same filtered fields array, which keeps
            // placeholder N bound to field N-2.
            int idx = 2;
            string sql = string.Format("update t_player_pvp set {0} where sid=@p0 and pid=@p1;", string.Join(",", fields.Select(e => string.Format("{0}=@p{1}", e.Name, idx++))));
            length += 2;
            object[] parameters = new object[length];
            parameters[0] = pk.sid;
            parameters[1] = pk.pid;
            // Slot i takes fields[i - 2], the same field that produced "@p{i}" in the SET clause
            // above.
            for (int i = 2; i < length; ++i) parameters[i] = fields[i - 2].GetValue(pvpInfoData);
            // The returned task is not awaited, so this method returns before the update
            // completes.
            Game.DatabaseMysql.ExecuteSQLAsync(sql, parameters);
        }
        /// <summary>
        /// Returns `count` PvP rows starting at row offset `from`, across all servers.
        /// </summary>
        private async Task<List<PvpInfoData>> LoadPokemonPvPRankList(int from, int count)
        {
            string sql = "select * from t_player_pvp limit @p0,@p1;";
            return await Game.DatabaseMysql.QueryObjectsAsync<PvpInfoData>(sql, from, count);
        }
        /// <summary>
        /// A sid of 0 or less switches to the query without a server filter, so rows from every
        /// server are paged.
        /// </summary>
        private async Task<List<PvpInfoData>> LoadPokemonPvPInfoData(int sid, int from, int count)
        {
            string sql = "select * from t_player_pvp where sid=@p0 limit @p1,@p2;";
            if (sid <= 0)
                sql = "select * from t_player_pvp limit @p1,@p2;";
            // sid is still passed when the unfiltered query has no @p0. Placeholders are matched
            // by their @pN name, so from and count stay at @p1 and @p2.
            return await Game.DatabaseMysql.QueryObjectsAsync<PvpInfoData>(sql, sid, from, count);
        }

        /// <summary>
        /// Pet-PvP counterpart of LoadPokemonPvPInfo: the first t_player_petpvp row for the player,
        /// or null.
        /// </summary>
        private async Task<PetPvpInfoData> LoadPokemonPetPvPInfo(long playerKey)
        {
            PlayerKey pk = new PlayerKey(playerKey);
            var infos = await Game.DatabaseMysql.QueryObjectsAsync<PetPvpInfoData>("select * from t_player_petpvp where sid=@p0 and pid=@p1;", pk.sid, pk.pid);
            if (infos.Count == 0) return null;
            return infos[0];
        }
        /// <summary>
        /// Same reflection-built update as UpdatePokemonPvPInfo, applied to PetPvpInfoData and
        /// t_player_petpvp. sid and pid go in the WHERE clause and every other public field is
        /// rewritten.
        /// </summary>
        private void UpdatePokemonPetPvPInfo(long playerKey, PetPvpInfoData pvpInfoData)
        {
            PlayerKey pk = new PlayerKey(playerKey);
            FieldInfo[] fields = typeof(PetPvpInfoData).GetFields();
            fields = fields.Where(e => e.Name != "sid" && e.Name != "pid").ToArray();
            int length = fields.Length;
            int idx = 2;
            string sql = string.Format("update t_player_petpvp set {0} where sid=@p0 and pid=@p1;", string.Join(",", fields.Select(e => string.Format("{0}=@p{1}", e.Name, idx++))));
            length += 2;
            object[] parameters = new object[length];
            parameters[0] = pk.sid;
            parameters[1] = pk.pid;
            for (int i = 2; i < length; ++i) parameters[i] = fields[i - 2].GetValue(pvpInfoData);
            Game.DatabaseMysql.ExecuteSQLAsync(sql, parameters);
        }
        private async Task<List<PetPvpInfoData>> LoadPokemonPetPvPRankList(int from, int count)
        {
            string sql = "select * from t_player_petpvp limit @p0,@p1;";
            return await Game.DatabaseMysql.QueryObjectsAsync<PetPvpInfoData>(sql, from, count);
        }
        private async Task<List<PetPvpInfoData>> LoadPokemonPetPvPInfoData(int sid, int from, int count)
        {
            string sql = "select * from t_player_petpvp where sid=@p0 limit @p1,@p2;";
            if (sid <= 0)
                sql = "select * from t_player_petpvp limit @p1,@p2;";
            return await Game.DatabaseMysql.QueryObjectsAsync<PetPvpInfoData>(sql, sid, from, count);
        }

        /// <summary>
        /// Joins each pet-PvP row to its t_player row on sid and pid. rank comes from the pet
        /// table, score is exposed as `value`, and the player profile columns come from t_player,
        /// so a pet-PvP row with no player row is left out.
        /// </summary>
        private async Task<List<PokemonPlayerRankData>> LoadPokemonPetPvPRankList(int sid, int from, int count)
        {
            string sql = "select t_player_petpvp.rank,t_player_petpvp.score as value,t_player.sid,t_player.pid,t_player.name,t_player.gender,t_player.icon,t_player.level,t_player.money,t_player.exp,t_player.energy,t_player.gem,t_player.recharge,t_player.fight,t_player.lastActive from t_player_petpvp,t_player where t_player_petpvp.sid=t_player.sid and t_player_petpvp.pid=t_player.pid and t_player_petpvp.sid=@p0 limit @p1,@p2;";
            if (sid <= 0)
                sql = "select t_player_petpvp.rank,t_player_petpvp.score as value,t_player.sid,t_player.pid,t_player.name,t_player.gender,t_player.icon,t_player.level,t_player.money,t_player.exp,t_player.energy,t_player.gem,t_player.recharge,t_player.fight,t_player.lastActive from t_player_petpvp,t_player where t_player_petpvp.sid=t_player.sid and t_player_petpvp.pid=t_player.pid limit @p1,@p2;";
            return await Game.DatabaseMysql.QueryObjectsAsync<PokemonPlayerRankData>(sql, sid, from, count);
        }

        /// <summary>
        /// Creates the pet-PvP row only when none exists for the sid and pid. An existing row is
        /// not modified, and its stored rank is returned. Otherwise the rank carried in pvpInfoData
        /// is returned after the insert.
        /// </summary>
        public async Task<int> CreatePokemonPetPvPInfo(Session session, PetPvpInfoData pvpInfoData)
        {
            var infos = await Game.DatabaseMysql.QueryObjectsAsync<PetPvpInfoData>("select * from t_player_petpvp where sid=@p0 and pid=@p1;", pvpInfoData.sid, pvpInfoData.pid);
            if (infos.Count > 0)
            {
                Log.Debug("CreatePokemonPetPvPInfo:has created,sid:{0},pid:{1}", pvpInfoData.sid, pvpInfoData.pid);
                return infos[0].rank;
            }
            // Unlike the update, the insert keeps sid and pid among the reflected fields, so the
            // placeholders run from @p0 and every field maps to the column of the same name.
            FieldInfo[] fields = typeof(PetPvpInfoData).GetFields();
            int length = fields.Length;
            int idx = 0;
            string sql = string.Format("insert into t_player_petpvp set {0};", string.Join(",", fields.Select(e => string.Format("{0}=@p{1}", e.Name, idx++))));
            object[] parameters = new object[length];
            for (int i = 0; i < length; ++i)
                parameters[i] = fields[i].GetValue(pvpInfoData);
            await Game.DatabaseMysql.ExecuteSQLAsync(sql, parameters);
            return pvpInfoData.rank;
        }

        /// <summary>
        /// The packed key holds sid in its upper 32 bits and pid in its lower 32 bits. For example,
        /// (5L &lt;&lt; 32) | 42 gives sid 5 and pid 42. Only records of the given type are
        /// returned.
        /// </summary>
        private async Task<List<RecordData>> LoadRecords(long playerKey, int type)
        {
            int sid = (int)(playerKey >> 32);
            int pid = (int)(playerKey & uint.MaxValue);
            string sql = "select * from t_player_records where type=@p0 and sid=@p1 and pid=@p2;";
            return await Game.DatabaseMysql.QueryObjectsAsync<RecordData>(sql, type, sid, pid);
        }

        /// <summary>
        /// Ranks players by their fight column, exposed as `value`. The pid&gt;0 filter skips rows
        /// whose pid is 0, and a sid of 0 or less lists every server.
        /// </summary>
        private async Task<List<PokemonPlayerRankData>> LoadPokemonFightRankList(int sid, int from, int count)
        {
            string sql = "select sid,pid,name,gender,icon,level,money,exp,energy,gem,recharge,fight,fight as value,lastActive from t_player where sid=@p0 and pid>0 limit @p1,@p2;";
            if (sid <= 0)
                sql = "select sid,pid,name,gender,icon,level,money,exp,energy,gem,recharge,fight,fight as value,lastActive from t_player where pid>0 limit @p1,@p2;";
            return await Game.DatabaseMysql.QueryObjectsAsync<PokemonPlayerRankData>(sql, sid, from, count);
        }
        /// <summary>
        /// Returns every t_player column plus the ext column of the player's t_player_storage row.
        /// A player needs rows in both tables to appear.
        /// </summary>
        private async Task<List<PokemonPlayerRankData>> LoadPokemonBattleLvRankList(int sid, int from, int count)
        {
            string sql = "select t_player.*,t_player_storage.ext from t_player,t_player_storage where t_player.sid = t_player_storage.sid and t_player.pid = t_player_storage.pid and t_player.sid=@p0 and t_player.pid>0 limit @p1,@p2;";
            if (sid <= 0)
                sql = "select t_player.*,t_player_storage.ext from t_player,t_player_storage where t_player.sid = t_player_storage.sid and t_player.pid = t_player_storage.pid and t_player.pid>0 limit @p1,@p2;";
            return await Game.DatabaseMysql.QueryObjectsAsync<PokemonPlayerRankData>(sql, sid, from, count);
        }
        /// <summary>
        /// PvP version of the joined rank list: rank and score (as `value`) from t_player_pvp, and
        /// profile columns from t_player.
        /// </summary>
        private async Task<List<PokemonPlayerRankData>> LoadPokemonPvPRankList(int sid, int from, int count)
        {
            string sql = "select t_player_pvp.rank,t_player_pvp.score as value,t_player.sid,t_player.pid,t_player.name,t_player.gender,t_player.icon,t_player.level,t_player.money,t_player.exp,t_player.energy,t_player.gem,t_player.recharge,t_player.fight,t_player.lastActive from t_player_pvp,t_player where t_player_pvp.sid=t_player.sid and t_player_pvp.pid=t_player.pid and t_player_pvp.sid=@p0 limit @p1,@p2;";
            if (sid <= 0)
                sql = "select t_player_pvp.rank,t_player_pvp.score as value,t_player.sid,t_player.pid,t_player.name,t_player.gender,t_player.icon,t_player.level,t_player.money,t_player.exp,t_player.energy,t_player.gem,t_player.recharge,t_player.fight,t_player.lastActive from t_player_pvp,t_player where t_player_pvp.sid=t_player.sid and t_player_pvp.pid=t_player.pid limit @p1,@p2;";
            return await Game.DatabaseMysql.QueryObjectsAsync<PokemonPlayerRankData>(sql, sid, from, count);
        }

        /// <summary>
        /// Same create-once flow as CreatePokemonPetPvPInfo, but on t_player_pvp. An already
        /// existing row is reported at error level, not debug.
        /// </summary>
        public async Task<int> CreatePokemonPvPInfo(Session session, PvpInfoData pvpInfoData)
        {
            var infos = await Game.DatabaseMysql.QueryObjectsAsync<PvpInfoData>("select * from t_player_pvp where sid=@p0 and pid=@p1;", pvpInfoData.sid, pvpInfoData.pid);
            if(infos.Count>0)
            {
                Log.Error("CreatePokemonPvPInfo:has created,sid:{0},pid:{1}", pvpInfoData.sid, pvpInfoData.pid);
                return infos[0].rank;
            }
            FieldInfo[] fields = typeof(PvpInfoData).GetFields();
            int length = fields.Length;
            int idx = 0;
            string sql = string.Format("insert into t_player_pvp set {0};", string.Join(",", fields.Select(e => string.Format("{0}=@p{1}", e.Name, idx++))));
            object[] parameters = new object[length];
            for (int i = 0; i < length; ++i)
                parameters[i] = fields[i].GetValue(pvpInfoData);
            await Game.DatabaseMysql.ExecuteSQLAsync(sql, parameters);
            return pvpInfoData.rank;
        }
        /// <summary>
        /// The Session-taking public methods below mostly drop the session and forward to the
        /// private overloads of the same name.
        /// </summary>
        public void UpdatePokemonPvPInfo(Session session, long playerKey, PvpInfoData pvpInfoData)
        {
            UpdatePokemonPvPInfo(playerKey, pvpInfoData);
        }
        public Task<PvpInfoData> LoadPokemonPvPInfo(Session session, long playerKey)
        {
            return LoadPokemonPvPInfo(playerKey);
        }
        public Task<List<PvpInfoData>> LoadPokemonPvPRankList(Session session, int from, int count)
        {
            return LoadPokemonPvPRankList(from, count);
        }
        public Task<List<PvpInfoData>> LoadPokemonPvPInfoData(Session session, int sid, int from, int count)
        {
            return LoadPokemonPvPInfoData(sid, from, count);
        }

        /// <summary>
        /// Fetches every recharge order still in the UNHANDLE state and sends them in one
        /// OnPlayerRecharge call. Nothing is sent when the list is empty. The orders keep their
        /// state until UpdateRechargeState is called for each id, so repeated calls resend them.
        /// </summary>
        public async Task LoadRechargeOrders(Session session)
        {
            string sql = "select * from t_player_recharge where state=@p0;";
            var orders = await Game.DatabaseMysql.QueryObjectsAsync<OrderItem>(sql, (int)RechargeOrderState.UNHANDLE);
            if (orders.Count > 0)
                IDataStorageNotifyProxy.OnPlayerRecharge(session.Connection, orders);
        }

        public void UpdateRechargeState(Session session, int id)
        {
            UpdateRechargeState(id);
        }

        /// <summary>
        /// Returns all friend notices addressed to the player identified by the packed key.
        /// </summary>
        public async Task<List<FriendNoticeData>> LoadFriendNotices(Session session, long playerKey)
        {
            PlayerKey key = new PlayerKey(playerKey);
            int sid = key.sid;
            int pid = key.pid;
            string sql = "select * from t_friend_notices where sid=@p0 and pid=@p1;";
            return await Game.DatabaseMysql.QueryObjectsAsync<FriendNoticeData>(sql, sid, pid);
        }
        /// <summary>
        /// Inserts a notice built from every public field of FriendNoticeData. REPLACE INTO
        /// overwrites a row that collides on a unique key instead of failing, so resending a notice
        /// replaces the earlier one.
        /// </summary>
        public async Task AddFriendNotice(Session session, FriendNoticeData notice)
        {
            FieldInfo[] fields = typeof(FriendNoticeData).GetFields();
            int length = fields.Length;
            int idx = 0;
            string sql = string.Format("replace into t_friend_notices set {0};", string.Join(",", fields.Select(e => string.Format("{0}=@p{1}", e.Name, idx++))));
            object[] parameters = new object[length];
            for (int i = 0; i < length; ++i)
                parameters[i] = fields[i].GetValue(notice);
            await Game.DatabaseMysql.ExecuteSQLAsync(sql, parameters);
        }
        /// <summary>
        /// Removes notices matching both the owner (sid, pid) and the other player (fsid, fpid).
        /// Notices from other players stay.
        /// </summary>
        public async Task DeleteFriendNotice(Session session, long playerKey, long fPlayerKey)
        {
            PlayerKey key = new PlayerKey(playerKey);
            int sid = key.sid;
            int pid = key.pid;
            key = new PlayerKey(fPlayerKey);
            int fsid = key.sid;
            int fpid = key.pid;
            string sql = "delete from t_friend_notices where sid=@p0 and pid=@p1 and fsid=@p2 and fpid=@p3;";
            await Game.DatabaseMysql.ExecuteSQLAsync(sql, sid, pid, fsid, fpid);
        }
        /// <summary>
        /// Stores one relation row from all public fields. LoadFriendRelations lists rows by their
        /// sid and pid only, so a row appears only in the list of the player whose key it carries.
        /// </summary>
        public async Task AddFriendRelation(Session session, FriendRelationData relation)
        {
            FieldInfo[] fields = typeof(FriendRelationData).GetFields();
            int length = fields.Length;
            int idx = 0;
            string sql = string.Format("insert into t_friend_relations set {0};", string.Join(",", fields.Select(e => string.Format("{0}=@p{1}", e.Name, idx++))));
            object[] parameters = new object[length];
            for (int i = 0; i < length; ++i)
                parameters[i] = fields[i].GetValue(relation);
            await Game.DatabaseMysql.ExecuteSQLAsync(sql, parameters);
        }
        /// <summary>
        /// Lists the relation rows stored under the player's own sid and pid.
        /// </summary>
        public async Task<List<FriendRelationData>> LoadFriendRelations(Session session, long playerKey)
        {
            PlayerKey key = new PlayerKey(playerKey);
            int sid = key.sid;
            int pid = key.pid;
            string sql = "select * from t_friend_relations where sid=@p0 and pid=@p1;";
            return await Game.DatabaseMysql.QueryObjectsAsync<FriendRelationData>(sql, sid, pid);
        }
        /// <summary>
        /// Deletes only the row keyed by this owner and friend pair. A row stored in the other
        /// direction is not touched.
        /// </summary>
        public async Task DeleteFriendRelation(Session session, long playerKey, long fPlayerKey)
        {
            PlayerKey key = new PlayerKey(playerKey);
            int sid = key.sid;
            int pid = key.pid;
            key = new PlayerKey(fPlayerKey);
            int fsid = key.sid;
            int fpid = key.pid;
            string sql = "delete from t_friend_relations where sid=@p0 and pid=@p1 and fsid=@p2 and fpid=@p3;";
            await Game.DatabaseMysql.ExecuteSQLAsync(sql, sid, pid, fsid, fpid);
        }

        /// <summary>
        /// Inserts a t_player_records row from every public field of Record. LoadRecords reads the
        /// same table back as RecordData.
        /// </summary>
        public async Task AddRecord(Session session, Record record)
        {
            FieldInfo[] fields = typeof(Record).GetFields();
            int length = fields.Length;
            int idx = 0;
            string sql = string.Format("insert into t_player_records set {0};", string.Join(",", fields.Select(e => string.Format("{0}=@p{1}", e.Name, idx++))));
            object[] parameters = new object[length];
            for (int i = 0; i < length; ++i)
                parameters[i] = fields[i].GetValue(record);
            await Game.DatabaseMysql.ExecuteSQLAsync(sql, parameters);
        }
        public Task<List<RecordData>> LoadRecords(Session session, long playerKey, int type)
        {
            return LoadRecords(playerKey, type);
        }
        public async Task DeleteRecord(Session session, int id)
        {
            string sql = "delete from t_player_records where id=@p0;";
            await Game.DatabaseMysql.ExecuteSQLAsync(sql, id);
        }
        /// <summary>
        /// A null or empty array returns at once, before an empty "in()" list could be sent. The
        /// ids are ints, so the joined list contains only numbers and commas.
        /// </summary>
        public async Task DeleteRecords(Session session, int[] ids)
        {
            if (ids == null || ids.Length == 0) return;
            string sql = string.Format("delete from t_player_records where id in({0});", string.Join(",", ids));
            await Game.DatabaseMysql.ExecuteSQLAsync(sql);
        }

        /// <summary>
        /// Raises the assist counter by one and friendPoint by deltaPoint in a single statement. If
        /// no t_player_activity row exists for the player, zero rows change.
        /// </summary>
        public async Task AssistFriend(Session session, long playerKey, int deltaPoint)
        {
            PlayerKey key = new PlayerKey(playerKey);
            int sid = key.sid;
            int pid = key.pid;
            string sql = "update t_player_activity set assists=assists+1,friendPoint=friendPoint+@p2 where sid=@p0 and pid=@p1;";
            await Game.DatabaseMysql.ExecuteSQLAsync(sql, sid, pid, deltaPoint);
        }

        /// <summary>
        /// Deletes the player's records of the given type that point at the other player through
        /// tsid and tpid.
        /// </summary>
        public async Task DeleteAssistRecord(Session session, long playerKey, long fkey, int type)
        {
            PlayerKey key = new PlayerKey(playerKey);
            int sid = key.sid;
            int pid = key.pid;
            key = new PlayerKey(fkey);
            int tsid = key.sid;
            int tpid = key.pid;
            string sql = "delete from t_player_records where type=@p0 and sid=@p1 and pid=@p2 and tsid=@p3 and tpid=@p4;";
            await Game.DatabaseMysql.ExecuteSQLAsync(sql, type, sid, pid, tsid, tpid);
        }

        public Task<List<PokemonPlayerRankData>> LoadPokemonFightRankList(Session session, int sid, int from, int count)
        {
            return LoadPokemonFightRankList(sid, from, count);
        }
        public Task<List<PokemonPlayerRankData>> LoadPokemonBattleLvRankList(Session session, int sid, int from, int count)
        {
            return LoadPokemonBattleLvRankList(sid, from, count);
        }
        public Task<List<PokemonPlayerRankData>> LoadPokemonPvPRankList(Session session, int sid, int from, int count)
        {
            return LoadPokemonPvPRankList(sid, from, count);
        }

        /// <summary>
        /// Moves activities through states 0, 1 and 2 based on the current time and reports each
        /// group. Each query's SELECT runs before the UPDATE in the same batch. So an activity read
        /// as new in the first query is promoted to 1 by the second batch, and shows up as current
        /// only on the next call. It is reported as ended once, in the call where it leaves its
        /// time window.
        /// </summary>
        public void LoadActivities(Session session, int sid)
        {
            DateTime now = DateTime.Now;
            // New activities: state 0 rows whose start is before now and whose end is after now.
            var newActivities = Game.DatabaseMysql.QueryObjects<ActivityData>("select * FROM t_activities WHERE state = 0 AND start < @p0 AND end > @p0 AND sid=@p1;", now, sid);
            // Current activities are read first. Then the pending rows inside their window are
            // promoted to state 1, so the promoted rows are not in this call's current list.
            var currActivities = Game.DatabaseMysql.QueryObjects<ActivityData>("select * FROM t_activities WHERE state = 1 AND start < @p0 AND end > @p0 AND sid=@p1; UPDATE t_activities SET state=1 WHERE state = 0 AND start < @p0 AND end > @p0 AND sid=@p1;", now, sid);
            // Running rows that are now outside their window are returned and set to state 2, so
            // each is reported as ended only once.
            var endActivities = Game.DatabaseMysql.QueryObjects<ActivityData>("select * FROM t_activities WHERE state = 1 AND (start > @p0 OR end < @p0) AND sid=@p1; UPDATE t_activities SET state=2 WHERE state = 1 AND (start > @p0 OR end < @p0) AND sid=@p1;", now, sid);
            if( newActivities.Count>0 ||  currActivities.Count>0 || endActivities.Count>0)
                IDataStorageNotifyProxy.OnActivities(session.Connection, newActivities, currActivities, endActivities);
        }
        /// <summary>
        /// Inserts a guild from every public field except id. In the same batch it selects
        /// last_insert_id(), and returns that first value as the id assigned by the database.
        /// </summary>
        public async Task<int> CreatePokemonGuild(Session session, PokemonGuildData guildData)
        {
            FieldInfo[] fields = typeof(PokemonGuildData).GetFields();
            fields = fields.Where(e => e.Name != "id").ToArray();
            int length = fields.Length;
            int idx = 0;
            string sql = string.Format("insert into t_guild set {0};select last_insert_id();", string.Join(",", fields.Select(e => string.Format("{0}=@p{1}", e.Name, idx++))));
            object[] parameters = new object[length];
            for (int i = 0; i < length; ++i)
                parameters[i] = fields[i].GetValue(guildData);
            var ids = await Game.DatabaseMysql.QueryValuesAsync<int>(sql, parameters);
            return ids[0];
        }
        public async Task UpdatePokemonGuild(Session session, PokemonGuildData guildData)
        {
            FieldInfo[] fields = typeof(PokemonGuildData).GetFields();
            fields = fields.Where(f => f.Name != "sid" && f.Name != "id").ToArray();
            int length = fields.Length;
            int idx = 2;
            string sql = string.Format("update t_guild set {0} where sid=@p0 and id=@p1;", string.Join(",", fields.Select(e => string.Format("{0}=@p{1}", e.Name, idx++))));
            length += 2;
            object[] parameters = new object[length];
            parameters[0] = guildData.sid;
            parameters[1] = guildData.id;
            for (int i = 2; i < length; ++i)
                parameters[i] = fields[i - 2].GetValue(guildData);
            await Game.DatabaseMysql.ExecuteSQLAsync(sql, parameters);
        }
        public async Task<List<PokemonGuildData>> LoadPokemonGuilds(Session session, int sid, int from, int count)
        {
            string sql = "select * from t_guild";
            if(sid>0)
            {
                sql += " where sid=@p0";
            }
            if(count>0)
            {
                sql += " limit @p1,@p2";
            }
            sql += ";";
            return await Game.DatabaseMysql.QueryObjectsAsync<PokemonGuildData>(sql, sid, from, count);
        }
        /// <summary>
        /// Inserts a member row from all public fields of PokemonGuildMemberData, including sid and
        /// pid.
        /// </summary>
        public async Task CreatePolemonGuildMember(Session session, PokemonGuildMemberData memberData)
        {
            FieldInfo[] fields = typeof(PokemonGuildMemberData).GetFields();
            int length = fields.Length;
            int idx = 0;
            string sql = string.Format("insert into t_guild_member set {0};", string.Join(",", fields.Select(e => string.Format("{0}=@p{1}", e.Name, idx++))));
            object[] parameters = new object[length];
            for (int i = 0; i < length; ++i)
                parameters[i] = fields[i].GetValue(memberData);
            await Game.DatabaseMysql.ExecuteSQLAsync(sql, parameters);
        }
        /// <summary>
        /// Updates a member by sid and pid, rewriting all other public fields, including guildId.
        /// </summary>
        public async Task UpdatePokemonGuildMember(Session session, PokemonGuildMemberData memberData)
        {
            FieldInfo[] fields = typeof(PokemonGuildMemberData).GetFields();
            fields = fields.Where(f => f.Name != "sid" && f.Name != "pid").ToArray();
            int length = fields.Length;
            int idx = 2;
            string sql = string.Format("update t_guild_member set {0} where sid=@p0 and pid=@p1;", string.Join(",", fields.Select(e => string.Format("{0}=@p{1}", e.Name, idx++))));
            length += 2;
            object[] parameters = new object[length];
            parameters[0] = memberData.sid;
            parameters[1] = memberData.pid;
            for (int i = 2; i < length; ++i)
                parameters[i] = fields[i - 2].GetValue(memberData);
            await Game.DatabaseMysql.ExecuteSQLAsync(sql, parameters);
        }
        /// <summary>
        /// Members of one guild, or of all guilds when guildId is 0 or less. A count of 0 or less
        /// returns every matching row.
        /// </summary>
        public async Task<List<PokemonGuildMemberData>> LoadPokemonGuildMemberDatas(Session session, int guildId, int from, int count)
        {
            string sql = "select * from t_guild_member";
            if (guildId > 0)
            {
                sql += " where guildId=@p0";
            }
            if (count > 0)
            {
                sql += " limit @p1, @p2";
            }
            sql += ";";
            return await Game.DatabaseMysql.QueryObjectsAsync<PokemonGuildMemberData>(sql, guildId, from, count);
        }
        /// <summary>
        /// Lists members whose guildId is 0, the value DissovePokemonGuild assigns when a guild is
        /// removed. A sid of 0 or less covers all servers.
        /// </summary>
        public async Task<List<PokemonGuildMemberData>> LoadPokemonNoGuildMemberDatas(Session session, int sid, int from, int count)
        {
            string sql = "select * from t_guild_member where guildId=0";
            if (sid > 0)
            {
                sql += " and sid=@p0";
            }
            if (count > 0)
            {
                sql += " limit @p1, @p2";
            }
            sql += ";";
            return await Game.DatabaseMysql.QueryObjectsAsync<PokemonGuildMemberData>(sql, sid, from, count);
        }
        /// <summary>
        /// In one batch, deletes the guild row and resets every member of that guild to guildId 0,
        /// so the members become guildless.
        /// </summary>
        public void DissovePokemonGuild(Session session, int guildId)
        {
            string sql = "delete from t_guild where id=@p0;update t_guild_member set guildId=0 where guildId=@p0;";
            Game.DatabaseMysql.ExecuteSQL(sql, guildId);
        }

        /// <summary>
        /// Runs the supplied statement text as given, with no parameters.
        /// </summary>
        public void ClearActivityData(Session session, string sql)
        {
            Game.DatabaseMysql.ExecuteSQL(sql);
        }

        /// <summary>
        /// Returns the first t_cd_key row with this code, or null when there is none.
        /// </summary>
        public async Task<CDKey> QueryCDKey(Session session, string code)
        {
            var items = await Game.DatabaseMysql.QueryObjectsAsync<CDKey>("select * from t_cd_key where code=@p0;", code);
            if (items.Count == 0) return null;
            return items[0];
        }
        public void DeleteCDKey(Session session, string code)
        {
            Game.DatabaseMysql.ExecuteSQL("delete from t_cd_key where code=@p0;", code);
        }

        /// <summary>
        /// Sends every notice on the listed servers whose time window contains now. Active notices
        /// in state 0 or 1 move to state 2. Notices whose end time has passed move to state 3
        /// unless they are already 3. The SELECT does not filter on state, so an active notice is
        /// sent on every call until it expires.
        /// </summary>
        public async Task LoadSystemNoticesIn(Session session, int[] sids)
        {
            DateTime t = DateTime.Now;
            string sql = string.Format("select * from t_system_notice where beginTime<@p0 AND endTime>@p0 and sid in({0});\r\nUPDATE t_system_notice SET state=2 WHERE beginTime<@p0 AND endTime>@p0 AND (state=0 OR state=1) and sid in({0});\r\nUPDATE t_system_notice SET state=3 WHERE endTime<@p0 AND state <> 3 and sid in({0});", string.Join(",", sids.Select(sid => sid.ToString())));
            var notices = await Game.DatabaseMysql.QueryObjectsAsync<SystemNoticeData>(sql, t);
            if (notices.Count > 0)
                IDataStorageNotifyProxy.OnSystemNotices(session.Connection, notices);
        }
        /// <summary>
        /// Server-filtered version of LoadRechargeOrders: only UNHANDLE orders whose sid is in the
        /// given list are sent.
        /// </summary>
        public async Task LoadRechargeOrdersIn(Session session, int[] sids)
        {
            string sql = string.Format("select * from t_player_recharge where state=@p0 and sid in({0});", string.Join(",", sids.Select(sid => sid.ToString())));
            var orders = await Game.DatabaseMysql.QueryObjectsAsync<OrderItem>(sql, (int)RechargeOrderState.UNHANDLE);
            if (orders.Count > 0)
                IDataStorageNotifyProxy.OnPlayerRecharge(session.Connection, orders);
        }
        /// <summary>
        /// Same three-step activity state flow as LoadActivities, limited to the listed servers and
        /// awaited query by query, so the order of the batches is preserved.
        /// </summary>
        public async Task LoadActivitiesIn(Session session, int[] sids)
        {
            string sidList = string.Join(",", sids.Select(s => s.ToString()));
            DateTime now = DateTime.Now;
            var newActivities = await Game.DatabaseMysql.QueryObjectsAsync<ActivityData>(string.Format("select * FROM t_activities WHERE state=0 AND start<@p0 AND end>@p0 and sid in({0});",sidList), now);
            var currActivities = await Game.DatabaseMysql.QueryObjectsAsync<ActivityData>(string.Format("select * FROM t_activities WHERE state=1 AND start<@p0 AND end>@p0 and sid in({0}); UPDATE t_activities SET state=1 WHERE state=0 AND start<@p0 AND end>@p0 and sid in({0});",sidList), now);
            var endActivities = await Game.DatabaseMysql.QueryObjectsAsync<ActivityData>(string.Format("select * FROM t_activities WHERE state=1 AND (start>@p0 OR end<@p0) and sid in({0}); UPDATE t_activities SET state=2 WHERE state=1 AND (start>@p0 OR end<@p0) and sid in({0});",sidList), now);
            if (newActivities.Count > 0 || currActivities.Count > 0 || endActivities.Count > 0)
                IDataStorageNotifyProxy.OnActivities(session.Connection, newActivities, currActivities, endActivities);
        }
        /// <summary>
        /// Joins each player to their t_player_ranks row. A sid of 0 or less drops the server
        /// filter, and a count of 0 or less drops LIMIT.
        /// </summary>
        public async Task<List<PlayerRankData>> LoadPlayerRankDatas(Session session, int sid, int from, int count)
        {
            string sql = "select t_player.*,t_player_ranks.* from t_player,t_player_ranks where t_player.sid=t_player_ranks.sid and t_player.pid=t_player_ranks.pid";
            if (sid > 0)
            {
                sql += " and t_player.sid=@p0";
            }
            if (count > 0)
            {
                sql += " limit @p1, @p2";
            }
            sql += ";";
            return await Game.DatabaseMysql.QueryObjectsAsync<PlayerRankData>(sql, sid, from, count);
        }
        /// <summary>
        /// Creates a rank row once per player. An existing row is logged and left unchanged. The
        /// row is inserted with v1 to v4 all at 0, and then the columns chosen by i1 and i2 are
        /// set.
        /// </summary>
        public async Task CreatePlayerRankData(Session session, long playerKey, int i1, int value1, int i2, int value2)
        {
            PlayerKey pk = new PlayerKey(playerKey);
            List<PlayerRankData> ranks = await Game.DatabaseMysql.QueryObjectsAsync<PlayerRankData>("select * from t_player_ranks where sid=@p0 and pid=@p1;", pk.sid, pk.pid);
            if(ranks.Count>0)
            {
                Log.Error("CreatePlayerRankData:has created,sid:{0},pid:{1}", pk.sid, pk.pid);
                return;
            }
            // i1 and i2 are written into the column names. For example, i1=3 and i2=1 give "set
            // v3=@p6,v1=@p7", which sets v3 to value1 and v1 to value2.
            string sql = string.Format("insert into t_player_ranks (sid,pid,v1,v2,v3,v4) values(@p0,@p1,@p2,@p3,@p4,@p5);update t_player_ranks set v{0}=@p6,v{1}=@p7 where sid=@p0 and pid=@p1;", i1, i2);
            // An i2 of 0 means only one value is given. The shorter batch sets only v{i1}, and
            // value2 is not passed.
            if(i2==0)
            {
                sql = string.Format("insert into t_player_ranks (sid,pid,v1,v2,v3,v4) values(@p0,@p1,@p2,@p3,@p4,@p5);update t_player_ranks set v{0}=@p6 where sid=@p0 and pid=@p1;", i1);
                await Game.DatabaseMysql.ExecuteSQLAsync(sql, pk.sid, pk.pid, 0, 0, 0, 0, value1);
            }
            else
            {
                await Game.DatabaseMysql.ExecuteSQLAsync(sql, pk.sid, pk.pid, 0, 0, 0, 0, value1, value2);
            }
        }
        /// <summary>
        /// Sets the single column v{i} to value. For example, i=2 updates v2 for the player's row.
        /// </summary>
        public async Task UpdatePlayerRankValue(Session session, long playerKey, int i, int value)
        {
            PlayerKey pk = new PlayerKey(playerKey);
            string sql = string.Format("update t_player_ranks set v{0}=@p2 where sid=@p0 and pid=@p1;", i);
            await Game.DatabaseMysql.ExecuteSQLAsync(sql, pk.sid, pk.pid, value);
        }

        /// <summary>
        /// Looks up an order that is still in state 0 by player, platform and order id. Returns the
        /// first match, or null.
        /// </summary>
        public OrderItem QueryPlayerRechargeOrder(Session session, int sid, int pid, int platform, string orderId)
        {
            string sql = "select * from t_player_recharge where sid=@p0 and pid=@p1 and platform=@p2 and orderid=@p3 and state=0;";
            var items = Game.DatabaseMysql.QueryObjects<OrderItem>(sql, sid, pid, platform, orderId);
            if (items.Count > 0) return items[0];
            return null;
        }
        /// <summary>
        /// Returns all of the player's orders still in state 0.
        /// </summary>
        public List<OrderItem> QueryPlayerRechargeOrders(Session session, int sid, int pid)
        {
            string sql = "select * from t_player_recharge where sid=@p0 and pid=@p1 and state=0;";
            return Game.DatabaseMysql.QueryObjects<OrderItem>(sql, sid, pid);
        }

        /// <summary>
        /// REPLACE INTO with positional values: the arguments must follow the table's column order,
        /// and an existing row on the same key is overwritten.
        /// </summary>
        public static async void UpdatePokemonThroneData(int sid, int tid, string throneExt)
        {
            string sql = "replace into t_throne values(@p0,@p1,@p2);";
            await Game.DatabaseMysql.ExecuteSQLAsync(sql, sid, tid, throneExt);
        }
         /// <summary>
         /// Updates the persisted contest entry keyed by cid, sid and pid. It is called with extra
         /// already serialized to JSON.
         /// </summary>
         public static async void UpdateCrossServerElfData(int cid, int sid, int pid, int integral, int winCount,string extra)
        {
            string sql = "update t_cs_elfContest set integral=@p3,winCount=@p4,extra=@p5 where cid=@p0 and sid=@p1 and pid=@p2;";
            await Game.DatabaseMysql.ExecuteSQLAsync(sql, cid, sid, pid, integral, winCount, extra);
        }

        /// <summary>
        /// Positional insert of a contest entry. Argument order follows the table columns: cid,
        /// sid, pid, integral, winCount, extra.
        /// </summary>
        public static async void CreateCrossServerElfData(int cid, int sid, int pid,int integral, int winCount,string extra)
        {
            string sql = "insert into t_cs_elfContest values(@p0,@p1,@p2,@p3,@p4,@p5);";
            await Game.DatabaseMysql.ExecuteSQLAsync(sql, cid, sid, pid, integral, winCount, extra);
        }
        //活动数据储存
        public async void UpdatePokemonLevelData(int sid, int pid, int level, int fightValue,string pmids)
        {
            // Overwrites the single t_bestlevel row for a server, so each server keeps one entry,
            // replaced along with its pid.
            string sql = "update t_bestlevel set pid=@p1,level=@p2,fightValue=@p3,pmid=@p4 where sid=@p0;";
            await Game.DatabaseMysql.ExecuteSQLAsync(sql, sid, pid, level, fightValue, pmids);
        }
     
        /// <summary>
        /// Positional insert: pmids is passed before fightValue here, matching the column order,
        /// while the update names its columns.
        /// </summary>
        public async void CreatePokemonLevelData(int sid, int pid, int level, string pmids, int fightValue)
        {
            string sql = "insert into t_bestlevel values(@p0,@p1,@p2,@p3,@p4);";
            await Game.DatabaseMysql.ExecuteSQLAsync(sql, sid, pid, level, pmids, fightValue);
        }
        /// <summary>
        /// Updates the per-server t_beast_task row, stamping lastTime with the given time.
        /// </summary>
        public async void UpdatePokemonBeastData(int sid, int week, string items, DateTime time,int taskWeek)
        {
            string sql = "update t_beast_task set week=@p1,item=@p2,lastTime=@p3,taskWeek=@p4 where sid=@p0;";
            await Game.DatabaseMysql.ExecuteSQLAsync(sql, sid, week, items, time, taskWeek);
        }
        /// <summary>
        /// Inserts a t_beast_task row with positional values, whose order must follow the table's
        /// columns.
        /// </summary>
        public async void CreatePokemonBeastData(int sid, int week, string items, DateTime time, int taskWeek)
        {
            string sql = "insert into t_beast_task values(@p0,@p1,@p2,@p3,@p4);";
            await Game.DatabaseMysql.ExecuteSQLAsync(sql, sid, week, items, taskWeek, time);
        }

        /// <summary>
        /// Updates the pmids and lastTime of one task row keyed by server and task id.
        /// </summary>
        public async void UpdatePokemonElfTask(int sid, int taskID, string pmids, DateTime lastTime)
        {
            string sql = "update t_elf_task set pmids=@p2,lastTime=@p3 where sid = @p0 and taskID = @p1";
            await Game.DatabaseMysql.ExecuteSQLAsync(sql, sid, taskID, pmids, lastTime);
        }
        /// <summary>
        /// Inserts an elf-task row with positional values in the order sid, taskID, pmids,
        /// lastTime.
        /// </summary>
        public async void CreatePokemonElfTask(int sid, int taskID, string pmids, DateTime lastTime)
        {
            string sql = "insert into t_elf_task values(@p0,@p1,@p2,@p3)";
            await Game.DatabaseMysql.ExecuteSQLAsync(sql, sid, taskID,pmids,lastTime);
        }
        /// <summary>
        /// Plain INSERT, unlike UpdatePokemonThroneData's REPLACE INTO, so it does not overwrite an
        /// existing row.
        /// </summary>
        public async void CreatePokemonThroneData(int sid, int tid, string ext)
        {
            string sql = "insert into t_throne values(@p0,@p1,@p2);";
            await Game.DatabaseMysql.ExecuteSQLAsync(sql, sid, tid, ext);
        }
        public Task<List<PokemonPlayerRankData>> LoadPokemonPetPvPRankList(Session session, int sid, int from, int count)
        {
            return LoadPokemonPetPvPRankList(sid, from, count);
        }
        public Task<List<PetPvpInfoData>> LoadPokemonPetPvPInfoData(Session session, int sid, int from, int count)
        {
            return LoadPokemonPetPvPInfoData(sid, from, count);
        }
        public void UpdatePokemonPetPvPInfo(Session session, long playerKey, PetPvpInfoData pvpInfoData)
        {
            UpdatePokemonPetPvPInfo(playerKey, pvpInfoData);
        }
        public Task<PetPvpInfoData> LoadPokemonPetPvPInfo(Session session, long playerKey)
        {
            return LoadPokemonPetPvPInfo(playerKey);
        }
        public Task<List<PetPvpInfoData>> LoadPokemonPetPvPRankList(Session session, int from, int count)
        {
            return LoadPokemonPetPvPRankList(from, count);
        }

        /// <summary>
        /// Forwards to the static async void version, so the write is not awaited and this method
        /// returns before it finishes.
        /// </summary>
        public void UpdatePokemonThroneData(Session session, int sid, int tid, string throneExt)
        {
            UpdatePokemonThroneData(sid, tid, throneExt);
        }

        public void UpdatePokemonLevelData(Session session, int sid, int pid, int level, int fightValue, string pmids)
        {
            UpdatePokemonLevelData(sid, pid, level, fightValue, pmids);
        }

        public void CreatePokemonLevelData(Session session, int sid, int pid, int level, string pmids, int fightValue)
        {
            CreatePokemonLevelData(sid, pid, level, pmids, fightValue);
        }

        public void CreatePokemonBeastData(Session session, int sid, int week, string items, DateTime lastTime, int taskWeek)
        {
            CreatePokemonBeastData(sid, week, items, lastTime, taskWeek);
        }

        public void UpdatePokemonBeastData(Session session, int sid, int week, string items, DateTime lastTime, int taskWeek)
        {
            UpdatePokemonBeastData(sid, week, items, lastTime, taskWeek);
        }

        public void UpdatePokemonElfTask(Session session, int sid, int taskID, string pmids, DateTime lastTime)
        {
            UpdatePokemonElfTask(sid, taskID, pmids, lastTime);
        }

        public void CreatePokemonElfTask(Session session, int sid, int taskID, string pmids, DateTime lastTime)
        {
            CreatePokemonElfTask(sid, taskID, pmids, lastTime);
        }

        public void CreatePokemonThroneData(Session session, int sid, int tid, string ext)
        {
            CreatePokemonThroneData(sid, tid, ext);
        }

        //保存世界奇遇
        public void SaveWorldTreasure(Session session, WordTreasureDB treasure)
        {
            // Writes a treasure row with explicit column names. The returned task is not awaited,
            // so the method returns before the insert finishes.
            string sql = "insert into t_treasure(sid,id,tid,treasureitems) values(@p0,@p1,@p2,@p3)";
            Game.DatabaseMysql.ExecuteNonQueryAsync(sql, treasure.sid, treasure.id,treasure.tid,treasure.treasureitems);
        }

        /// <summary>
        /// Appends the message to the per-cid chat cache and relays it to every client in
        /// _holder.Clients through OnSeverChat. Then it calls QueryCrossServerPlayer with the
        /// sender's id.
        /// </summary>
        public async void AddCacheMessage(Session session, Message msg,int cid)
        {
            // The cache keeps at most 500 messages per cid.
            const int limit = 500;
            List<Message> msgs;
            if (!_cachedMessages.TryGetValue(cid, out msgs))
            {
                msgs = new List<Message>();
                _cachedMessages[cid] = msgs;
            }
            msgs.Add(msg);
            int count = msgs.Count;
            // Trims from the front, so the oldest messages are dropped. With 501 messages,
            // RemoveRange(0, 1) removes the first one and 500 remain.
            if (count > limit)
            {
                msgs.RemoveRange(0, count - limit);
            }
            // The message is relayed to every client, including the session that sent it if it is
            // in the holder.
            foreach (Session s in _holder.Clients)
                IPokemonCrossServerNotifyProxy.OnSeverChat(s.Connection, msg, cid);
            QueryCrossServerPlayer(msg.sender.id);
        }

        /// <summary>
        /// Returns the cached list object itself, not a copy, creating and storing an empty list
        /// for an unknown cid. Later AddCacheMessage calls change the list the caller holds.
        /// </summary>
        public List<Message> GetAllMessage(Session session,int cid)
        {
            List<Message> msgs;
            if (!_cachedMessages.TryGetValue(cid, out msgs))
            {
                msgs = new List<Message>();
                _cachedMessages[cid] = msgs;
            }
            return msgs;
        }

        /// <summary>
        /// Returns the throne list for cid, or null after logging when the cid has no entry.
        /// </summary>
        public List<ThroneInfo> GetThrone(Session session, int cid)
        {
            List<ThroneInfo> thrones;
            if (!_wangsData.TryGetValue(cid, out thrones))
                Log.Error("not found thrones cid:{0}", cid);
            return thrones;
        }
        /// <summary>
        /// Merges data into target. When the ids differ, only the id is copied and true is
        /// returned. When they match, each field of data that is not null or empty replaces
        /// target's value, and false is returned.
        /// </summary>
        public bool UpdateThroneInfo(ref ThroneInfo target, ThroneInfo data)
        {
            // For example, a target with id 7 and data with id 9 ends with id 9 and all of its
            // other fields unchanged.
            if (target.id != data.id)
            {
                target.id = data.id;
                return true;
            }
            if (data.info != null) target.info = data.info;
            if (!string.IsNullOrEmpty(data.home)) target.home = data.home;
            if (!string.IsNullOrEmpty(data.battleProgress)) target.battleProgress = data.battleProgress;
            if (!string.IsNullOrEmpty(data.newEquips)) target.newEquips = data.newEquips;
            if (!string.IsNullOrEmpty(data.team)) target.team = data.team;
            if (!string.IsNullOrEmpty(data.throne)) target.throne = data.throne;
            if (!string.IsNullOrEmpty(data.units)) target.units = data.units;
            return false;
        }

        /// <summary>
        /// Merges a batch of throne entries into the in-memory list for cid. It optionally
        /// broadcasts the batch to all clients, and stores the cross-server reward list when one is
        /// given.
        /// </summary>
        public void UpdateThrone(Session session, int cid, string guid, List<ThroneInfo> all, List<ThroneData> reward, bool notify)
        {
            List<ThroneInfo> thrones;
            // A missing cid gets a new list only when reward is non-null, even an empty one.
            // Otherwise the call logs and returns before any merge or broadcast.
            if (!_wangsData.TryGetValue(cid, out thrones))
            {
                if (reward != null)
                {
                    thrones = new List<ThroneInfo>(); 
                    _wangsData.Add(cid,thrones);
                }
                else
                {
                    Log.Error("not found thrones cid:{0}", cid);
                    return;
                }
            }
            if (all != null)
            {
                foreach (ThroneInfo item in all)
                {
                    // Entries are matched on tid and rank together. An unmatched entry is added as
                    // is, and a matched one is merged field by field through UpdateThroneInfo,
                    // whose result is ignored.
                    ThroneInfo throneInfo = thrones.FirstOrDefault(e => e.tid == item.tid && e.rank == item.rank);
                    if (throneInfo == null)
                        thrones.Add(item);
                    else
                        UpdateThroneInfo(ref throneInfo, item);
                }
            }
            // The broadcast sends the incoming batch `all` as received, not the merged list, along
            // with the guid.
            if (notify)
            {
                foreach (Session s in _holder.Clients)
                    IPokemonCrossServerNotifyProxy.OnThroneChangeNotify(s.Connection, guid, all, cid);
            }
            // ThroneReward is replaced only by a non-empty list, so a null or empty reward keeps
            // the previous one.
            if (reward!=null && reward.Count > 0)
            {
                ThroneReward = reward;
                Log.Info("初始化王座的跨服奖励完成！");
            }
        }

        /// <summary>
        /// Returns a new list of the shared Mails entries for one server. Removing from the result
        /// does not change Mails.
        /// </summary>
        public List<Backend.MailItem> GetMails(Session session,int sid)
        {
            return Mails.Where(e => e.sid == sid).ToList();
        }

        /// <summary>
        /// Removes every Mails entry for the server from the shared list.
        /// </summary>
        public void RemoveMails(Session session, int sid)
        {
            Mails.RemoveAll(e => e.sid == sid);
        }

        public async Task<Backend.PlayerData> QueryCrossServerPlayerData(Session session,long key)
        {
            return await QueryCrossServerPlayer(new PlayerKey(key));
        }

        /// <summary>
        /// Overwrites all listed fields of data with those of update, including null or empty
        /// values, unlike UpdateThroneInfo. When sid or pid differ, it logs and copies nothing.
        /// </summary>
        public static void UpdateElfInfo(ref CrossServerElfInfo data, CrossServerElfInfo update)
        {
            if (data.sid != update.sid || data.pid != update.pid)
            {
                Log.Error("精灵大赛无法将不匹配的值进行赋值!");
                return;
            }
            data.info = update.info;
            data.home = update.home;
            data.battleProgress = update.battleProgress;
            data.integral = update.integral;
            data.newEquips = update.newEquips;
            data.team = update.team;
            data.units = update.units;
            data.winCount = update.winCount;
            data.ElfExtra = update.ElfExtra;
        }

        /// <summary>
        /// Inserts or updates the contest entry for the changing player, both in memory and in
        /// t_cs_elfContest. ElfExtra is stored as JSON in the extra column. The database writes are
        /// async void calls and are not awaited.
        /// </summary>
        public void UpdateElfContest(Session session, int cid, CrossServerElfInfo change, string guid, bool notify)
        {
            List<CrossServerElfInfo> contest;
            // The first entry for a cid creates the list and also a database row.
            if (!_elfContest.TryGetValue(cid, out contest))
            {
                contest = new List<CrossServerElfInfo>();
                contest.Add(change);
                _elfContest.Add(cid , contest);
                CreateCrossServerElfData(cid, change.sid, change.pid, change.integral, change.winCount, EasyGame.JSON.Serialize(change.ElfExtra));
            }
            else
            {
                // Players are matched on sid and pid. A new player is appended and inserted, and
                // an existing one is overwritten by UpdateElfInfo and updated in the table.
                CrossServerElfInfo elfInfo = contest.FirstOrDefault(e => e.sid == change.sid && e.pid == change.pid);
                if (elfInfo == null)
                {
                    contest.Add(change);
                    CreateCrossServerElfData(cid, change.sid, change.pid, change.integral, change.winCount, EasyGame.JSON.Serialize(change.ElfExtra));
                }
                else
                {
                    UpdateElfInfo(ref elfInfo, change);
                    UpdateCrossServerElfData(cid, change.sid, change.pid, change.integral, change.winCount, EasyGame.JSON.Serialize(change.ElfExtra));
                }
              
            }
            // When notify is set, the single changed entry and the guid go to every client in the
            // holder.
            if (notify)
            {
                foreach (Session s in _holder.Clients)
                    IPokemonCrossServerNotifyProxy.OnElfContestChangeNotify(s.Connection, cid, change, guid);
            }
        }

        /// <summary>
        /// Returns the contest list for cid, or null after logging when none exists yet. The list
        /// is created on the first UpdateElfContest call for that cid.
        /// </summary>
        public List<CrossServerElfInfo> GetCrossServerElfContest(Session session,int cid)
        {
            List<CrossServerElfInfo> contest;
            if (!_elfContest.TryGetValue(cid, out contest))
                Log.Error("not found ElfContest cid:{0}", cid);
            return contest;
        }
    }
}
