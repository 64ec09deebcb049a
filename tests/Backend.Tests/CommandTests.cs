namespace Backend.Tests;

/// <summary>Operator commands typed on the program's standard input (ICmdLine).</summary>
[Collection("world")]
public class CommandTests(World world)
{
    [Fact]
    public void LaunchRegistersWithTheManagerAndServes()
    {
        world.Manager.WaitFor("Register PokemonDataStorageService session s1");
        world.Manager.WaitFor($"UpdateCustumInfo PokemonDataStorageService {{\"IP\":\"127.0.0.1\",\"Port\":{world.MainPort}}}");
        world.Manager.WaitFor("UpdateStatus PokemonDataStorageService READY");
        using var c = new Client(world.MainPort);
        // Of the seeded sid 90 players, pid 1 was active now, pid 2 three days ago and pid 3
        // never, and only pid 1 is expected back.
        c.Call("LoadActivePlayers", 90);
        Assert.Equal(new[] { 1 }, c.Notice("OnLoadActivePlayers")[0].Select(p => (int)p["id"]["pid"]));
    }

    [Fact]
    public void ProfileAndFlushLoopRunEveryMinute()
    {
        using var c = new Client(world.MainPort);
        c.Call("CreatePlayer", Db.Key(22, 1), new { name = "Waiter", money = 1 }, new { units = "" });
        c.Call("UpdatePlayerData", Db.Key(22, 1), new { name = "Waiter", money = 2 }, null);
        // Profile lines are searched only from this mark on. The 90-second wait is longer than the
        // minute the test's name gives for the loop.
        var mark = world.Main.Mark;
        world.Main.Run("PrintProfile");
        c.Call("CheckSameName", 1, "x");
        world.Main.WaitFor("性能数据分析", mark, 90);
        world.Main.WaitFor("context:", mark);
        world.Main.WaitFor("messages", mark);
        world.Main.WaitFor("CheckSameName:", mark);
        // This is typed without waiting for its output. The check below polls up to 20 seconds for
        // the money written by UpdatePlayerData.
        world.Main.Type("PrintProfile");
        Db.Until("2", "SELECT money FROM t_player WHERE sid=22");
    }

    [Fact]
    public void LogLevelsAreShownAndHidden()
    {
        var p = world.Main;
        using var c = new Client(world.MainPort);
        var pvp = new { sid = 19, pid = 1, rank = 1, score = 1 };
        // The first call creates the row, so the second takes the already-created path, which logs
        // the debug line.
        c.Call("CreatePokemonPetPvPInfo", pvp);
        p.Run("DebugEnable true");
        c.Call("CreatePokemonPetPvPInfo", pvp);
        // Starting one line before the current mark also catches a debug line kept just before the
        // call's answer came back.
        p.WaitFor("[DEBUG] CreatePokemonPetPvPInfo:has created,sid:19", p.Mark - 1);
        p.Run("DebugEnable false");
        // Lines from here on are checked at the end for any [DEBUG] output after debugging was
        // turned off.
        var mark = p.Mark;
        c.Call("CreatePokemonPetPvPInfo", pvp);
        Assert.Contains(p.Run("SetLogShow WARNING false"), l => l.Contains("修改日志状态成功:WARNING type:False"));
        // With WARNING hidden, the unknown-command line is expected to stay out of the output,
        // unlike in AWrongCommandIsRefusedAndTheNextRuns.
        Assert.DoesNotContain(p.Run("nope"), l => l.Contains("unknown command"));
        p.Run("SetLogShow WARNING true");
        Assert.Contains(p.Run("SetLogShow LOUD true"), l => l.Contains("[WARNING] 不存在的log等级:LOUD"));
        Assert.DoesNotContain(p.Lines(mark), l => l.Contains("[DEBUG]"));
    }

    [Fact]
    public void AWrongCommandIsRefusedAndTheNextRuns()
    {
        // Each Run returns only after the program echoes the SetLogShow typed behind the command.
        // Getting lines back therefore also shows that a refused command leaves the next one
        // running.
        Assert.Contains(world.Main.Run("SaveCrossServerThrone seven"), l => l.Contains("usage: SaveCrossServerThrone cid:Int32"));
        Assert.Contains(world.Main.Run("DebugEnable"), l => l.Contains("usage: DebugEnable enable:Boolean"));
        Assert.Contains(world.Main.Run("Nope 1"), l => l.Contains("unknown command Nope"));
    }

    [Fact]
    public void OperationLogFileIsMovedIntoTheFolderAtOneMebibyte()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        world.Main.Run($"WriteLog \"{dir}\"");
        using var c = new Client(world.MainPort);
        // The loop makes up to 18 calls of 60000 characters each and stops once a file shows up.
        // After 17 calls that is 1,020,000 characters, below 1,048,576; after 18 it is 1,080,000,
        // past it. The detail text alone therefore crosses one mebibyte by the last call.
        for (int i = 0; i < 18 && Directory.GetFiles(dir).Length == 0; ++i)
            c.Call("OperationLog", Db.Key(20, 1), "big", new string('x', 60000), "r", DateTime.Now);
        Assert.Contains("operation:\"big\"", File.ReadAllText(Assert.Single(Directory.GetFiles(dir))));
        world.Main.Run("save");
    }

    [Fact]
    public void EndOfInputWritesTheFinalFlushAndEnds()
    {
        // A separate storage process is used, so ending its input leaves the shared World's
        // programs running.
        var (p, port) = world.Start($"Launch \"{Db.Conn}\"");
        using (p)
        {
            using (var c = new Client(port))
            {
                c.Call("CreatePlayer", Db.Key(21, 1), new { name = "Last", money = 1 }, new { units = "" });
                c.Call("UpdatePlayerData", Db.Key(21, 1), new { name = "Last", money = 9 }, null);
            }
            // End closes standard input and expects an exit within 60 seconds. The money is then
            // read once without polling, so it must already be written when the process ends.
            Assert.True(p.End());
            Assert.Contains(p.Lines(), l => l.Contains("service exit"));
            Assert.Equal("9", Db.Scalar("SELECT money FROM t_player WHERE sid=21"));
        }
    }
}
