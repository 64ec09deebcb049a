/*
 * Drives the storage service the way a game server would: each test opens a Client on the world's
 * main port, calls remote methods by name, then checks the answers, pushed notices, the main
 * process's output lines and the table rows. All tests share the "world" collection fixture and
 * its database. Distinct sid values, or distinct pids where a sid is shared, keep their rows
 * apart. Several tests seed rows with plain SQL before connecting, so the service must read them
 * from the database. Changes the service holds back are pushed out by running "save" on the main
 * process before the tables are checked.
 */
namespace Backend.Tests;

/// <summary>Calls from game servers to the storage service (IDataStorageImpl).</summary>
[Collection("world")]
public class StorageTests(World world)
{
    static long K(int sid, int pid) => Db.Key(sid, pid);
    /// <summary>
    /// Builds the six-field extra part of a player, with only units open to change;
    /// CreatePlayerWritesBothTables later expects the default "u" in t_player_storage.
    /// </summary>
    static object Extra(string units = "u") => new { units, battleProgress = "b", home = "h", newEquips = "n", team = "t", throne = "th" };

    Client Connect() => new(world.MainPort);

    /// <summary>
    /// Creates a player with the standard extra and ties the step to the matching t_player_storage
    /// row, through a COUNT over that sid and pid expected to reach "1", so the next step can rely
    /// on that row.
    /// </summary>
    static void Create(Client c, int sid, int pid, string name, int money = 0)
    {
        c.Call("CreatePlayer", K(sid, pid), new { name, money, lastActive = DateTime.Now }, Extra());
        Db.Until("1", "SELECT COUNT(*) FROM t_player_storage WHERE sid=@p0 AND pid=@p1", sid, pid);
    }

    [Fact]
    public void RegisterNamesTheGameServer()
    {
        using var c = Connect();
        // Registers under a service name and secret; the main process's output is then expected to
        // name the service as registered.
        c.Call("Register", "game-g1", "secret");
        world.Main.WaitFor("service game-g1 registered.");
    }

    [Fact]
    public void CreatePlayerWritesBothTables()
    {
        using var c = Connect();
        Create(c, 2, 1, "Creator", 7);
        Db.Until("Creator 7", "SELECT CONCAT(name,' ',money) FROM t_player WHERE sid=2 AND pid=1");
        Db.Until("u", "SELECT units FROM t_player_storage WHERE sid=2 AND pid=1");
        // A second create for the same key is answered with code -2 and an "already exist" error
        // rather than overwriting the player.
        var again = c.Answer("CreatePlayer", K(2, 1), new { name = "Again" }, Extra());
        Assert.Equal("-2 player already exist!", $"{again["code"]} {again["error"]}");
        // An extra object with an unknown field is refused with an error naming that field, and
        // the next line shows the refused create left pid 2 with an empty extra.
        Assert.Contains("colour", (string)c.Answer("CreatePlayer", K(2, 2), new { name = "Broken" }, new { colour = "red" })["error"]);
        Assert.Empty(c.Call("QueryPlayer", K(2, 2), null)["extra"]);
        // An empty extra object is still accepted and still writes a storage row.
        c.Call("CreatePlayer", K(2, 3), new { name = "Plain" }, new { });
        Db.Until("1", "SELECT COUNT(*) FROM t_player_storage WHERE sid=2 AND pid=3");
    }

    [Fact]
    public void PlayersAreReadFromCacheThenDatabase()
    {
        // Both rows exist only in the database at this point, so LoadPlayer has to read them from
        // there.
        Db.Exec("INSERT INTO t_player(sid,pid,name,level) VALUES(3,1,'Stored',4)");
        Db.Exec("INSERT INTO t_player_storage(sid,pid,units) VALUES(3,1,'su')");
        using var c = Connect();
        var loaded = c.Call("LoadPlayer", K(3, 1));
        Assert.Equal(4, (int)loaded["info"]["level"]);
        Assert.Equal("su", (string)loaded["extra"]["units"]);
        // The home column was never set in the seeded row and comes back as an empty string.
        Assert.Equal("", (string)loaded["extra"]["home"]);
        Assert.Equal("Stored", (string)c.Call("QueryPlayer", K(3, 1), null)["info"]["name"]);
        // Of the two keys only (3,1) exists, so exactly one player comes back, and with a null
        // second argument its extra is null.
        var players = (JArray)c.Call("QueryPlayers", new[] { K(3, 1), K(3, 99) }, null);
        Assert.Equal(3, (int)Assert.Single(players)["id"]["sid"]);
        Assert.Equal(JTokenType.Null, players[0]["extra"].Type);
        // An unknown key loads as a JSON null, not as an error.
        Assert.Equal(JTokenType.Null, c.Call("LoadPlayer", K(3, 99)).Type);
    }

