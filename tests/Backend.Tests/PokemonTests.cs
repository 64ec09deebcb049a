/*
 * Exercises the storage service's game-facing calls through a Client on the main port. Tests keep
 * to their own sids, 101 to 109, so that rows in the shared database stay apart. Rows a call needs
 * to find are inserted directly with Db.Exec. The service's writes are checked with Db.Until or
 * read back through its own load calls.
 */
namespace Backend.Tests;

/// <summary>The game's own calls to the storage service (IPokemonDataStorageImpl).</summary>
[Collection("world")]
public class PokemonTests(World world)
{
    static long K(int sid, int pid) => Db.Key(sid, pid);

    Client Connect() => new(world.MainPort);

    [Theory]
    [InlineData("PvP", "t_player_pvp", 101)]
    [InlineData("PetPvP", "t_player_petpvp", 102)]
    public void PvpInfoIsCreatedReadUpdatedAndRanked(string kind, string table, int sid)
    {
        // The player row supplies the name shown in the rank list.
        Db.Exec("INSERT INTO t_player(sid,pid,name) VALUES(@p0,1,'Fighter')", sid);
        using var c = Connect();
        Assert.Equal(3, (int)c.Call($"CreatePokemon{kind}Info", new { sid, pid = 1, rank = 3, score = 10 }));
        // A second create for the same player still returns 3, and the score read next is still
        // 10. The existing record is kept rather than replaced by rank 4 and score 0.
        Assert.Equal(3, (int)c.Call($"CreatePokemon{kind}Info", new { sid, pid = 1, rank = 4, score = 0 }));
        Assert.Equal(10, (int)c.Call($"LoadPokemon{kind}Info", K(sid, 1))["score"]);
        c.Call($"UpdatePokemon{kind}Info", K(sid, 1), new { sid, pid = 1, rank = 2, score = 20 });
        Db.Until("2 20", $"SELECT CONCAT(rank,' ',score) FROM {table} WHERE sid=@p0", sid);
        // With 0 as the first argument, the two- and three-argument calls below still include this
        // sid's row.
        Assert.Single((JArray)c.Call($"LoadPokemon{kind}InfoData", sid, 0, 10));
        Assert.Contains(c.Call($"LoadPokemon{kind}RankList", 0, 100), p => (int)p["sid"] == sid);
        // The row shows the name from t_player and the score and rank from the update.
        var rank = Assert.Single((JArray)c.Call($"LoadPokemon{kind}RankList", sid, 0, 10));
        Assert.Equal("Fighter 20 2", $"{rank["name"]} {rank["value"]} {rank["rank"]}");
        Assert.Contains(c.Call($"LoadPokemon{kind}RankList", 0, 0, 100), p => (int)p["sid"] == sid);
        Assert.Contains(c.Call($"LoadPokemon{kind}InfoData", 0, 0, 100), p => (int)p["sid"] == sid);
    }

    [Fact]
    public void FightAndBattleLevelRankLists()
    {
        Db.Exec("INSERT INTO t_player(sid,pid,name,fight) VALUES(103,1,'Strong',77)");
        // The battle level list returns the storage ext, while the fight list takes t_player's
        // fight column.
        Db.Exec("INSERT INTO t_player_storage(sid,pid,ext) VALUES(103,1,'lv9')");
        using var c = Connect();
        Assert.Equal(77, (int)Assert.Single((JArray)c.Call("LoadPokemonFightRankList", 103, 0, 10))["value"]);
        Assert.Equal("lv9", (string)Assert.Single((JArray)c.Call("LoadPokemonBattleLvRankList", 103, 0, 10))["ext"]);
        Assert.Contains(c.Call("LoadPokemonFightRankList", 0, 0, 1000), p => (int)p["sid"] == 103);
        // Sids 0 and -1 still give lists that hold sid 103's row.
        Assert.Contains(c.Call("LoadPokemonBattleLvRankList", -1, 0, 1000), p => (int)p["sid"] == 103);
    }

