/*
 * Caches player records from MySQL in memory and serves them to connected game services, turning
 * their updates and operation logs into batched SQL. Reads go through LoadPlayer, which returns
 * the shared cached object. UpdatePlayerData compares incoming data against that object, applies
 * the changes to it and queues only the changed columns in _updateList, while OperationLog appends
 * rows to operationLogs. Flush swaps both buffers for fresh ones and posts the SQL building and
 * execution to _flushCtx, whose loop runs on the thread started in Init; it is called by the
 * BeginFlush timer, when a buffer grows past its limit, on save and on Close. The other launch
 * mode, LaunchCrossServer, reads thrones and elf contest entries, fetches each referenced player
 * from its home server's database through a refreshed server list, sends daily throne rewards and
 * writes the data back through PokemonDataStorageService.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Reflection;
using System.IO;
using EasyGame;
using PokemonBackend;
using MySql.Data.MySqlClient;

namespace Backend
{
    class DataStorageService : ServiceBase, ICmdLine, IDataStorageImpl
    {
        /// <summary>
        /// Keys into a player's extra dictionary, which holds the t_player_storage columns;
        /// ToThroneInfo and ToCrossServerElfInfo copy these six entries into their results, and
        /// GetValueOrDefault yields null for a key the player lacks.
        /// </summary>
        public const string UNITS = "units";
        public const string BATTLEPROGRESS = "battleProgress";
        public const string HOME = "home";
        public const string NEWEQUIPS = "newEquips";
        public const string TEAM = "team";
        public const string THRONE = "throne";

        /// <summary>
        /// Keeps one stored instance per distinct string in a sorted list, so that
        /// LoadActivePlayers can share equal storage values across players; a lookup is a binary
        /// search and an insert shifts the list, so the cost grows with the number of distinct
        /// strings.
        /// </summary>
        private class StringPool
        {
            /// <summary>
            /// Kept sorted by the default string comparer at all times; List.BinarySearch in Intern
            /// gives correct answers only while that order holds.
            /// </summary>
            private List<string> _pool = new List<string>(1024);

            /// <summary>
            /// 返回一个'唯一'的字符串对象来减少内存的占用
            /// 实际上就是字符串池,将相同的字符串都只保存一份内存.
            /// 在数据库中读取重复性内容的时候比较有用,譬如数量比较少的国家名称等等.
            /// </summary>
            /// <param name="s"></param>
            /// <returns></returns>
            public string Intern(string s)
            {
                // The first string is stored as given and becomes the pooled instance for every
                // later equal string.
                if (_pool.Count == 0)
                {
                    _pool.Add(s);
                    return s;
                }

                // A negative result is the bitwise complement of the insertion point. Example:
                // pool ["a","c"], Intern("b") gets -2, ~(-2) is 1, so "b" goes between them and
                // the pool stays sorted.
                int i = _pool.BinarySearch(s);

                if (i < 0)
                {
                    i = ~i;

                    // An insertion point equal to Count means s sorts after every stored string,
                    // so it is appended instead.
                    if (i < _pool.Count)
                        _pool.Insert(i, s);
                    else
                        _pool.Add(s);

                    return s;
                }
                else
                {
                    // An equal string is already pooled, so the stored instance is returned and
                    // the caller's copy can be released.
                    return _pool[i];
                }
            }

            public int Count { get { return _pool.Count; } }
        }

        /// <summary>
        /// Pending changes for one player between two flushes. A null info means no t_player update
        /// is needed and a null extra means no t_player_storage update, so Flush writes only the
        /// statements that have content. The dictionaries are sorted, so columns come out in name
        /// order.
        /// </summary>
        private class PlayerDataUpdate
        {
            public SortedDictionary<string, object> info; // key = field name, value = field value
            public SortedDictionary<string, string> extra;  // key = field name, value = json string
        }

        /// <summary>
        /// Maps the 64-bit player key to its pending changes. Repeated updates of one player before
        /// a flush merge into one entry, with the latest value of each column winning. Flush
        /// replaces the whole dictionary.
        /// </summary>
        private Dictionary<long, PlayerDataUpdate> _updateList = new Dictionary<long,PlayerDataUpdate>();
        /// <summary>
        /// Names in use, per server id, compared case-insensitively. Filled from every t_player row
        /// at Launch, then by CreatePlayer and by renames in UpdatePlayerData; a rename adds the
        /// new name and keeps the old one in the set.
        /// </summary>
        private Dictionary<int, HashSet<string>> _allNames = new Dictionary<int,HashSet<string>>();

        /// <summary>
        /// Renders a value as a quoted literal. Backslashes are doubled first, so the backslashes
        /// added for quotes and newlines are not doubled again. Example: the string a"b followed by
        /// a newline becomes "a\"b\n" with the quotes included.
        /// </summary>
        private string FormatValue(object value, Type type)
        {
            if (value == null)
                return "null";
            else if (type == typeof(string))
            {
                string s = (string)value;

                if (s.Contains('\\'))
                    s = s.Replace("\\", "\\\\"); // \ -> \\

                if (s.Contains('"'))
                    s = s.Replace("\"", "\\\""); // " -> \"

                if (s.Contains('\n'))
                    s = s.Replace("\n", "\\n"); // newline -> \n

                return '"' + s + '"';
            }
            else if (type == typeof(DateTime))
                return '"' + ((DateTime)value).ToString("s") + '"';
            else
                return value.ToString();
        }

        /// <summary>
        /// Each entry is one log row in insert column order: sid, pid, operation, args, result,
        /// time. Flush replaces the list and writes the old one as one batch.
        /// </summary>
        private List<object[]> operationLogs = new List<object[]>();

        /// <summary>
        /// Built once in Init. Parameter i+2 belongs to PlayerInfoDataFields[i], and CreatePlayer
        /// fills its values from the same array, so column names and values always line up.
        /// </summary>
        private string _createPlayerSQL;
        /// <summary>
        /// Assigned inside the flush thread's delegate, so it stays null until that thread has
        /// begun running.
        /// </summary>
        private ServiceContext _flushCtx;

        public DataStorageService() : base(ProtocolFlag.None)
        {
            Init();
        }

        private void Init()
        {
            StringBuilder string_builder = new StringBuilder();

            string_builder.Append("INSERT INTO t_player(sid,pid,");
            // Stored for reuse by CreatePlayer, UpdatePlayerData and LoadActivePlayers, so all of
            // them walk the fields in one order.
            PlayerInfoDataFields = typeof(PlayerInfoData).GetFields();

            for (int i = 0; i < PlayerInfoDataFields.Length; ++i)
            {
                string_builder.Append(PlayerInfoDataFields[i].Name);

                if (i < PlayerInfoDataFields.Length - 1)
                    string_builder.Append(',');
            }

            string_builder.Append(") VALUES(@p0,@p1,");

            for (int i = 0; i < PlayerInfoDataFields.Length; ++i)
            {
                string_builder.AppendFormat("@p{0}", i + 2);

                if (i < PlayerInfoDataFields.Length - 1)
                    string_builder.Append(',');
            }

            string_builder.Append(");");

            _createPlayerSQL = string_builder.ToString();

            // 创建一个线程 让数据库缓冲的写入方式在不阻塞主线程的条件下执行
            // 数据库的写入在服务器执行事务的时候采用缓冲机制而不是即时写入,
            var thread = new System.Threading.Thread(() =>
            {
                _flushCtx = new ServiceContext();
                _flushCtx.Run();
            });

            thread.Start();
        }

        /// <summary>
        /// Time of the last pass of UpdateCrossServer; the next pass compares it with the daily
        /// reset moment to fire the reward once per day.
        /// </summary>
        public static DateTime previous;
        /// <summary>
        /// Offset of the daily reset from the start of the day; zero puts it at midnight.
        /// </summary>
        private static TimeSpan DailyResetTime = new TimeSpan(0, 0, 0);

        /// <summary>
        /// Started by Launch only. It flushes, then waits 60000 ms, forever; a flush triggered by a
        /// full buffer does not move the next timed flush.
        /// </summary>
        private async void BeginFlush()
        {
            while (true)
            {
                Flush();

                await Context.Delay(1000 * 60);
            }
        }

        //刷新缓存到数据库
        private void Flush()
        {
            if (operationLogs.Count > 0)
            {
                Log.Info("flush {0} operation logs to database...", operationLogs.Count);

                // 交换日志缓存
                var logs = operationLogs;
                operationLogs = new List<object[]>();

                // The table suffix is the four-digit year and two-digit month of the flush time,
                // not of each row's own time, so rows logged just before a month ends and flushed
                // after it go into the new month's table.
                var time = DateTime.Now;

                // One command text both creates the month's table when it is missing and starts
                // the INSERT; the posted callback appends the VALUES rows and the closing
                // semicolon.
                var sql = string.Format("CREATE TABLE IF NOT EXISTS `t_operation_log_{0}` (\r\n" +
                    "  `id` int(11) NOT NULL AUTO_INCREMENT,\r\n" +
                    "  `sid` int(11) DEFAULT NULL,\r\n" +
                    "  `pid` int(11) DEFAULT NULL,\r\n" +
                    "  `operation` varchar(45) DEFAULT NULL,\r\n" +
                    "  `args` text,\r\n" +
                    "  `result` text,\r\n" +
                    "  `time` datetime DEFAULT NULL,\r\n" +
                    "  PRIMARY KEY(`id`),\r\n" +
                    "  KEY `t_operation_log_sid` (`sid`),\r\n" +
                    "  KEY `t_operation_log_pid` (`pid`),\r\n" +
                    "  KEY `t_operation_log_op` (`operation`),\r\n" +
                    "  KEY `t_operation_log_time` (`time`)\r\n" +
                    ") ENGINE = InnoDB DEFAULT CHARSET = utf8mb4;\r\n" +
                    "INSERT INTO t_operation_log_{0} (sid,pid,operation,args,result,time) VALUES ", time.ToString("yyyyMM"));

                // The list travels as the state argument, so the callback works only on the
                // swapped-out rows.
                _flushCtx.Post(l =>
                {
                    var rows = (List<object[]>)l;
                    var values = new StringBuilder();
                    var logParameters = new List<object>();

                    foreach (var row in rows)
                    {
                        if (values.Length > 0)
                            values.Append(',');

                        values.Append('(');

                        for (int c = 0; c < row.Length; ++c)
                        {
                            if (c > 0)
                                values.Append(',');

                            // Parameter numbers run on across rows. Example: two rows of six
                            // values use @p0 to @p5 and @p6 to @p11, matching the order values are
                            // added to logParameters.
                            values.Append("@p").Append(logParameters.Count);
                            logParameters.Add(row[c]);
                        }

                        values.Append(')');
                    }

                    // The whole batch is one ExecuteSQL call, so all rows of this flush are
                    // written by one command.
                    Game.DatabaseMysql.ExecuteSQL(sql + values.ToString() + ";", logParameters.ToArray());
                }, logs);
            }

            if (_updateList.Count > 0)
            {
                Log.Info("flush {0} player data to database...", _updateList.Count);

                // Same swap as for the logs: the flush thread gets the old dictionary and new
                // updates collect in a fresh one.
                var queue = _updateList;
                _updateList = new Dictionary<long, PlayerDataUpdate>();

                _flushCtx.Post(l =>
                {
                    var updates = (Dictionary<long, PlayerDataUpdate>)l;

                    // Cannot normally be hit, since the dictionary is posted only when its Count
                    // was above zero.
                    if (updates.Count == 0)
                    {
                        Log.Warning("none updates");
                        return;
                    }

                    StringBuilder string_builder = new StringBuilder();
                    var parameters = new List<object>();

                    foreach (var kv in updates)
                    {
                        // sid and pid are ints taken from the key, so they are written into the
                        // SQL text directly; field values go through parameters.
                        var pk = new PlayerKey(kv.Key);

                        if (kv.Value.info != null)
                        {
                            string_builder.Append("UPDATE t_player SET ");

                            var first = true;
                            foreach (var item in kv.Value.info)
                            {
                                if (!first)
                                    string_builder.Append(',');
                                else
                                    first = false;

                                string_builder.Append(item.Key);
                                string_builder.Append('=');
                                // The parameter list is shared by every statement in the batch.
                                // Example: player A with two info fields and one extra field uses
                                // @p0 to @p2, so player B's first field becomes @p3.
                                string_builder.Append("@p").Append(parameters.Count);
                                parameters.Add(item.Value);
                            }

                            // Each player gets its own UPDATE statement, and all statements are
                            // joined into one command text.
                            string_builder.AppendFormat(" WHERE sid={0} AND pid={1};", pk.sid, pk.pid);
                        }

                        if (kv.Value.extra != null)
                        {
                            string_builder.Append("UPDATE t_player_storage SET ");

                            var first = true;
                            foreach (var item in kv.Value.extra)
                            {
                                if (!first)
                                    string_builder.Append(',');
                                else
                                    first = false;

                                // Storage column names come from extra keys, so they are
                                // backtick-quoted with any backtick doubled.
                                string_builder.Append('`').Append(item.Key.Replace("`", "``")).Append('`');
                                string_builder.Append('=');
                                string_builder.Append("@p").Append(parameters.Count);
                                parameters.Add(item.Value);
                            }

                            string_builder.AppendFormat(" WHERE sid={0} AND pid={1};", pk.sid, pk.pid);
                        }
                    }

                    // If the batch fails, the error and the SQL are logged and the batch is
                    // dropped; the swapped dictionary is not put back, while the cached objects
                    // already hold the new values.
                    try
                    {
                        // An update entry whose info and extra are both null adds no SQL; if every
                        // entry is like that, the batch is empty and only a warning is logged.
                        if (string_builder.Length > 0)
                        {
                            Game.DatabaseMysql.ExecuteSQL(string_builder.ToString(), parameters.ToArray());
                        }
                        else
                        {
                            Log.Warning("none sql content");
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error("{0}\n{1}\nsql:{2}", ex.Message, ex.StackTrace, string_builder.ToString());
                    }
                }, queue);                
            }
        }

        #region 读取Mysql中的玩家数据
        /// <summary>
        /// Cache of full player records keyed by the 64-bit player key. QueryPlayer and the rest
        /// hand out these same objects, and UpdatePlayerData changes them in place; entries leave
        /// the cache only when CreatePlayer fails.
        /// </summary>
        private Dictionary<long, PlayerData> _playerData = new Dictionary<long, PlayerData>();

        private FieldInfo[] PlayerInfoDataFields;

        /// <summary>
        /// Preloads players whose lastActive is within the last days days. It counts them first to
        /// log progress, then reads the t_player and t_player_storage join row by row into
        /// _playerData.
        /// </summary>
        private void LoadActivePlayers(int days)
        {
            using (var conn = new MySqlConnection(Game.DatabaseMysql.ConnectionString))
            {
                try
                {
                    conn.Open();

                    var stringPool = new StringPool();
                    // Maps a column name to the PlayerInfoData field it fills; columns not found
                    // here are storage columns and go into extra.
                    var lookupTable = PlayerInfoDataFields.ToDictionary(f => f.Name);
                    var beg = DateTime.Now.AddDays(-days);
                    // ExecuteScalar's result is turned into text and parsed, which accepts
                    // whichever integer type the driver returns for count(*).
                    var playerNumber = int.Parse(Game.DatabaseMysql.ExecuteScalar(conn, "SELECT count(*) FROM t_player WHERE lastActive > @p0;", beg).ToString());

                    Log.InfoTag("DB", "Load {0} active players data...", playerNumber);

                    var j = 1;
                    var count = 0;

                    // The join keeps only players that have a row in both tables; a player without
                    // a storage row is not preloaded and is read later through LoadPlayer.
                    var reader = Game.DatabaseMysql.ExecuteReader(conn,
                        "SELECT * FROM t_player,t_player_storage WHERE t_player.sid=t_player_storage.sid AND t_player.pid=t_player_storage.pid AND lastActive > @p0;", beg);

                    // Column names are read once; they are the same for every row of the result.
                    var fieldnames = Util.Range(0, reader.FieldCount).Select(i => reader.GetName(i)).ToList();

                    while (reader.Read())
                    {
                        var data = new PlayerData();

                        data.info = new PlayerInfoData();
                        data.extra = new Dictionary<string, string>();

                        for (int i = 0; i < reader.FieldCount; ++i)
                        {
                            var name = fieldnames[i];

                            var value = reader.GetValue(i);

                            // SELECT * over both tables returns sid and pid twice, once per table.
                            // Both copies land here and set the same key, so they never reach
                            // extra.
                            if (name == "sid")
                                data.id.sid = (int)value;
                            else if (name == "pid")
                                data.id.pid = (int)value;
                            else if (lookupTable.ContainsKey(name))
                            {
                                // A NULL column leaves the field at the default a new
                                // PlayerInfoData gives it.
                                if (value is DBNull) continue;

                                var field = lookupTable[name];

                                // Needed when the driver's type differs from the field's type, for
                                // example a column read as a long for an int field; equal types
                                // are stored directly.
                                if (field.FieldType != value.GetType())
                                    field.SetValue(data.info, Convert.ChangeType(value, field.FieldType));
                                else
                                    field.SetValue(data.info, value);
                            }
                            else
                            {
                                // NULL storage values become empty strings. Non-null values are
                                // cast to string, so a non-text column throws, which ends the
                                // whole load at the catch below.
                                if (value is DBNull)
                                    data.extra.Add(name, "");
                                else
                                    data.extra.Add(name, stringPool.Intern((string)value));
                            }
                        }

                        // A player already cached keeps its existing object and this row is
                        // discarded.
                        if(!_playerData.ContainsKey((long)data.id))
                            _playerData.Add((long)data.id, data);

                        // Logs every 5 percent. Example: 1000 players log at counts 50, 100, 150
                        // and so on. With fewer than 20 players the first target is 0, which the
                        // incremented count never equals, so no percentage is logged.
                        if (++count == (j * playerNumber) / 20)
                        {
                            Log.InfoTag("DB", "{0}%...", j * 5);
                            ++j;
                        }
                    }

                    Log.InfoTag("DB", "finish");
                }
                catch (Exception ex)
                {
                    // A failure ends the load with the error logged; players read before it stay
                    // in the cache.
                    Log.Error("{0}\n{1}", ex.Message, ex.StackTrace);
                }
                finally
                {
                    conn.Close();
                }
            }
        }
        #endregion

        #region 读取跨服数据库中的玩家数据
        /// <summary>
        /// Reads a player from the database of the server the key names, using the connection
        /// string from the _servers list. A zero key or an unknown server gives null. LoadWangsData
        /// and LoadElfContest wait until _servers is set before they reach here.
        /// </summary>
        public async Task<PlayerData> QueryCrossServerPlayer(PlayerKey pk)
        {

            if ((long)pk == 0)
                return null;

            var server = _servers.FirstOrDefault(e => e.sid == pk.sid);

            if (server == null)
            {
                Log.Error($"服务器源库,未知的服务器id:{pk.sid}");
                return null;
            }

            
            // The player goes into the same _playerData cache as local players, so later lookups
            // of this key are served from memory.
            return await LoadPlayerUseConn(server.connectionString, (long)pk);
        }
        #endregion

        #region 载入跨服的王座信息
        /// <summary>
        /// Reward rows for SendDailyThroneReward, which matches a row's sid to a seat's throne id
        /// and the row's tid to the seat's rank.
        /// </summary>
        public List<ThroneData> ThroneReward = new List<ThroneData>();
        /// <summary>
        /// Seats per cross-server id, taken from the sid column of t_throne; each ThroneInfo is one
        /// ranked seat on one throne.
        /// </summary>
        public Dictionary<int, List<ThroneInfo>> _wangsData = new Dictionary<int, List<ThroneInfo>>();

        /// <summary>
        /// Polls once a second until UpdateServers has filled _servers, because resolving seat
        /// holders needs each home server's connection string.
        /// </summary>
        public async void LoadWangsData() //载入王座数据
        {
            while (true)
            {
                if (_servers != null)
                {
                    break;
                }

                await Context.Delay(1000);
            }

            string sql = $"select * from t_throne";

            // Each row is one throne: its cross-server id, its throne id and a JSON list of seats
            // that ToThroneInfo expands into one ThroneInfo per seat.
            List<ThroneData> wangsData = await Game.DatabaseMysql.QueryObjectsAsync<ThroneData>(sql);

            // A reload replaces the thrones loaded before, so that each seat is held once.
            _wangsData.Clear();

            for (int i = 0; i < wangsData.Count; i++)
            {
                var wang = wangsData[i];

                // Thrones of one cross-server id are appended to one list, so a list can hold
                // seats of several thrones.
                if (_wangsData.ContainsKey(wang.sid))
                {
                    var wangs = _wangsData[wang.sid];
                    wangs.AddRange(await ToThroneInfo(wang));
                }
                else
                {
                    var info = new List<ThroneInfo>();

                    
                        info.AddRange(await ToThroneInfo(wang));
                    

                    _wangsData.Add(wang.sid, info);
                }

            }

            Log.Info("加载跨服王座数据成功!");
        }

        /// <summary>
        /// Gives each occupied seat a mail built from the reward row matching its throne and rank,
        /// then tells every connected service client that new throne mail is waiting. Empty seats
        /// have a zero id and get nothing.
        /// </summary>
        public void SendDailyThroneReward()
        {
            foreach (var thrones in _wangsData.Values)
            {
                if (thrones != null)
                {
                    foreach (var throne in thrones)
                    {
                        if ((long)throne.id != 0)
                        {
                            PlayerKey throneKey = throne.id;

                            if ((long)throneKey == 0)
                                continue;

                            // Example: a seat on throne 3 at rank 2 takes the reward row with sid
                            // 3 and tid 2; without one, an error is logged and the seat gets no
                            // mail.
                            ThroneData reward = ThroneReward.FirstOrDefault(e => e.sid == throne.tid && e.tid == throne.rank);

                            if (reward == null)
                                Log.Error("表中不存在的属性" + throne.id);
                            else
                            {                               
                                // Mails is an in-memory list; GetMailId scans it for each new
                                // mail, so ids rise by one per reward sent.
                                Mails.Add(new MailItem() { id = GetMailId(), sid = throneKey.sid, pid = throneKey.pid, sender = "王座", detail = "您占领的王座无人能打败，获得了这些宝藏！", items = reward.throneExt });

                            }
                        }
                    }
                }
            }

            foreach (Session client in _holder.Clients)
            {
                IPokemonCrossServerNotifyProxy.OnNewMail(client.Connection, CrossServerMailType.Throne);
            }
        }
        #endregion

        #region 载入跨服的精灵大赛信息
        /// <summary>
        /// Elf contest entries per cross-server id; each entry joins a player's stored data with
        /// that player's contest score.
        /// </summary>
        public Dictionary<int, List<CrossServerElfInfo>> _elfContest = new Dictionary<int, List<CrossServerElfInfo>>();


        /// <summary>
        /// Waits for the server list like LoadWangsData, then turns each t_cs_elfcontest row into
        /// an entry. Unlike LoadWangsData it does not clear the dictionary first, so calling it
        /// again appends the rows again.
        /// </summary>
        public async void LoadElfContest() //载入精灵大赛数据
        {
            while (true)
            {
                if (_servers != null)
                {
                    break;
                }

                await Context.Delay(1000);
            }

            string sql = $"select * from t_cs_elfcontest";

            List<CrossServerElfDB> elfData = await Game.DatabaseMysql.QueryObjectsAsync<CrossServerElfDB>(sql);

            for (int i = 0; i < elfData.Count; i++)
            {
                var elf = elfData[i];
                // ToCrossServerElfInfo returns null for unknown players; they are left out, since
                // SaveElfContest and the readers of these lists take every entry as a player.
                var elfInfo = await ToCrossServerElfInfo(elf);

                if (elfInfo == null)
                    continue;

                if (_elfContest.ContainsKey(elf.cid))
                {
                    var elfContest = _elfContest[elf.cid];
                    elfContest.Add(elfInfo);
                }
                else
                {
                    var info = new List<CrossServerElfInfo>();

                    info.Add(elfInfo);

                    _elfContest.Add(elf.cid, info);
                }

            }

            Log.Info("加载跨服精灵大师数据成功!");
        }
        #endregion


        /// <summary>
        /// Writes thrones back, one row per throne, in the same JSON seat shape that ToThroneInfo
        /// parses. A cid of 0 saves every cross-server id; any other cid must be a key of
        /// _wangsData or the lookup throws.
        /// </summary>
        public void SaveThrone(int cid = 0)
        {
            if (cid == 0)
            {
                foreach (var item in _wangsData)
                {
                    // Regroups the flat seat list by throne. Example: seats of throne 3 at ranks 1
                    // and 2 become one ThroneData with tid 3 whose throneExt holds two entries
                    // with rank and key.
                    var throneExts = item.Value.GroupBy(e => e.tid).Select(e => new ThroneData()
                    {
                        sid = item.Key,
                        tid = e.Key,
                        throneExt = JSON.Serialize(e.Select(f => new ThroneExtDB()
                        {
                            rank = f.rank,
                            key = f.id
                        }).ToList())
                    }).ToList();

                    foreach (var e in throneExts)
                    {
                        PokemonDataStorageService.UpdatePokemonThroneData(item.Key, e.tid, e.throneExt);
                    }

                    Log.Info("保存跨服服务器cid:{0} 精灵大师跨服数据完成!", item.Key);
                }
            }
            else
            {
                var data = _wangsData[cid];

                var throneExts = data.GroupBy(e => e.tid).Select(e => new ThroneData()
                {
                    sid = cid,
                    tid = e.Key,
                    throneExt = JSON.Serialize(e.Select(f => new ThroneExtDB()
                    {
                        rank = f.rank,
                        key = f.id
                    }).ToList())
                }).ToList();

                foreach (var throneExt in throneExts)
                {
                    PokemonDataStorageService.UpdatePokemonThroneData(cid, throneExt.tid, throneExt.throneExt);
                }

                Log.Info("保存跨服服务器cid:{0} 精灵大师跨服数据完成!", cid);
            }
        }

        /// <summary>
        /// Writes one row per contest entry with its score, win count and extra data as JSON. A cid
        /// of 0 saves every cross-server id; any other cid must be a key of _elfContest or the
        /// lookup throws.
        /// </summary>
        public void SaveElfContest(int cid = 0)
        {
            if (cid == 0)
            {
                foreach (var contest in _elfContest)
                {
                    foreach (var elf in contest.Value)
                    {
                        PokemonDataStorageService.UpdateCrossServerElfData(contest.Key, elf.sid, elf.pid, elf.integral, elf.winCount, JSON.Serialize(elf.ElfExtra));
                    }

                    Log.Info("保存跨服服务器cid:{0} 精灵大赛数据完成!", contest.Key);
                }
            }
            else
            {
                var contest = _elfContest[cid];

                foreach (var elf in contest)
                {
                    PokemonDataStorageService.UpdateCrossServerElfData(cid, elf.sid, elf.pid, elf.integral, elf.winCount, JSON.Serialize(elf.ElfExtra));
                }

                Log.Info("保存跨服服务器cid:{0} 精灵大赛数据完成!", cid);
            }
        }

        /// <summary>
        /// Expands one throne's JSON seat list into seats that carry the holder's stored data. A
        /// seat whose player cannot be read still keeps its throne id and rank but has an empty id,
        /// which is how SendDailyThroneReward tells it is free.
        /// </summary>
        public async Task<List<ThroneInfo>> ToThroneInfo(ThroneData data)
        {
            var seats = JSON.Parse<List<ThroneExtDB>>(data.throneExt);
            var info = new List<ThroneInfo>();
            foreach (var seat in seats)
            {
                var pk = new PlayerKey(seat.key.sid, seat.key.pid);

                var player = await QueryCrossServerPlayer(pk);

                
                if (player == null)
                {
                    info.Add(new ThroneInfo() { tid = data.tid, rank = seat.rank });
                    // A zero key is an empty seat and is expected, so only a nonzero key that
                    // could not be read is logged as an error.
                    if((long)seat.key!=0)
                        Log.Error("未发现的王座玩家数据:sid:{0} pid:{1}", seat.key.sid, seat.key.pid);
                }
                else
                {
                    info.Add(new ThroneInfo()
                    {
                        tid = data.tid,
                        id = player.id,
                        info = player.info,
                        units = player.extra.GetValueOrDefault(UNITS),
                        battleProgress = player.extra.GetValueOrDefault(BATTLEPROGRESS),
                        home = player.extra.GetValueOrDefault(HOME),
                        newEquips = player.extra.GetValueOrDefault(NEWEQUIPS),
                        team = player.extra.GetValueOrDefault(TEAM),
                        throne = player.extra.GetValueOrDefault(THRONE),
                        rank = seat.rank,
                    });
                }
            }
            return info;
        }

        /// <summary>
        /// Builds a contest entry from the stored player and the contest row; null when the player
        /// cannot be read, so callers skip the row.
        /// </summary>
        public async Task<CrossServerElfInfo> ToCrossServerElfInfo(CrossServerElfDB data)
        {

            PlayerKey pk = new PlayerKey(data.sid, data.pid);

            var player = await QueryCrossServerPlayer(pk);

            if (player == null)
            {
                Log.Error("精灵大赛未发现的玩家数据:sid:{0} pid:{1}", pk.sid, pk.pid);
                return null;
            }

            return new CrossServerElfInfo()
            {
                sid = pk.sid,
                pid = pk.pid,
                battleProgress = player.extra.GetValueOrDefault(BATTLEPROGRESS),
                home = player.extra.GetValueOrDefault(HOME),
                info = player.info,
                integral = data.integral,
                newEquips = player.extra.GetValueOrDefault(NEWEQUIPS),
                team = player.extra.GetValueOrDefault(TEAM),
                units = player.extra.GetValueOrDefault(UNITS),
                winCount = data.winCount,
                ElfExtra = JSON.Parse<CrossServerElfExtra>(data.extra)
            };
        }

        public List<MailItem> Mails = new List<MailItem>();

        /// <summary>
        /// Ids are one more than the largest id in Mails, starting at 1. Example: ids 1 and 4 give
        /// 5. Gaps stay as they are.
        /// </summary>
        public int GetMailId()
        {
            if (Mails.Count == 0)
                return 1;
            else
                return Mails.Max(e => e.id) + 1;
        }

        #region 将序列化的数据写入到数据库中
        /// <summary>
        /// Row shape for the name query at Launch, holding only the columns it selects.
        /// </summary>
        private class NameFromDB
        {
            public int sid;
            public string name;
        }

        /// <summary>
        /// The duplicate check and a failed insert throw into the returned task, so both reach the
        /// caller.
        /// </summary>
        private async Task CreatePlayer(long playerKey, PlayerInfoData info, Dictionary<string, string> extra)
        {
            // Checks the cache only; a player stored in the database but not cached is not caught
            // here.
            if (_playerData.ContainsKey(playerKey))
                throw new ServiceException(-2, "player already exist!");

            try
            {
                var pk = new PlayerKey(playerKey);

                // The set is created case-insensitive, the same way Launch creates it, so both
                // paths compare names alike.
                if (!_allNames.ContainsKey(pk.sid))
                    _allNames.Add(pk.sid, new HashSet<string>(StringComparer.OrdinalIgnoreCase));

                // The name is added to _allNames as given; the set ignores case, so CheckSameName
                // finds it whatever the case it is asked in.
                _allNames[pk.sid].Add(info.name);

                // The cache is updated before the database writes, and a failed insert takes the
                // player out of it again.
                _playerData.Add(playerKey, new PlayerData() { id = pk, info = info, extra = extra });

                // Values follow _createPlayerSQL: sid, pid, then one value per field in
                // PlayerInfoDataFields order.
                var parameters = new object[2 + PlayerInfoDataFields.Length];
                parameters[0] = pk.sid;
                parameters[1] = pk.pid;

                for (int i = 0; i < PlayerInfoDataFields.Length; ++i)
                    parameters[i + 2] = PlayerInfoDataFields[i].GetValue(info);

                await Game.DatabaseMysql.ExecuteSQLAsync(_createPlayerSQL, parameters);

                parameters = new object[2 + extra.Count];
                parameters[0] = pk.sid;
                parameters[1] = pk.pid;

                // Taken once as a list, so the column names and the values read below come out in
                // the same order. Example: extra with units and team gives the columns
                // sid,pid,`units`,`team`, with @p2 holding units and @p3 holding team.
                var pairs = extra.ToList();

                for (int i = 0; i < pairs.Count; ++i)
                    parameters[i + 2] = pairs[i].Value;

                await Game.DatabaseMysql.ExecuteSQLAsync(string.Format("INSERT INTO t_player_storage(sid,pid{0}) VALUES(@p0,@p1{1});",
                    string.Concat(pairs.Select(p => ",`" + p.Key.Replace("`", "``") + "`")),
                    string.Concat(Util.Range(2, 2 + extra.Count).Select(i => ",@p" + i))), parameters);
            }
            catch (Exception ex)
            {
                Log.Error("Write failed. {0}", ex.Message);
                // The record is taken out of the cache, but the name added to _allNames stays, and
                // a t_player row written before a failed storage insert is not deleted here.
                _playerData.Remove(playerKey);
                throw;
            }
        }

        /// <summary>
        /// Applies an update to the cached player and records only what changed. Each field of info
        /// is compared with the cached value; changed values are written into the cached object and
        /// queued. Extra entries are compared as strings. A null info or extra skips that part. A
        /// player missing from the cache is logged and ignored.
        /// </summary>
        private void UpdatePlayerData(long playerKey, PlayerInfoData info, Dictionary<string, string> extra)
        {
            PlayerData data;

            if (!_playerData.TryGetValue(playerKey, out data))
            {
                Log.Error("player:{0} not exist!", playerKey);
                return;
            }

            var pk = new PlayerKey(playerKey);

            // A new name is added to the server's set so CheckSameName sees it at once.
            if (info != null && data.info.name != info.name)
                _allNames[pk.sid].Add(info.name);

            PlayerDataUpdate update;

            // The entry is created before any change is found, so an update with no changes still
            // leaves an entry that Flush turns into no SQL.
            if (!_updateList.TryGetValue(playerKey, out update))
            {
                update = new PlayerDataUpdate();
                _updateList.Add(playerKey, update);
            }

            if (info != null)
            {
                foreach (var field in PlayerInfoDataFields)
                {
                    var oldValue = field.GetValue(data.info);
                    var newValue = field.GetValue(info);

                    // Compares boxed values with Equals, so equal values in different boxes are
                    // not treated as a change; a change between null and non-null counts in both
                    // directions.
                    if ((oldValue != null && !oldValue.Equals(newValue)) || (oldValue == null && newValue != null))
                    {
                        field.SetValue(data.info, newValue);

                        if (update.info == null)
                            update.info = new SortedDictionary<string, object>();

                        update.info[field.Name] = newValue;
                    }
                }

                if (update.info == null)
                    Log.Warning("info no change");
            }

            if (extra != null)
            {
                foreach (var item in extra)
                {
                    // Unchanged entries are skipped; new keys count as changes and are added to
                    // the cached extra as well.
                    if (data.extra.ContainsKey(item.Key) && data.extra[item.Key] == item.Value)
                        continue;

                    if (update.extra == null)
                        update.extra = new SortedDictionary<string, string>();

                    update.extra[item.Key] = item.Value;
                    data.extra[item.Key] = item.Value;
                }

                if (update.extra == null)
                    Log.Warning("extra no change");
            }

            // More than 512 players with pending changes forces a flush without waiting for the
            // timer.
            if (_updateList.Count > 512)
                Flush();
        }

        /// <summary>
        /// Reads one player with a single two-statement command: the t_player row into
        /// PlayerInfoData, then the t_player_storage row into extra without sid and pid. No
        /// t_player row gives null; no storage row gives an empty extra. Errors are logged and give
        /// null.
        /// </summary>
        private static PlayerData ReadPlayerFromDB(string connectionString, PlayerKey key)
        {
            var data = new PlayerData();

            using (var conn = new MySqlConnection(connectionString))
            {
                try
                {
                    conn.Open();

                    var reader = Game.DatabaseMysql.ExecuteReader(conn,
                        string.Format("SELECT * FROM t_player WHERE sid={0} AND pid={1}; SELECT * FROM t_player_storage WHERE sid={0} AND pid={1};", key.sid, key.pid));

                    if (!reader.Read())
                        return null;

                    data.id = key;
                    data.info = Game.DatabaseMysql.ReadObject<PlayerInfoData>(reader);
                    data.extra = new Dictionary<string, string>();

                    if (reader.NextResult() && reader.Read())
                    {
                        for (int i = 0; i < reader.FieldCount; ++i)
                        {
                            var name = reader.GetName(i);

                            if (name == "sid" || name == "pid")
                                continue;

                            var value = reader.GetValue(i);

                            // NULL storage values become empty strings, the same rule
                            // LoadActivePlayers uses.
                            if (DBNull.Value.Equals(value))
                                data.extra.Add(name, "");
                            else
                                data.extra.Add(name, (string)value);
                        }
                    }

                    return data;
                }
                catch (Exception ex)
                {
                    Log.Error("{0}\n{1}", ex.Message, ex.StackTrace);
                }
                finally
                {
                    conn.Close();
                }
            }

            return null;
        }

        /// <summary>
        /// Serves the cached record when present; otherwise it reads from the local database on a
        /// pool thread. The cache is checked again after the await, since another call may have
        /// cached the same key meanwhile; the cached object wins, so every caller shares one
        /// object.
        /// </summary>
        private async Task<PlayerData> LoadPlayer(long playerKey)
        {
            PlayerData data;

            if (_playerData.TryGetValue(playerKey, out data))
                return data;

            var key = new PlayerKey(playerKey);

            data = await Task.Run(() => ReadPlayerFromDB(Game.DatabaseMysql.ConnectionString, key));

            if (data == null)
                return null;

            if (!_playerData.ContainsKey(playerKey))
                _playerData.Add(playerKey, data);
            else
            {
                Log.Error("LoadPlayer:试图添加具有相同键的项:{0}", playerKey);
                data = _playerData[playerKey];
            }

            return data;
        }

        /// <summary>
        /// Same as LoadPlayer but reads from the database given by con; QueryCrossServerPlayer uses
        /// it with a home server's connection string, and the result is cached under the same key.
        /// </summary>
        private async Task<PlayerData> LoadPlayerUseConn(string con, long playerKey)
        {
            PlayerData data;

            if (_playerData.TryGetValue(playerKey, out data))
                return data;

            var key = new PlayerKey(playerKey);

            data = await Task.Run(() => ReadPlayerFromDB(con, key));

            if (data == null)
                return null;

            if (!_playerData.ContainsKey(playerKey))
                _playerData.Add(playerKey, data);
            else
            {
                Log.Error("LoadPlayer:试图添加具有相同键的项:{0}", playerKey);
                data = _playerData[playerKey];
            }

            return data;
        }

        private List<MailItem> LoadPlayerMails(long playerKey)
        {
            // A player key holds sid in the high 32 bits and pid in the low 32 bits. Example: sid
            // 3 and pid 7 form 12884901895; shifting right by 32 gives 3 and masking the low 32
            // bits gives 7.
            int sid = (int)(playerKey >> 32);
            int pid = (int)(playerKey & 0xFFFFFFFFL);

            return Game.DatabaseMysql.QueryObjects<MailItem>("select * from t_player_mails where sid = @p0 and pid = @p1;", sid, pid);
        }

        private void SendMail(long playerKey, string sender, string title, string detail, string items)
        {
            int sid = (int)(playerKey >> 32);
            int pid = (int)(playerKey & 0xFFFFFFFFL);

            var sql = "insert into t_player_mails(sid,pid,sender,title,detail,items,time) values(@p0,@p1,@p2,@p3,@p4,@p5,@p6);";
            Game.DatabaseMysql.ExecuteSQL(sql, sid, pid, sender, title, detail, items, DateTime.Now);
        }

        /// <summary>
        /// With all set, the id clause is left out and every mail of the player is deleted;
        /// otherwise only the mail with that id and owner goes.
        /// </summary>
        private void DeleteMail(long playerKey, int id, bool all)
        {
            int sid = (int)(playerKey >> 32);
            int pid = (int)(playerKey & 0xFFFFFFFFL);

            var sql = "delete from t_player_mails where sid = @p0 and pid = @p1";

            if (!all)
                sql += " and id = @p2";

            sql += ";";

            Game.DatabaseMysql.ExecuteSQL(sql, sid, pid, id);
        }
        #endregion

        /// <summary>
        /// Flushes after the base service closes and before the flush thread is told to exit, so
        /// the last buffered rows are posted to it first.
        /// </summary>
        public override void Close()
        {
            base.Close();

            Flush();

            _flushCtx.Exit();
        }

        public Dictionary<int, List<Message>> _cachedMessages = new Dictionary<int, List<Message>>();

        #region ICmdLine
        Task ICmdLine.ConnectServiceManager(string uri, int port, string sessionId)
        {
            return ConnectServiceManager(uri, port, sessionId);
        }
        /// <summary>
        /// Normal mode. The database is initialized first, since everything after it reads through
        /// Game.DatabaseMysql. It preloads players active in the last two days, loads every
        /// player's name for CheckSameName, starts the TCP service, publishes its address and
        /// starts the flush timer before reporting READY.
        /// </summary>
        async Task ICmdLine.Launch(string connectionString)
        {
            Game.DatabaseMysql.Initialize(connectionString);

            LoadActivePlayers(2);

            // All names are loaded, not only those of preloaded players, so name checks cover
            // players who are not cached.
            var names = Game.DatabaseMysql.QueryObjects<NameFromDB>("SELECT sid,name FROM t_player;");

            foreach (var n in names)
            {
                if (!_allNames.ContainsKey(n.sid))
                    _allNames.Add(n.sid, new HashSet<string>(StringComparer.OrdinalIgnoreCase));

                _allNames[n.sid].Add(n.name);
            }

            _holder = new TcpServiceHolder(this);
            _holder.Start();
            Log.Info("service started on {0}:{1}", _holder.LocalEndpoint.Address.ToString(), _holder.LocalEndpoint.Port);

            // The address published is the IP the service manager already has for this service,
            // with the port this holder actually bound.
            GameServiceInfo customInfo;
            {
                var info = await ServiceManager.GetServiceInfo(this.Name);
                customInfo = new GameServiceInfo()
                {
                    IP = info.IP,
                    Port = _holder.LocalEndpoint.Port,
                };
            }

            var sinfo = JSON.Serialize(customInfo);

            BeginFlush();
            Context.TimeoutCheck(2000);
            ServiceManager.UpdateCustumInfo(sinfo);

            UpdateStatus(ServiceStatus.READY);

        }

        async Task ICmdLine.LaunchCrossServer(string CrossServerConStr, string UserConStr)
        {
            // The cross-server database becomes the default one that t_throne and t_cs_elfcontest
            // are read from; UserConStr is used only for the server list.
            Game.DatabaseMysql.Initialize(CrossServerConStr);

            _holder = new TcpServiceHolder(this);
            _holder.Start();
            Log.Info("service started on {0}:{1}", _holder.LocalEndpoint.Address.ToString(), _holder.LocalEndpoint.Port);

            GameServiceInfo customInfo;
            {
                var info = await ServiceManager.GetServiceInfo(this.Name);
                customInfo = new GameServiceInfo()
                {
                    IP = info.IP,
                    Port = _holder.LocalEndpoint.Port,
                };
            }
            var sinfo = JSON.Serialize(customInfo);
            Context.TimeoutCheck(2000);

            // The cross-server mode has no flush loop and no player preload. It starts the daily
            // reward timer, the server list refresh, and the throne and elf contest loads, which
            // poll until the server list arrives.
            UpdateCrossServer();
            ServiceManager.UpdateCustumInfo(sinfo);
            UpdateServers(UserConStr);
            LoadWangsData();
            LoadElfContest();

            UpdateStatus(ServiceStatus.READY);
        }

        /// <summary>
        /// Reloads the thrones; LoadWangsData clears _wangsData first, so seats are not held twice.
        /// </summary>
        void ICmdLine.LoadWandData()
        {
            LoadWangsData();
        }


        /// <summary>
        /// Checks once a minute whether the daily reset moment falls between the previous pass and
        /// this one. Example: a pass just before midnight followed by one just after has previous
        /// before today's reset and now after it, so rewards go out once.
        /// </summary>
        private async void UpdateCrossServer()
        {
            while (true)
            {
                var now = DateTime.Now;

                try
                {
                    var dailyReset = now.Date + DailyResetTime;

                    if (previous < dailyReset && now >= dailyReset)
                    {
                        // A reward failure is caught here so the loop and the daily timer keep
                        // running.
                        try
                        {
                            SendDailyThroneReward();
                        }
                        catch (Exception ex)
                        {
                            Log.Error("隔日更新登录记录异常 {0}\n{1}", ex.Message, ex.StackTrace);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("{0}\n{1}", ex.Message, ex.StackTrace);
                }

                // Updated on every pass, including a pass that failed, so the same reset is not
                // met twice.
                previous = now;

                await Context.Delay(1000 * 60);
            }
        }

        /// <summary>
        /// Replaced every minute by UpdateServers; null until the first query succeeds, which the
        /// throne and contest loads wait for.
        /// </summary>
        List<ServerItem> _servers;
        private async void UpdateServers(string UserConStr)
        {
            while (true)
            {
                try
                {
                   // A failed query keeps the last list, so lookups go on using it until a later
                   // refresh succeeds.
                   _servers = await Game.DatabaseMysql.QueryObjectsUseConnAsync<ServerItem>(UserConStr, "select * from gm_game_server;");
                }
                catch (Exception ex)
                {
                    Log.Error("update servers failed. error:{0}\ncall stack:{1}", ex.Message, ex.StackTrace);
                }

                await Context.Delay(1000 * 60);
            }
        }
        #region SendEndCompetitionReward 发放精灵大师跨服排名奖励
        public void SendEndCompetitionReward()
        {
            
        }
        #endregion
        /// <summary>
        /// Writes pending player data and logs, then saves all thrones and elf contests.
        /// </summary>
        void ICmdLine.save()
        {
            Flush();
            SaveThrone();
            SaveElfContest();
        }

        void ICmdLine.SaveCrossServerThrone(int cid)
        {
            SaveThrone(cid);
        }

        /// <summary>
        /// Turns on file logging in OperationLog. The file is named from the current time as
        /// month-day hour-minute-second with a .log suffix, relative to the working directory; full
        /// files are moved into folder.
        /// </summary>
        void ICmdLine.WriteLog(string folder)
        {
            opLogFolder = folder;

            var now = DateTime.Now;

            opLogFile = string.Format("{0:D2}-{1:D2} {2:D2}-{3:D2}-{4:D2}.log", now.Month, now.Day, now.Hour, now.Minute, now.Second);
        }

        /// <summary>
        /// Every 60 seconds it logs the performance data of the service context and of each
        /// connection, plus the protocol statistics, which are cleared after each report. Clearing
        /// printProfile ends the loop once the current wait is over, and the finally resets the
        /// flag even when a report throws.
        /// </summary>
        private async void BeginProfilePrint()
        {
            // A running loop already owns the flag, so a second start does nothing.
            if (printProfile)
                return;

            printProfile = true;

            try
            {
                while (printProfile)
                {
                    foreach (var client in _holder.Clients)
                    {
                        var conn = (StreamConnection)client.Connection;

                        // Clients without a connection are skipped both when monitoring starts and
                        // when results are read.
                        if (conn == null)
                            continue;

                        conn.BeginPerformanceMonitor();
                    }

                    Context.BeginPerformanceMonitor();

                    await Context.Delay(1000 * 60);

                    var logger = Log.BeginLog(LogLevel.INFO, "性能数据分析: \n");

                    logger.Append(Context.EndPerformanceMonitor().Format());

                    foreach (var client in _holder.Clients)
                    {
                        var conn = (StreamConnection)client.Connection;

                        if (conn == null)
                            continue;

                        var data = conn.EndPerformanceMonitor();
                        // A connection that had no monitor running for this round gives no data
                        // and is left out of the report.
                        if (data == null) continue;

                        logger.Append("{0} {1}\n", client.UserData, data.Format());
                    }

                    logger.Append("协议性能统计:\n");
                    logger.Append(EasyGame.PerfStatistic.Format());
                    EasyGame.PerfStatistic.Clear();

                    logger.Commit();
                }
            }
            finally
            {
                printProfile = false;
            }
        }

        private bool printProfile = false;

        /// <summary>
        /// Toggles the report: the first call starts the loop and the next one stops it.
        /// </summary>
        void ICmdLine.PrintProfile()
        {
            if (printProfile)
                printProfile = false;
            else
                BeginProfilePrint();
        }

        void ICmdLine.DebugEnable(bool enable)
        {
            Log.Info("DebugEnable:{0}", enable);
            if (enable)
                Log.Enable(LogLevel.DEBUG);
            else
                Log.Disable(LogLevel.DEBUG);
        }

        void ICmdLine.SetLogShow(string log, bool type)
        {
            Log.Info("SetLogShow: log:{0} type:{1}", log, type);

            LogLevel level;

            // Enum.TryParse matches the level name with case sensitivity and also accepts a
            // number; an unknown name is logged with the known levels and changes nothing.
            if (!Enum.TryParse(log, out level))
            {
                Log.Warning("不存在的log等级:{0} {1}", log, EasyGame.JSON.Serialize(typeof(LogLevel)));
                return;
            }

            if (type)
                Log.Enable(level);
            else
                Log.Disable(level);

            Log.Info("修改日志状态成功:{0} type:{1}", log, type);
        }


        #endregion

        #region IDataStorageImpl

        //向服务器注册
        public void Register(Session session, string name, string secret)
        {
            Log.Info("service {0} registered.", name);
            // The name is kept on the session and shown beside each connection in the profile
            // report.
            session.UserData = name;
        }

        public void PlayerLogin(Session session, long playerKey)
        {
        }

        //创建新的玩家
        public Task CreatePlayer(Session session, long playerKey, PlayerInfoData info, Dictionary<string, string> extra)
        {
            return CreatePlayer(playerKey, info, extra);
        }

        //加载玩家数据
        public Task<PlayerData> LoadPlayer(Session session, long playerKey)
        {
            return LoadPlayer(playerKey);
        }

        public void ResetPlayer(Session session, long playerKey)
        {
        }

        /// <summary>
        /// Sends the cached players of server sid to the caller in batches of 100, pausing 100 ms
        /// between them. Example: 250 players go out as 100, 100, then 50. Only players already in
        /// the cache are sent.
        /// </summary>
        public async void LoadActivePlayers(Session session, int sid)
        {
            var MaxSendSize = 100;

            var list = _playerData.Values.Where(p => p.id.sid == sid).ToList();

            while (list.Count > MaxSendSize)
            {
                IDataStorageNotifyProxy.OnLoadActivePlayers(session.Connection, list.Take(MaxSendSize).ToList());
                list.RemoveRange(0, MaxSendSize);

                await Context.Delay(100);
            }

            if (list.Count > 0)
                IDataStorageNotifyProxy.OnLoadActivePlayers(session.Connection, list);
        }

        //查询指定玩家信息

        public async Task<PlayerData> QueryPlayer(Session session, long playerKey, string[] extraList)
        {
            // Goes through LoadPlayer, so an uncached player is read from the database and cached.
            PlayerData data = await LoadPlayer(playerKey);

            if (data == null)
            {
                var pk = new PlayerKey(playerKey);

                Log.Error("QueryPlayer:player sid={0} pid={1} is not exist.", pk.sid, pk.pid);

                return null;
            }

            // A null extraList gives a new wrapper that still shares info and extra with the
            // cached entry; otherwise the cached entry itself is returned.
            if (extraList == null)
                return new PlayerData() { info = data.info, id = data.id, extra = data.extra };
            return data;
        }

        /// <summary>
        /// Loads each key in turn and skips players that cannot be found, so the result can be
        /// shorter than playerKeys while keeping their order. With a null extraList each result
        /// carries no extra.
        /// </summary>
        public async Task<PlayerData[]> QueryPlayers(Session session, long []playerKeys, string []extraList)
        {
            var players = new List<PlayerData>();

            foreach (var key in playerKeys)
            {
                var data = await LoadPlayer(key);

                if (data == null)
                    continue;

                if (extraList == null)
                    players.Add(new PlayerData() { info = data.info, id = data.id });
                else
                    players.Add(data);
            }

            return players.ToArray();
        }

        public void UpdatePlayerData(Session session, long playerKey, PlayerInfoData info, Dictionary<string, string> extra)
        {
            UpdatePlayerData(playerKey, info, extra);       
        }
        public List<MailItem> LoadPlayerMails(Session session, long playerKey)
        {
            return LoadPlayerMails(playerKey);
        }
        public void SendMail(Session session, long playerKey, string sender, string title, string detail, string items)
        {
            SendMail(playerKey, sender, title, detail, items);
        }
        public void DeleteMail(Session session, long playerKey, int id, bool all)
        {
            DeleteMail(playerKey, id, all);
        }

        //写入玩家操作日志  先缓存  然后定时写入数据库
        public void OperationLog(Session session, long playerKey, string operation, string args, string result, DateTime time)
        {
            var pk = new PlayerKey(playerKey);

            if (opLogFile != null && operation != "服务器异常")
            {
                // Example: sid 1, pid 2, operation buy, args {x:1} and empty result give {
                // sid:1,pid:2,operation:"buy",args:{x:1},result:null,time:"..." }, with the time
                // in the sortable pattern.
                File.AppendAllText(opLogFile, string.Format("{{ sid:{0},pid:{1},operation:\"{2}\",args:{3},result:{4},time:\"{5}\" }}\r\n", 
                    pk.sid, 
                    pk.pid,
                    operation,
                    FormatString(args),
                    FormatString(result),
                    time.ToString("s")));

                var fi = new FileInfo(opLogFile);

                // Past 1 MiB the file is moved into opLogFolder under the same name and a new file
                // name is taken from the current time.
                if (fi.Length > 1048576 * 1) //1M
                {
                    File.Move(opLogFile, opLogFolder + "/" + opLogFile);

                    var now = DateTime.Now;

                    opLogFile = string.Format("{0:D2}-{1:D2} {2:D2}-{3:D2}-{4:D2}.log", now.Month, now.Day, now.Hour, now.Minute, now.Second);
                }
            }

            operationLogs.Add(new object[] { pk.sid, pk.pid, operation, args, result, time });

            // More than 200 buffered rows forces a flush.
            if (operationLogs.Count > 200)
                Flush();
        }

        private string FormatString(string s)
        {
            // Null or empty text is written as null so each line stays a complete record.
            return string.IsNullOrEmpty(s) ? "null" : s;
        }

        //为指定服务器的所有玩家设置一个额外属性
        public void SetAllPlayerExt(Session session, int sid, string key, string value)
        {
            foreach (var p in _playerData.Values)
            {
                if (p.id.sid != sid)
                    continue;

                p.extra[key] = value;                
            }

            Game.DatabaseMysql.ExecuteSQLAsync(string.Format("UPDATE t_player_storage SET `{0}`=@p0 WHERE sid=@p1;",
                key.Replace("`", "``")), value, sid);
        }

        //PVP中的抢银币玩法
        public async Task Plunder(Session session, long a, int pmoney, long b)
        {
            var aplayer = await QueryPlayer(session, a, null);
            var bplayer = await QueryPlayer(session, b, null);

            var money = pmoney;

            if (pmoney > 0)
            {
                money = (int)Math.Min(bplayer.info.money, pmoney);
                // QueryPlayer's answer shares the cached info, so the money is lowered on a copy
                // that UpdatePlayerData can tell from the cache.
                var info = JSON.Parse<PlayerInfoData>(JSON.Serialize(bplayer.info));
                info.money -= money;

                if (info.money < 0)
                    info.money = 0;

                // Passing b's own extra finds no extra changes, so only the money change is
                // queued.
                UpdatePlayerData(b, info, bplayer.extra);                
            }

            IDataStorageNotifyProxy.OnPlunder(session.Connection, aplayer, money, b);
        }

        /// <summary>
        /// Stores a JSON snapshot of the cached record with the current database time; players not
        /// in the cache leave no history. The insert is not awaited.
        /// </summary>
        public void PlayerLogout(Session session, long playerKey)
        {
            PlayerData data;

            if (_playerData.TryGetValue(playerKey, out data))
            {
                Game.DatabaseMysql.ExecuteSQLAsync("INSERT INTO t_player_history(sid,pid,data,time) VALUES(@p0,@p1,@p2,NOW());",
                    data.id.sid, data.id.pid, JSON.Serialize(data));
            }
        }

        //禁言玩家
        public void Mute(Session session, long playerKey, int hours, string reason)
        {
            var muteReleaseTime = DateTime.Now.AddHours(hours);

            PlayerData data;

            if (_playerData.TryGetValue(playerKey, out data))
            {
                data.info.muteReleaseTime = muteReleaseTime;
            }

            var pk = new PlayerKey(playerKey);

            // Parameter order is sid, pid, then the release time as @p2, matching the SQL.
            Game.DatabaseMysql.ExecuteSQLAsync("update `t_player` set `muteReleaseTime`=@p2 where `sid`=@p0 and `pid`=@p1;",
                pk.sid,
                pk.pid,
                muteReleaseTime);
        }

        //release mute
        public void ReleaseMute(Session session, long playerKey)
        {
            var muteReleaseTime = DateTime.Now;

            PlayerData data;

            if (_playerData.TryGetValue(playerKey, out data))
            {
                data.info.muteReleaseTime = muteReleaseTime;
            }

            var pk = new PlayerKey(playerKey);

            Game.DatabaseMysql.ExecuteSQLAsync("update `t_player` set `muteReleaseTime`=@p2 where `sid`=@p0 and `pid`=@p1;",
                pk.sid,
                pk.pid,
                muteReleaseTime);
        }

        //查询邮件信息
        public Task<List<MailItem>> QueryPlayerMails(Session session, long playerKey, int days)
        {
            var pk = new PlayerKey(playerKey);
            var sql = "select * from t_player_mails where sid=@p0 and pid=@p1 and DATEDIFF(now(),`time`)<=@p2;";

            return Game.DatabaseMysql.QueryObjectsAsync<MailItem>(sql, pk.sid, pk.pid, days);
        }
        //发送邮件
        public Task SendPlayerMail(Session session, long playerKey, string sender, string title, string detail, string items)
        {
            var pk = new PlayerKey(playerKey);
            var sql = "insert into t_player_mails(sid,pid,sender,title,detail,items,time) values(@p0,@p1,@p2,@p3,@p4,@p5,now());";
            return Game.DatabaseMysql.ExecuteSQLAsync(sql, pk.sid, pk.pid, sender, title, detail, items);
        }
        //清除领取的附件
        public Task<int> ClearPlayerMailAttachments(Session session, int id)
        {
            // Clears a mail's attachments by setting items to an empty string.
            var sql = "update t_player_mails set items=@p1 where id=@p0;";
            return Game.DatabaseMysql.ExecuteNonQueryAsync(sql, id, "");
        }

        //删除邮件 
        public Task DeletePlayerMail(Session session, long playerKey, int id)
        {
            var sql = "delete from t_player_mails where id=@p0;";
            return Game.DatabaseMysql.ExecuteSQLAsync(sql, id);
        }

        //检查角色名字是否存在
        public bool CheckSameName(Session session, int sid, string name)
        {
            // Returns true when the name is free. The sets of names ignore case, so a stored name
            // matches the lower-cased input whatever its case.
            name = name.ToLower();

            HashSet<string> names;

            // A server with no known names has no conflicts, so any name is free there.
            if (_allNames.TryGetValue(sid, out names))
                return !names.Contains(name);
            else
                return true;
        }
        public Task<List<PlayerInfoData>> AllPlayerData(Session session, int sid)
        {
            var sql = "select * from t_player where sid=@p0;";
            return Game.DatabaseMysql.QueryObjectsAsync<PlayerInfoData>(sql, sid);
        }

        public Task<List<PlayerRankData>> LoadPlayerRankData(Session session, int sid)
        {
            return Game.DatabaseMysql.QueryObjectsAsync<PlayerRankData>("select * from t_player_ranks where sid=@p0;", sid);
        }

        /// <summary>
        /// Sets the v column named by type, for example type 2 sets v2. The row is inserted when
        /// the player has none and updated otherwise.
        /// </summary>
        public async Task CreatePlayerRank(Session session, int sid, int pid, int type, int value)
        {
            var ranks = await Game.DatabaseMysql.QueryObjectsAsync<PlayerRankData>("select * from t_player_ranks where sid=@p0 and pid=@p1;", sid, pid);

            if (ranks.Count == 0)
                await Game.DatabaseMysql.ExecuteSQLAsync($"insert into t_player_ranks set sid=@p0,pid=@p1,v{type}=@p2;", sid, pid, value);
            else
                await Game.DatabaseMysql.ExecuteSQLAsync($"update t_player_ranks set v{type}=@p2 where sid=@p0 and pid=@p1;", sid, pid, value);            
        }

        public async Task UpdatePlayerRankItemValue(Session session, int sid, int pid, int type, int value)
        {
            // Does the same as CreatePlayerRank in one statement, using the table's duplicate key
            // to update the existing row.
            var sql = $"insert into t_player_ranks(sid,pid,v{type}) values(@p0,@p1,@p2) on duplicate key update v{type}=@p2;";

            await Game.DatabaseMysql.ExecuteSQLAsync(sql, sid, pid, value);
        }
        
        public async Task<OrderItem> QueryRechargeOrder(Session session, int sid, int pid, string orderid)
        {
            // Only unhandled orders with a positive amount match; the first row found is returned.
            var orders = await Game.DatabaseMysql.QueryObjectsAsync<OrderItem>("select * from t_player_recharge where sid=@p0 and pid=@p1 and orderid=@p2 and state=@p3 and money>0;", sid, pid, orderid, (int)RechargeOrderState.UNHANDLE);
            if (orders.Count == 0)
                return null;
            else                
                return orders[0];
        }
        public Task<List<OrderItem>> QueryRechargeOrders(Session session, int sid, int pid)
        {
            return Game.DatabaseMysql.QueryObjectsAsync<OrderItem>("select * from t_player_recharge where sid=@p0 and pid=@p1 and state=@p2 and money>0;", sid,pid, (int)RechargeOrderState.UNHANDLE);
        }
        public async Task UpdateRechargeOrderState(Session session, int id, int state)
        {
            await Game.DatabaseMysql.ExecuteSQLAsync("update t_player_recharge set state=@p1 where id=@p0;", id, state);
        }

        public Task<List<EventItemData>> LoadActivities(Session session, EventState state, int sid, DateTime now, bool running = true)
        {
            var sb = new StringBuilder("select * FROM t_activities WHERE state = @p0 ");

            // The bounds are strict: at exactly start, an activity is neither running (start<now
            // fails) nor outside its window (start>now and end<now both fail), so neither query
            // returns it.
            if (running)
                sb.Append("AND start<@p1 AND end>@p1 and sid=@p2;");
            else
                sb.Append("AND (start>@p1 OR end<@p1) and sid=@p2;");

            return Game.DatabaseMysql.QueryObjectsAsync<EventItemData>(sb.ToString(), (int)state, now, sid);
        }

        public async Task HandleActivities(Session session, EventState set, int eventId)
        {
            await Game.DatabaseMysql.ExecuteSQLAsync("UPDATE t_activities SET state=@p0 WHERE id=@p1", set, eventId);
        }

        public async Task RestorePoint(Session session, Dictionary<string, string> data, PlayerInfoData info, long pk)
        {
            // Loads the player into the cache first, because UpdatePlayerData ignores players it
            // cannot find there.
            await LoadPlayer(pk);
            UpdatePlayerData(pk, info, data);
        }

        public void SendThroneReward()
        {
            SendDailyThroneReward();
            Log.Info("发送每日王座奖励成功!");
        }
        #endregion

        /// <summary>
        /// opLogFile stays null until WriteLog is called, and OperationLog writes no files while it
        /// is null.
        /// </summary>
        string opLogFolder;
        string opLogFile;

        /// <summary>
        /// Set by Launch or LaunchCrossServer; its client list is used for throne mail
        /// notifications and the profile report.
        /// </summary>
        public TcpServiceHolder _holder;
    }
}