    [Fact]
    public void ChangesAreWrittenAtTheNextFlush()
    {
        // Player (4,2) exists only in the database, so RestorePoint has to work on a player that
        // was never created through the service.
        Db.Exec("INSERT INTO t_player(sid,pid,name,money) VALUES(4,2,'Restored',1)");
        Db.Exec("INSERT INTO t_player_storage(sid,pid,home) VALUES(4,2,'h')");
        using var c = Connect();
        Create(c, 4, 1, "Changer", 10);
        c.Call("UpdatePlayerData", K(4, 1), new { name = "Changer", money = 20 }, new { units = "u2" });
        // RestorePoint takes extra, info and key in that order, the reverse of UpdatePlayerData.
        c.Call("RestorePoint", new { home = "h2" }, new { name = "Restored", money = 30 }, K(4, 2));
        world.Main.Run("save");
        // After the save, money 20 and units "u2" from the update are expected together in the
        // joined row; the next line expects money 30 and home "h2" from RestorePoint.
        Db.Until("20 u2", "SELECT CONCAT(money,' ',units) FROM t_player p JOIN t_player_storage s USING(sid,pid) WHERE sid=4 AND pid=1");
        Db.Until("30 h2", "SELECT CONCAT(money,' ',home) FROM t_player p JOIN t_player_storage s USING(sid,pid) WHERE sid=4 AND pid=2");
    }

    [Fact]
    public void AnUpdateThatChangesNothingQueuesNothing()
    {
        using var c = Connect();
        Create(c, 4, 3, "Same", 10);
        // Loading and saving first brings the cached copy and the database into line, so the
        // update that follows sends back exactly what is already held.
        var player = c.Call("LoadPlayer", K(4, 3));
        world.Main.Run("save");
        // The mark limits the next waits to output written after this point, so messages from
        // earlier saves cannot satisfy them.
        var mark = world.Main.Mark;
        c.Call("UpdatePlayerData", K(4, 3), player["info"], player["extra"]);
        world.Main.Type("save");
        // Both messages show that the identical update changed nothing and queued no SQL for the
        // save.
        world.Main.WaitFor("info no change", mark);
        world.Main.WaitFor("none sql content", mark);
    }

    [Fact]
    public void ActivePlayersGoOutInBatchesOfAHundred()
    {
        using var c = Connect();
        // 150 players gives one full batch of 100 and a remainder of 50.
        for (int pid = 1; pid <= 150; ++pid)
            Create(c, 5, pid, "p" + pid);
        c.Call("LoadActivePlayers", 5);
        Assert.Equal(100, ((JArray)c.Notice("OnLoadActivePlayers")[0]).Count);
        Assert.Equal(50, ((JArray)c.Notice("OnLoadActivePlayers")[0]).Count);
        // No third notice may follow the two batches.
        Assert.True(c.Quiet());
    }

    [Fact]
    public void ANameIsTakenWhateverItsCase()
    {
        using var c = Connect();
        Create(c, 6, 1, "Alice");
        // False means the name is taken; the lower-case check shows case is ignored.
        Assert.False((bool)c.Call("CheckSameName", 6, "Alice"));
        Assert.False((bool)c.Call("CheckSameName", 6, "alice"));
        // "holder" on sid 90 is expected to be taken even though this test creates no player
        // there.
        Assert.False((bool)c.Call("CheckSameName", 90, "holder"));
        Assert.True((bool)c.Call("CheckSameName", 6, "Bob"));
    }

