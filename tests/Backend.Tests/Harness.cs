using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;

namespace Backend.Tests;

/// <summary>A program of this repository run as a process, its standard output kept a line each.</summary>
public sealed class Proc : IDisposable
{
    static readonly string Base = AppContext.BaseDirectory;
    /// <summary>
    /// Root is the output path up to tests/Backend.Tests. For /r/tests/Backend.Tests/bin/Debug/t/
    /// it is /r/, and the constructor adds dir plus the same bin/Debug/t/ tail, giving
    /// /r/src/bin/Debug/t/Backend.dll for the storage program.
    /// </summary>
    static readonly string Root = Base[..Base.IndexOf("tests/Backend.Tests")];
    readonly Process _p;
    readonly List<string> _lines = new();

    public Proc(string dir, string dll, string args = "")
    {
        var path = Path.Combine(Root, dir, Base[Base.IndexOf("bin/")..], dll);
        _p = Process.Start(new ProcessStartInfo("dotnet", $"\"{path}\" {args}")
        { RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = Path.GetTempPath() });
        // The handler runs on another thread, hence the lock. Null Data marks the end of the
        // stream.
        _p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
        _p.BeginOutputReadLine();
    }

    /// <summary>
    /// The count of lines so far, used as a start index so that searches skip output from before an
    /// action.
    /// </summary>
    public int Mark { get { lock (_lines) return _lines.Count; } }
    public string[] Lines(int from = 0) { lock (_lines) return _lines.Skip(from).ToArray(); }
    public void Type(string line) => _p.StandardInput.WriteLine(line);

    /// <summary>The first line from `from` on that holds text, waiting for it.</summary>
    public string WaitFor(string text, int from = 0, int seconds = 30)
    {
        // Each poll scans again from `from`, every 50 ms. On timeout the message carries the last
        // 30 lines seen.
        for (var watch = Stopwatch.StartNew(); watch.Elapsed.TotalSeconds < seconds; Thread.Sleep(50))
        {
            var line = Lines(from).FirstOrDefault(l => l.Contains(text));
            if (line != null) return line;
        }
        throw new Xunit.Sdk.XunitException($"no '{text}' in:\n" + string.Join("\n", Lines(from).TakeLast(30)));
    }

    /// <summary>Types a command, then one that logs a known line, and returns the lines between.</summary>
    public string[] Run(string command)
    {
        var mark = Mark;
        Type(command);
        // Every Run leaves INFO shown. The echo of this second line marks the end of the first
        // command's output, provided the program handles its input lines in order.
        Type("SetLogShow INFO true");
        WaitFor("SetLogShow: log:INFO type:True", mark);
        return Lines(mark);
    }

    public bool End(int seconds = 60)
    {
        // Closing standard input gives the program end of input. False means it was still running
        // after the timeout.
        _p.StandardInput.Close();
        if (!_p.WaitForExit(seconds * 1000)) return false;
        _p.WaitForExit(); // and the rest of its output
        return true;
    }

    /// <summary>
    /// Kills the whole process tree, and only if the process has not exited yet.
    /// </summary>
    public void Dispose() { if (!_p.HasExited) _p.Kill(true); }
}

/// <summary>A game server's connection: one JSON object a line.</summary>
public sealed class Client : IDisposable
{
    readonly TcpClient _tcp;
    readonly StreamWriter _out;
    /// <summary>
    /// The reader thread puts each line that has an id into answers and every other line into
    /// notices.
    /// </summary>
    readonly BlockingCollection<JObject> _answers = new(), _notices = new();
    int _id;

    public Client(int port)
    {
        _tcp = new TcpClient("127.0.0.1", port);
        _out = new StreamWriter(_tcp.GetStream()) { AutoFlush = true };
        var input = new StreamReader(_tcp.GetStream());
        // Runs in the background, so an open connection does not keep the test host alive.
        new Thread(() =>
        {
            try { for (string l; (l = input.ReadLine()) != null;) { var m = JObject.Parse(l); (m["id"] != null ? _answers : _notices).Add(m); } }
            catch (Exception) { } // closed
        }) { IsBackground = true }.Start();
    }

    public JObject Answer(string method, params object[] args)
    {
        // Ids start at 1 for each client. The loop drops answers with other ids, such as late
        // answers to earlier calls, and each take waits up to 30 seconds.
        var id = ++_id;
        _out.WriteLine(JsonConvert.SerializeObject(new { id, method, args }));
        while (_answers.TryTake(out var answer, 30000))
            if ((int)answer["id"] == id) return answer;
        throw new Xunit.Sdk.XunitException("no answer to " + method);
    }

    public JToken Call(string method, params object[] args)
    {
        var answer = Answer(method, args);
        // Fails the test on any answer with an error field, then hands back the result token.
        Assert.Null(answer["error"]);
        return answer["result"];
    }

    /// <summary>The arguments of the next notification of that name.</summary>
    public JArray Notice(string method, int seconds = 10)
    {
        // Notices with other names are taken and dropped. Each take waits up to `seconds`, so a
        // stream of other notices can stretch the total wait.
        while (_notices.TryTake(out var notice, seconds * 1000))
            if ((string)notice["method"] == method) return (JArray)notice["args"];
        throw new Xunit.Sdk.XunitException("no " + method);
    }

    /// <summary>
    /// True when no notice arrives within ms. A notice that does arrive is taken and lost.
    /// </summary>
    public bool Quiet(int ms = 500) => !_notices.TryTake(out _, ms);