    [Theory]
    [InlineData("Notice", "Notices")]
    [InlineData("Relation", "Relations")]
    public void FriendNoticesAndRelationsAreAddedLoadedAndDeleted(string one, string many)
    {
        // Both cases use sid 104, and each removes its own row before it ends.
        using var c = Connect();
        c.Call("AddFriend" + one, new { sid = 104, pid = 1, fsid = 104, fpid = 2 });
        Assert.Equal(2, (int)Assert.Single((JArray)c.Call("LoadFriend" + many, K(104, 1)))["fpid"]);
        c.Call("DeleteFriend" + one, K(104, 1), K(104, 2));
        Assert.Empty((JArray)c.Call("LoadFriend" + many, K(104, 1)));
    }

    [Fact]
    public void RecordsAndAssists()
    {
        // AssistFriend changes this activity row, so the row must exist first.
        Db.Exec("INSERT INTO t_player_activity(sid,pid) VALUES(105,1)");
        using var c = Connect();
        var record = new { type = 1, sid = 105, pid = 1, tsid = 105, tpid = 2 };
        for (int i = 0; i < 3; ++i)
            c.Call("AddRecord", record);
        var ids = ((JArray)c.Call("LoadRecords", K(105, 1), 1)).Select(r => (int)r["id"]).ToArray();
        Assert.Equal(3, ids.Length);
        c.Call("DeleteRecord", ids[0]);
        c.Call("DeleteRecords", new[] { ids[1] });
        Assert.Equal(ids[2], (int)Assert.Single((JArray)c.Call("LoadRecords", K(105, 1), 1))["id"]);
        // Removes the one record left, matched by player 105/1, target 105/2 and type 1, as it was
        // added.
        c.Call("DeleteAssistRecord", K(105, 1), K(105, 2), 1);
        Assert.Empty((JArray)c.Call("LoadRecords", K(105, 1), 1));
        c.Call("AssistFriend", K(105, 1), 5);
        // One assist, and the 5 friend points passed in.
        Assert.Equal("1 5", Db.Scalar("SELECT CONCAT(assists,' ',friendPoint) FROM t_player_activity WHERE sid=105"));
    }

    [Fact]
    public void GuildsAndTheirMembers()
    {
        using var c = Connect();
        int id = (int)c.Call("CreatePokemonGuild", new { sid = 106, name = "g" });
        // The returned id is the row's id.
        Assert.Equal(id.ToString(), Db.Scalar("SELECT id FROM t_guild WHERE sid=106"));
        c.Call("UpdatePokemonGuild", new { id, sid = 106, name = "g2" });
        // Zero for both paging arguments still returns the sid's guild row, as it returns both
        // members further down.
        Assert.Equal("g2", (string)Assert.Single((JArray)c.Call("LoadPokemonGuilds", 106, 0, 0))["name"]);
        c.Call("CreatePolemonGuildMember", new { sid = 106, pid = 1, guildId = id });
        // guildId 0 counts as no guild, as the no-guild list shows next.
        c.Call("CreatePolemonGuildMember", new { sid = 106, pid = 2, guildId = 0 });
        Assert.Equal(1, (int)Assert.Single((JArray)c.Call("LoadPokemonGuildMemberDatas", id, 0, 10))["pid"]);
        Assert.Equal(2, (int)Assert.Single((JArray)c.Call("LoadPokemonNoGuildMemberDatas", 106, 0, 10))["pid"]);
        c.Call("UpdatePokemonGuildMember", new { sid = 106, pid = 2, guildId = id });
        Assert.Equal(2, ((JArray)c.Call("LoadPokemonGuildMemberDatas", id, 0, 0)).Count);
        c.Call("DissovePokemonGuild", id);
        Assert.Empty((JArray)c.Call("LoadPokemonGuilds", 106, 0, 0));
        // Dissolving removes the guild and leaves both members listed as having no guild.
        Assert.Equal(2, ((JArray)c.Call("LoadPokemonNoGuildMemberDatas", 106, 0, 0)).Count);
    }

    [Fact]
    public void CDKeysAreFoundAndDeleted()
    {
        Db.Exec("INSERT INTO t_cd_key VALUES('abc')");
        using var c = Connect();
        // A found key comes back as an object with its code. After deletion the answer is null.
        Assert.Equal("abc", (string)c.Call("QueryCDKey", "abc")["code"]);
        c.Call("DeleteCDKey", "abc");
        Assert.Equal(JTokenType.Null, c.Call("QueryCDKey", "abc").Type);
    }