    [Fact]
    public void MailsAreSentReadClearedAndDeleted()
    {
        using var c = Connect();
        c.Call("SendMail", K(7, 1), "s", "t", "d", "items");
        c.Call("SendPlayerMail", K(7, 1), "s2", "t2", "d2", "items2");
        var mails = (JArray)c.Call("LoadPlayerMails", K(7, 1));
        // Both sending methods write to the same table, and the mails come back in sending order.
        Assert.Equal(new[] { "items", "items2" }, mails.Select(m => (string)m["items"]));
        Assert.Equal(2, ((JArray)c.Call("QueryPlayerMails", K(7, 1), 1)).Count);
        int first = (int)mails[0]["id"], second = (int)mails[1]["id"];
        // Clearing attachments answers 1 and leaves the items column as an empty string while the
        // mail remains.
        Assert.Equal(1, (int)c.Call("ClearPlayerMailAttachments", first));
        Assert.Equal("", Db.Scalar("SELECT items FROM t_player_mails WHERE id=@p0", first));
        c.Call("DeletePlayerMail", K(7, 1), first);
        Assert.Equal(new[] { "items2" }, Db.Column("SELECT items FROM t_player_mails WHERE sid=7"));
        c.Call("SendMail", K(7, 1), "s", "t", "d", "items3");
        // With false, only the mail whose id is given is deleted, so items3 survives.
        c.Call("DeleteMail", K(7, 1), second, false);
        Assert.Equal(new[] { "items3" }, Db.Column("SELECT items FROM t_player_mails WHERE sid=7"));
        c.Call("SendMail", K(7, 1), "s", "t", "d", "items4");
        // With true, the id 0 is given and every mail of the player goes, leaving none for sid 7.
        c.Call("DeleteMail", K(7, 1), 0, true);
        Assert.Empty(Db.Column("SELECT items FROM t_player_mails WHERE sid=7"));
    }

    [Fact]
    public void OperationLogsAreWrittenAtTheNextFlush()
    {
        using var c = Connect();
        c.Call("OperationLog", K(8, 1), "buy", "a", "r", DateTime.Now);
        world.Main.Run("save");
        // The log table name carries the current year and month, so the row is looked for in this
        // month's table.
        Db.Until("buy a r", $"SELECT CONCAT(operation,' ',args,' ',result) FROM t_operation_log_{DateTime.Now:yyyyMM} WHERE sid=8");
    }

    [Fact]
    public void SetAllPlayerExtSetsEveryPlayerOfTheServer()
    {
        // Player (9,2) has a storage row but no t_player row; the count of 2 below shows
        // SetAllPlayerExt reaches it too.
        Db.Exec("INSERT INTO t_player_storage(sid,pid,home) VALUES(9,2,'h')");
        using var c = Connect();
        Create(c, 9, 1, "Ext");
        c.Call("SetAllPlayerExt", 9, "home", "H");
        // The cached copy of a created player also shows the new value at once.
        Assert.Equal("H", (string)c.Call("LoadPlayer", K(9, 1))["extra"]["home"]);
        Db.Until("2", "SELECT COUNT(*) FROM t_player_storage WHERE sid=9 AND home='H'");
    }

    [Fact]
    public void PlunderMovesTheMoneyAndKeepsIt()
    {
        using var c = Connect();
        Create(c, 10, 1, "Robber", 1);
        Create(c, 10, 2, "Victim", 100);
        c.Call("Plunder", K(10, 1), 30, K(10, 2));
        // The notice carries the robber's data first and the amount second.
        var notice = c.Notice("OnPlunder");
        Assert.Equal("Robber 30", $"{notice[0]["info"]["name"]} {notice[1]}");
        world.Main.Run("save");
        // 100 minus the plundered 30 leaves 70 once saved.
        Db.Until("70", "SELECT money FROM t_player WHERE sid=10 AND pid=2");
    }

    [Fact]
    public void LogoutKeepsTheHistory()
    {
        using var c = Connect();
        Create(c, 11, 1, "Leaver");
        c.Call("PlayerLogout", K(11, 1));
        // Logging out keeps a history row whose data contains the player's name.
        Db.Until("1", "SELECT COUNT(*) FROM t_player_history WHERE sid=11 AND data LIKE '%Leaver%'");
    }

