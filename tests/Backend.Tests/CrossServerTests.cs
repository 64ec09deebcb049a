/*
 * Checks the cross-server program's calls and operator commands against the thrones and elf
 * contests that World seeds. Calls go through a Client on the cross port and commands through
 * Proc.Run on the cross process. Database state is read or changed with Db, using Db.Until where
 * the write comes later. The tests share one World, so changes made to cid 7, such as a new seat
 * home, stay for the tests that follow.
 */
namespace Backend.Tests;

/// <summary>
/// The cross-server service: thrones (cid 7, tid 1, rank 1 held by player 90/1, rank 2 empty) and elf
/// contests from the cross database, players from the database that gm_game_server names for sid 90.
/// </summary>
[Collection("world")]
public class CrossServerTests(World world)
{
    static readonly long Holder = Db.Key(90, 1);

    Client Connect() => new(world.CrossPort);

    /// <summary>
    /// Single throws unless exactly one seat of tid 1 has that rank, so a missing or doubled seat
    /// fails the test.
    /// </summary>
    static JToken Seat(JToken thrones, int rank) => thrones.Single(t => (int)t["tid"] == 1 && (int)t["rank"] == rank);

    [Fact]
    public void LaunchCrossServerLoadsThronesWithTheirHolders()
    {
        // Two READY lines are expected, one for each program World launches: the storage service
        // and the cross-server service.
        Assert.Equal(2, world.Manager.Lines().Count(l => l.Contains("UpdateStatus PokemonDataStorageService READY")));
        using var c = Connect();
        var thrones = c.Call("GetThrone", 7);
        Assert.Equal("Holder", (string)Seat(thrones, 1)["info"]["name"]);
        // 'th' is the last text column of the seeded storage row for 90/1. Rank 2's key 0/0 names
        // no player, so its info is null.
        Assert.Equal("th", (string)Seat(thrones, 1)["throne"]);
        Assert.Equal(JTokenType.Null, Seat(thrones, 2)["info"].Type);
    }

    [Fact]
    public void SaveWritesTheThrones()
    {
        using var c = Connect();
        // These are seats for cid 8, with an empty second list and no notification. After save,
        // the row for sid 8 holds only each seat's rank and key.
        c.Call("UpdateThrone", 8, "g", new[] { new { tid = 1, rank = 1, id = new { sid = 90, pid = 1 } } }, new object[0], false);
        world.Cross.Run("save");
        Db.Until("[{\"rank\":1,\"key\":{\"sid\":90,\"pid\":1}}]", "SELECT throneExt FROM t_throne WHERE sid=8 AND tid=1");
    }

    [Fact]
    public void SaveCrossServerThroneWritesThatServerOnly()
    {
        var saved = Db.Scalar("SELECT throneExt FROM t_throne WHERE sid=7");
        // The row is blanked first, so only a write by the command can bring the saved JSON back.
        // Cid 555 has no thrones and is refused.
        Db.Exec("UPDATE t_throne SET throneExt='[]' WHERE sid=7");
        Assert.Contains(world.Cross.Run("SaveCrossServerThrone 555"), l => l.Contains("SaveCrossServerThrone failed"));
        world.Cross.Run("SaveCrossServerThrone 7");
        Db.Until(saved, "SELECT throneExt FROM t_throne WHERE sid=7");
    }

    [Fact]
    public void LoadWandDataReadsTheThronesAgain()
    {
        Db.Exec("INSERT INTO t_throne VALUES(9,1,'[{\"rank\":1,\"key\":{\"sid\":90,\"pid\":1}},{\"rank\":2,\"key\":{\"sid\":90,\"pid\":3}}]')");
        world.Cross.Run("LoadWandData");
        using var c = Connect();
        var watch = System.Diagnostics.Stopwatch.StartNew();
        while (c.Call("GetThrone", 9).Type == JTokenType.Null && watch.Elapsed.TotalSeconds < 10) Thread.Sleep(100);
        Assert.Equal("Holder", (string)Seat(c.Call("GetThrone", 9), 1)["info"]["name"]);
        Assert.Equal("Bare", (string)Seat(c.Call("GetThrone", 9), 2)["info"]["name"]); // no storage row
        // Reloading leaves cid 7 at its two seats.
        Assert.Equal(2, ((JArray)c.Call("GetThrone", 7)).Count);
    }