    [Fact]
    public void SystemNoticesAreSentAndMovedOn()
    {
        // One notice inside its time span in state 0, and one expired notice in state 2.
        Db.Exec("INSERT INTO t_system_notice(sid,beginTime,endTime,state,content) VALUES" +
            "(108,NOW()-INTERVAL 1 DAY,NOW()+INTERVAL 1 DAY,0,'now'),(108,NOW()-INTERVAL 2 DAY,NOW()-INTERVAL 1 DAY,2,'old')");
        using var c = Connect();
        c.Call("LoadSystemNoticesIn", new[] { 108 });
        Assert.Equal("now", (string)Assert.Single(c.Notice("OnSystemNotices")[0])["content"]);
        // Only the current notice is sent. Afterwards it is in state 2 and the expired one in
        // state 3, and ORDER BY content puts 'now' before 'old'.
        Assert.Equal(new[] { "2 now", "3 old" }, Db.Column("SELECT CONCAT(state,' ',content) FROM t_system_notice WHERE sid=108 ORDER BY content"));
    }

    [Fact]
    public void ServerWideEventRowsAreCreatedAndUpdated()
    {
        using var c = Connect();
        // A fixed time, so lastTime reads back as known text in the DATETIME form that CONCAT_WS
        // gives.
        var time = new DateTime(2026, 12, 13, 10, 0, 0);
        c.Call("CreatePokemonThroneData", 109, 1, "x");
        // Arguments map as sid, pid, level, pmid, fightValue, so 109, 1, 10, pm, 99 reads back as
        // 1 10 pm 99.
        c.Call("CreatePokemonLevelData", 109, 1, 10, "pm", 99);
        c.Call("CreatePokemonBeastData", 109, 1, "it", time, 2);
        c.Call("CreatePokemonElfTask", 109, 1, "e", time);
        c.Call("SaveWorldTreasure", new { sid = 109, id = 1, tid = 2, treasureitems = "t" });
        // t_throne is shared with the cross-server tests, which use cids 7 to 9, so sid 109 keeps
        // this row apart.
        Db.Until("x", "SELECT throneExt FROM t_throne WHERE sid=109");
        Db.Until("1 10 pm 99", "SELECT CONCAT_WS(' ',pid,level,pmid,fightValue) FROM t_bestlevel WHERE sid=109");
        Db.Until("1 it 2 2026-12-13 10:00:00", "SELECT CONCAT_WS(' ',week,item,taskWeek,lastTime) FROM t_beast_task WHERE sid=109");
        Db.Until("1 e", "SELECT CONCAT_WS(' ',taskID,pmids) FROM t_elf_task WHERE sid=109");
        Db.Until("1 2 t", "SELECT CONCAT_WS(' ',id,tid,treasureitems) FROM t_treasure WHERE sid=109");
        c.Call("UpdatePokemonThroneData", 109, 1, "y");
        // The update takes fightValue before pmid, so 2, 11, 100, pm2 reads back as 2 11 pm2 100.
        c.Call("UpdatePokemonLevelData", 109, 2, 11, 100, "pm2");
        // Week 3, item it2, lastTime one day later and taskWeek 4.
        c.Call("UpdatePokemonBeastData", 109, 3, "it2", time.AddDays(1), 4);
        c.Call("UpdatePokemonElfTask", 109, 1, "e2", time);
        Db.Until("y", "SELECT throneExt FROM t_throne WHERE sid=109");
        Db.Until("2 11 pm2 100", "SELECT CONCAT_WS(' ',pid,level,pmid,fightValue) FROM t_bestlevel WHERE sid=109");
        Db.Until("3 it2 4 2026-12-14 10:00:00", "SELECT CONCAT_WS(' ',week,item,taskWeek,lastTime) FROM t_beast_task WHERE sid=109");
        Db.Until("1 e2", "SELECT CONCAT_WS(' ',taskID,pmids) FROM t_elf_task WHERE sid=109");
    }
}