    [Fact]
    public void MuteAndReleaseSetTheReleaseTime()
    {
        using var c = Connect();
        Create(c, 12, 1, "Talker");
        // Muting with 2 and a reason is expected to set a release time more than an hour ahead, in
        // the table and in the loaded info alike.
        c.Call("Mute", K(12, 1), 2, "spam");
        Db.Until("1", "SELECT muteReleaseTime > NOW() + INTERVAL 1 HOUR FROM t_player WHERE sid=12");
        Assert.True((DateTime)c.Call("LoadPlayer", K(12, 1))["info"]["muteReleaseTime"] > DateTime.Now.AddHours(1));
        // Releasing sets the release time to now or earlier.
        c.Call("ReleaseMute", K(12, 1));
        Db.Until("1", "SELECT muteReleaseTime <= NOW() FROM t_player WHERE sid=12");
    }

    [Fact]
    public void AllPlayerDataMapsNullColumnsToDefaults()
    {
        Db.Exec("INSERT INTO t_player(sid,pid,name,money) VALUES(13,1,'Full',5),(13,2,NULL,NULL)");
        using var c = Connect();
        var players = (JArray)c.Call("AllPlayerData", 13);
        // A NULL name stays null while a NULL money comes back as 0.
        Assert.Equal(new[] { "Full", null }, players.Select(p => (string)p["name"]));
        Assert.Equal(new[] { 5, 0 }, players.Select(p => (int)p["money"]));
    }

    [Fact]
    public void RankValuesAreCreatedAndUpdated()
    {
        Db.Exec("INSERT INTO t_player(sid,pid,name) VALUES(14,1,'r1'),(14,2,'r2')");
        using var c = Connect();
        c.Call("CreatePlayerRank", 14, 1, 2, 50);
        // A second create with the same sid, pid and slot overwrites, so v2 ends at 60, not 50.
        c.Call("CreatePlayerRank", 14, 1, 2, 60);
        c.Call("UpdatePlayerRankItemValue", 14, 1, 3, 7);
        // Only pid 1 has a rank row at this point, even though both players exist.
        var rank = Assert.Single((JArray)c.Call("LoadPlayerRankData", 14));
        Assert.Equal(new[] { 0, 60, 7, 0 }, new[] { "v1", "v2", "v3", "v4" }.Select(v => (int)rank[v]));
        c.Call("CreatePlayerRankData", K(14, 2), 1, 5, 0, 0);
        c.Call("UpdatePlayerRankValue", K(14, 2), 4, 9);
        // The row created with 1, 5, 0, 0 ends as "5 0 0 9" after the value update with 4 and 9.
        Assert.Equal("5 0 0 9", Db.Scalar("SELECT CONCAT_WS(' ',v1,v2,v3,v4) FROM t_player_ranks WHERE sid=14 AND pid=2"));
        Assert.Equal(2, ((JArray)c.Call("LoadPlayerRankDatas", 14, 0, 10)).Count);
    }

    [Fact]
    public void RechargeOrdersAreFoundNotifiedAndHandled()
    {
        Db.Exec("INSERT INTO t_player_recharge(sid,pid,platform,orderid,money) VALUES(15,1,1,'o1',6),(15,1,1,'o2',8)");
        using var c = Connect();
        var order = c.Call("QueryRechargeOrder", 15, 1, "o1");
        Assert.Equal(6, (int)order["money"]);
        Assert.Equal(2, ((JArray)c.Call("QueryRechargeOrders", 15, 1)).Count);
        Assert.Equal("o2", (string)c.Call("QueryPlayerRechargeOrder", 15, 1, 1, "o2")["orderid"]);
        Assert.Equal(2, ((JArray)c.Call("QueryPlayerRechargeOrders", 15, 1)).Count);
        c.Call("LoadRechargeOrdersIn", new[] { 15 });
        Assert.Equal(2, ((JArray)c.Notice("OnPlayerRecharge")[0]).Count);
        c.Call("LoadRechargeOrders");
        Assert.Contains(c.Notice("OnPlayerRecharge")[0], o => (string)o["orderid"] == "o1");
        // The second order's id is taken as the first's plus one, as the two rows were inserted
        // together; after both are handled, neither order is returned by the queries below.
        c.Call("UpdateRechargeOrderState", (int)order["id"], 1);
        c.Call("UpdateRechargeState", (int)order["id"] + 1);
        Assert.Empty((JArray)c.Call("QueryRechargeOrders", 15, 1));
        Assert.Equal(JTokenType.Null, c.Call("QueryPlayerRechargeOrder", 15, 1, 1, "o2").Type);
    }