    public void Dispose() => _tcp.Dispose();
}

public static class Db
{
    public static readonly string Conn = Environment.GetEnvironmentVariable("BACKEND_TEST_DB")
        ?? "Server=127.0.0.1;Database=backend_test;Uid=backend;Pwd=backend;";

    /// <summary>
    /// The sid goes in the high 32 bits and the pid in the low 32. The uint cast keeps a negative
    /// pid from filling the high bits. Key(90, 1) is 90 × 4294967296 + 1 = 386547056641.
    /// </summary>
    public static long Key(int sid, int pid) => ((long)sid << 32) | (uint)pid;

    static MySqlCommand Command(MySqlConnection conn, string sql, object[] args)
    {
        var cmd = new MySqlCommand(sql, conn);
        // Arguments bind in order as @p0, @p1 and so on.
        for (int i = 0; i < args.Length; ++i) cmd.Parameters.AddWithValue("@p" + i, args[i]);
        return cmd;
    }

    public static void Exec(string sql, params object[] args)
    {
        using var conn = new MySqlConnection(Conn);
        conn.Open();
        Command(conn, sql, args).ExecuteNonQuery();
    }

    /// <summary>The first column of each row, as text ("" for NULL).</summary>
    public static string[] Column(string sql, params object[] args)
    {
        using var conn = new MySqlConnection(Conn);
        conn.Open();
        using var reader = Command(conn, sql, args).ExecuteReader();
        var rows = new List<string>();
        while (reader.Read()) rows.Add(Convert.ToString(reader.GetValue(0)));
        return rows.ToArray();
    }

    /// <summary>
    /// Null when the query returns no rows.
    /// </summary>
    public static string Scalar(string sql, params object[] args) => Column(sql, args).FirstOrDefault();

    /// <summary>Waits until the query's first value is expected; the service writes off its own thread.</summary>
    public static void Until(string expected, string sql, params object[] args)
    {
        var watch = Stopwatch.StartNew();
        string value;
        while ((value = Scalar(sql, args)) != expected && watch.Elapsed.TotalSeconds < 20) Thread.Sleep(100);
        Assert.Equal(expected, value);
    }
}

/// <summary>
/// One service manager stand-in and two launched programs on the test database: the storage service
/// and the cross-server service, whose server list points back at the same database.
/// </summary>
public sealed class World : IDisposable
{
    public readonly Proc Manager, Main, Cross;
    public readonly int ManagerPort, MainPort, CrossPort;

    public World()
    {
        // Every table of the current database is emptied, so each run starts from the same seed.
        foreach (var table in Db.Column("SELECT table_name FROM information_schema.tables WHERE table_schema=DATABASE()"))
            Db.Exec($"TRUNCATE TABLE `{table}`");
        // Sid 90's game database is the test database itself, so the cross-server program reads
        // its players from these same tables.
        Db.Exec("INSERT INTO gm_game_server VALUES(90,@p0)", Db.Conn);
        // Holder was active now, Gone three days ago and Bare never. Only Holder and Gone get
        // storage rows.
        Db.Exec("INSERT INTO t_player(sid,pid,name,money,lastActive) VALUES(90,1,'Holder',5,NOW()),(90,2,'Gone',0,NOW()-INTERVAL 3 DAY),(90,3,'Bare',0,NULL)");
        Db.Exec("INSERT INTO t_player_storage VALUES(90,1,'u','b','h','n','t','th',NULL),(90,2,'','','','','','',NULL)");
        Db.Exec("INSERT INTO t_throne VALUES(7,1,'[{\"rank\":1,\"key\":{\"sid\":90,\"pid\":1}},{\"rank\":2,\"key\":{\"sid\":0,\"pid\":0}}]')");
        Db.Exec("INSERT INTO t_cs_elfContest VALUES(7,90,1,5,2,'{}'),(7,90,999,1,1,'{}'),(8,90,3,1,0,'{}')");

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        ManagerPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Manager = new Proc("stubs/ServiceManager", "ServiceManager.dll", ManagerPort.ToString());
        Manager.WaitFor("listening");

        (Main, MainPort) = Start($"Launch \"{Db.Conn}\"");
        (Cross, CrossPort) = Start($"LaunchCrossServer \"{Db.Conn}\" \"{Db.Conn}\"");
        // This point is reached only after both programs report READY. The cross-server tests read
        // thrones and contests, so these two loads must be done first.
        Cross.WaitFor("加载跨服王座数据成功");
        Cross.WaitFor("加载跨服精灵大师数据成功");
    }

    public (Proc, int) Start(string launch)
    {
        var p = new Proc("src", "Backend.dll");
        p.Type($"ConnectServiceManager 127.0.0.1 {ManagerPort} s1");
        p.WaitFor("connected to service manager");
        p.Type(launch);
        p.WaitFor("status READY");
        // The port is the text after the last colon of the start line; a line ending in :5123
        // gives 5123.
        return (p, int.Parse(p.WaitFor("service started on").Split(':').Last()));
    }

    public void Dispose()
    {
        foreach (var p in new[] { Main, Cross, Manager }) p?.Dispose();
    }
}

/// <summary>
/// xUnit builds one World for all classes in the world collection and runs their tests one at a
/// time. They share processes and database rows, and each test keeps to its own sids.
/// </summary>
[CollectionDefinition("world")]
public class WorldCollection : ICollectionFixture<World> { }