    [Fact]
    public void ThroneRewardIsMailedToHoldersAndTaken()
    {
        using var c = Connect();
        // The reward list for cid 7 goes in as the fourth argument, with no seat list.
        c.Call("UpdateThrone", 7, "g", null, new[] { new { sid = 1, tid = 1, throneExt = "gold" } }, false);
        world.Cross.Run("SendThroneReward");
        Assert.Equal(0, (int)c.Notice("OnNewMail")[0]);
        // The mail goes to sid 90, pid 1, the holder seeded in cid 7's rank 1 seat.
        Assert.Contains(c.Call("GetMails", 90), m => (string)m["items"] == "gold" && (int)m["pid"] == 1);
        c.Call("RemoveMails", 90);
        Assert.Empty((JArray)c.Call("GetMails", 90));
    }

    [Fact]
    public void ChatReachesEveryGameServerAndIsKept()
    {
        using var c = Connect();
        using var other = Connect();
        // A finished call on the second connection also shows that the service is reading from it
        // before the message is sent.
        Assert.Empty((JArray)other.Call("GetAllMessage", 3));
        var msg = new { sender = new { id = new { sid = 90, pid = 1 } }, content = "hi" };
        c.Call("AddCacheMessage", msg, 3);
        Assert.Equal("hi", (string)other.Notice("OnSeverChat")[0]["content"]);
        // Only one message is kept under 3, so no other test adds messages there.
        Assert.Equal("hi", (string)Assert.Single((JArray)c.Call("GetAllMessage", 3))["content"]);
    }

    [Fact]
    public void UpdateThroneChangesASeatAndNotifies()
    {
        using var c = Connect();
        c.Call("UpdateThrone", 7, "g1", new[] { new { tid = 1, rank = 1, id = new { sid = 90, pid = 1 }, home = "castle" } }, null, true);
        // With the last argument true, the change is announced with the group name passed as the
        // second argument.
        Assert.Equal("g1", (string)c.Notice("OnThroneChangeNotify")[0]);
        Assert.Equal("castle", (string)Seat(c.Call("GetThrone", 7), 1)["home"]);
    }

    [Fact]
    public void ElfContestsAreLoadedUpdatedAndSaved()
    {
        using var c = Connect();
        // Of cid 7's two seeded rows, the one for 90/999, who has no t_player row, is expected to
        // be left out.
        var elf = Assert.Single((JArray)c.Call("GetCrossServerElfContest", 7));
        Assert.Equal("1 5 Holder", $"{elf["pid"]} {elf["integral"]} {elf["info"]["name"]}");
        Assert.Equal("Bare", (string)Assert.Single((JArray)c.Call("GetCrossServerElfContest", 8))["info"]["name"]);
        c.Call("UpdateElfContest", 7, new { sid = 90, pid = 1, integral = 9, winCount = 3, ElfExtra = new { } }, "g", true);
        Assert.Equal(7, (int)c.Notice("OnElfContestChangeNotify")[0]);
        Db.Until("9 3", "SELECT CONCAT(integral,' ',winCount) FROM t_cs_elfContest WHERE cid=7 AND pid=1");
        // Once the update has reached the database, the row is zeroed so that save must write the
        // kept values back.
        Db.Exec("UPDATE t_cs_elfContest SET integral=0 WHERE cid=7 AND pid=1");
        world.Cross.Run("save");
        Db.Until("9 3", "SELECT CONCAT(integral,' ',winCount) FROM t_cs_elfContest WHERE cid=7 AND pid=1");
    }

    [Fact]
    public void PlayersOfOtherServersAreReadFromTheirDatabase()
    {
        using var c = Connect();
        Assert.Equal("Holder", (string)c.Call("QueryCrossServerPlayerData", Holder)["info"]["name"]);
        // Sid 91 has no gm_game_server row, so no database is known for it and the answer is null.
        Assert.Equal(JTokenType.Null, c.Call("QueryCrossServerPlayerData", Db.Key(91, 1)).Type);
    }
}