    [Fact]
    public void ActivitiesMoveThroughTheirStates()
    {
        // For sid 16, the first row is current with state 0 and the second has ended with state 1;
        // the sid 17 row is current with state 0.
        Db.Exec("INSERT INTO t_activities(sid,state,start,end) VALUES(16,0,NOW()-INTERVAL 1 DAY,NOW()+INTERVAL 1 DAY),(16,1,NOW()-INTERVAL 2 DAY,NOW()-INTERVAL 1 DAY),(17,0,NOW()-INTERVAL 1 DAY,NOW()+INTERVAL 1 DAY)");
        var ids = Db.Column("SELECT id FROM t_activities WHERE sid=16 ORDER BY id").Select(int.Parse).ToArray();
        using var c = Connect();
        c.Call("LoadActivities", 16);
        var notice = c.Notice("OnActivities");
        // The first list of the notice holds only the current activity; the third holds the ended
        // one.
        Assert.Equal(ids[0], (int)Assert.Single(notice[0])["id"]);
        Assert.Equal("0", Db.Scalar("SELECT state FROM t_activities WHERE sid=17")); // another server's
        Assert.Contains(notice[2], a => (int)a["id"] == ids[1]);
        // Loading moved the current activity from state 0 to 1 and the ended one from 1 to 2.
        Assert.Equal(new[] { "1", "2" }, Db.Column("SELECT state FROM t_activities WHERE sid=16 ORDER BY id"));
        // Filtering by state 1 finds the current activity, and filtering by state 2 with false
        // finds the ended one.
        Assert.Equal(ids[0], (int)Assert.Single((JArray)c.Call("LoadActivities", 1, 16, DateTime.Now))["id"]);
        Assert.Equal(ids[1], (int)Assert.Single((JArray)c.Call("LoadActivities", 2, 16, DateTime.Now, false))["id"]);
        // Handling with state 2 moves the current activity to state 2 as well.
        c.Call("HandleActivities", 2, ids[0]);
        Assert.Equal(new[] { "2", "2" }, Db.Column("SELECT state FROM t_activities WHERE sid=16 ORDER BY id"));
        Db.Exec("INSERT INTO t_activities(sid,state,start,end) VALUES(16,0,NOW()-INTERVAL 1 DAY,NOW()+INTERVAL 1 DAY),(17,1,NOW()-INTERVAL 1 DAY,NOW()+INTERVAL 1 DAY)");
        // Only sid 16 is asked for, so the first list holds just the newly inserted row.
        c.Call("LoadActivitiesIn", new[] { 16 });
        notice = c.Notice("OnActivities");
        Assert.Single(notice[0]);
        Assert.Empty(notice[1]); // sid 17's
        // ClearActivityData runs the SQL text it is given.
        c.Call("ClearActivityData", "DELETE FROM t_activities WHERE sid IN(16,17)");
        Assert.Empty(Db.Column("SELECT id FROM t_activities WHERE sid=16"));
    }

    [Fact]
    public void LoginAndResetAreAnswered()
    {
        using var c = Connect();
        // Login and reset for a player that was never created both answer with a JSON null.
        Assert.Equal(JTokenType.Null, c.Call("PlayerLogin", K(17, 1)).Type);
        Assert.Equal(JTokenType.Null, c.Call("ResetPlayer", K(17, 1)).Type);
    }

    [Fact]
    public void AFailedCallIsAnsweredAndTheConnectionGoesOn()
    {
        using var c = Connect();
        // An unknown method, an argument that is not a key, and a plunder between players that do
        // not exist each get an error answer.
        Assert.Equal("unknown method Nope", (string)c.Answer("Nope")["error"]);
        Assert.NotNull(c.Answer("LoadPlayer", "not a key")["error"]);
        Assert.NotNull(c.Answer("Plunder", K(18, 1), 5, K(18, 2))["error"]);
        // After the errors, the same connection still answers normal calls.
        Assert.True((bool)c.Call("CheckSameName", 18, "free"));
    }
}
