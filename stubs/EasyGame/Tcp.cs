// Stand-in for the EasyGame framework: the line protocol over TCP (one JSON object a line, both ways).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EasyGame
{
    public class Session
    {
        public StreamConnection Connection { get; internal set; }
        public object UserData { get; set; }
    }

    /// <summary>Calls and time per protocol method, over all connections.</summary>
    public static class PerfStatistic
    {
        private static readonly ConcurrentDictionary<string, (long calls, double ms)> _methods = new ConcurrentDictionary<string, (long, double)>();

        internal static void Record(string method, double ms)
        {
            _methods.AddOrUpdate(method, (1, ms), (_, old) => (old.calls + 1, old.ms + ms));
        }

        public static string Format()
        {
            return string.Concat(_methods.OrderBy(kv => kv.Key).Select(kv => string.Format("{0}: {1} calls, {2:F1} ms\n", kv.Key, kv.Value.calls, kv.Value.ms)));
        }

        public static void Clear() { _methods.Clear(); }
    }

    public class StreamConnection
    {
        private readonly TcpClient _client;
        private readonly StreamWriter _writer;
        private readonly ConcurrentDictionary<long, TaskCompletionSource<JToken>> _pending = new ConcurrentDictionary<long, TaskCompletionSource<JToken>>();
        private long _nextId;
        private PerformanceData _perf;

        public IPEndPoint RemoteEndPoint { get; }

        internal StreamConnection(TcpClient client)
        {
            _client = client;
            RemoteEndPoint = (IPEndPoint)client.Client.RemoteEndPoint;
            _writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false));
        }

        /// <summary>Reads lines on its own thread: calls go to onCall, answers to the caller waiting on them.</summary>
        internal void Listen(Action<JObject> onCall, Action onClosed)
        {
            new Thread(() =>
            {
                try
                {
                    var reader = new StreamReader(_client.GetStream(), Encoding.UTF8);
                    string line;

                    while ((line = reader.ReadLine()) != null)
                    {
                        Count(line);
                        JObject msg;

                        try { msg = JObject.Parse(line); }
                        catch (JsonException) { Log.Warning("not a JSON object: {0}", line); continue; }

                        if (msg["method"] != null)
                            onCall?.Invoke(msg);
                        else if ((long?)msg["id"] is long id && _pending.TryRemove(id, out var answer))
                        {
                            if (msg["error"] != null)
                                answer.SetException(new ServiceException((int?)msg["code"] ?? 0, (string)msg["error"]));
                            else
                                answer.SetResult(msg["result"]);
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException) { }

                foreach (var answer in _pending.Values)
                    answer.TrySetException(new IOException("connection closed"));

                onClosed?.Invoke();
            }) { IsBackground = true }.Start();
        }

        private void Count(string line)
        {
            var perf = _perf;

            if (perf != null)
                lock (perf) { perf.Count++; perf.Total += line.Length + 1; }
        }

        internal void Send(JObject msg)
        {
            var line = msg.ToString(Formatting.None);
            Count(line);

            try
            {
                lock (_writer)
                {
                    _writer.Write(line + "\n");
                    _writer.Flush();
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
                Log.Warning("send to {0} failed: {1}", RemoteEndPoint, ex.Message);
            }
        }

        /// <summary>A notification: no id, no answer.</summary>
        public void Notify(string method, params object[] args)
        {
            Send(new JObject { ["method"] = method, ["args"] = JArray.FromObject(args, JSON.Serializer) });
        }

        internal async Task<T> Call<T>(string method, params object[] args)
        {
            var id = Interlocked.Increment(ref _nextId);
            var answer = new TaskCompletionSource<JToken>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pending[id] = answer;

            Send(new JObject { ["id"] = id, ["method"] = method, ["args"] = JArray.FromObject(args, JSON.Serializer) });

            var result = await answer.Task;
            return result.ToObject<T>(JSON.Serializer);
        }

        internal void Close() { _client.Close(); }

        public void BeginPerformanceMonitor() { _perf = new PerformanceData("{0} messages, {1} bytes in {2:F0} s"); }

        public PerformanceData EndPerformanceMonitor()
        {
            var perf = _perf;
            _perf = null;
            return perf;
        }
    }

    /// <summary>
    /// Serves a service over TCP: each call runs, on the service's context and in arrival order, the
    /// method of that name among the service's interfaces whose first parameter is Session; overloads
    /// are told apart by their number of arguments.
    /// </summary>
    public class TcpServiceHolder
    {
        private readonly ServiceBase _service;
        private readonly TcpListener _listener;
        private readonly List<Session> _clients = new List<Session>();
        private readonly Dictionary<string, List<MethodInfo>> _methods;

        public IPEndPoint LocalEndpoint { get { return (IPEndPoint)_listener.LocalEndpoint; } }

        /// <summary>The connected sessions; changed only on the service's context.</summary>
        public IEnumerable<Session> Clients { get { return _clients; } }

        public TcpServiceHolder(ServiceBase service, int port = 0)
        {
            _service = service;
            _listener = new TcpListener(IPAddress.Any, port);
            _methods = service.GetType().GetInterfaces().SelectMany(i => i.GetMethods())
                .Where(m => m.GetParameters().FirstOrDefault()?.ParameterType == typeof(Session))
                .GroupBy(m => m.Name).ToDictionary(g => g.Key, g => g.ToList());
        }

        public void Start()
        {
            _listener.Start();

            new Thread(() =>
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    var session = new Session();
                    var ctx = _service.Context;

                    ctx.Post(_ => _clients.Add(session), null);
                    session.Connection = new StreamConnection(client);
                    session.Connection.Listen(
                        msg => ctx.Post(_ => Dispatch(session, msg), null),
                        () => ctx.Post(_ => _clients.Remove(session), null));
                }
            }) { IsBackground = true }.Start();
        }

        private static bool Fits(MethodInfo method, int count)
        {
            var parameters = method.GetParameters();
            return count < parameters.Length && parameters.Skip(count + 1).All(p => p.IsOptional);
        }

        private async void Dispatch(Session session, JObject msg)
        {
            var name = (string)msg["method"];
            var args = msg["args"] as JArray ?? new JArray();
            var answer = new JObject { ["id"] = msg["id"] };
            var watch = Stopwatch.StartNew();

            try
            {
                if (!_methods.TryGetValue(name, out var candidates))
                    throw new ServiceException(0, "unknown method " + name);

                var method = candidates.FirstOrDefault(m => Fits(m, args.Count))
                    ?? throw new ServiceException(0, string.Format("{0} takes no {1} arguments", name, args.Count));
                var parameters = method.GetParameters();
                var values = new object[parameters.Length];
                values[0] = session;

                for (int i = 1; i < parameters.Length; ++i)
                    values[i] = i <= args.Count ? args[i - 1].ToObject(parameters[i].ParameterType, JSON.Serializer) : parameters[i].DefaultValue;

                object result;

                try { result = method.Invoke(_service, values); }
                catch (TargetInvocationException ex) { ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); throw; }

                if (result is Task task)
                {
                    await task;
                    result = method.ReturnType.IsGenericType ? method.ReturnType.GetProperty("Result").GetValue(task) : null;
                }

                answer["result"] = result == null ? JValue.CreateNull() : JToken.FromObject(result, JSON.Serializer);
            }
            catch (Exception ex)
            {
                answer["error"] = ex.Message;
                answer["code"] = (ex as ServiceException)?.Code ?? 0;
            }

            PerfStatistic.Record(name, watch.Elapsed.TotalMilliseconds);

            if (msg["id"] != null)
                session.Connection.Send(answer);
        }
    }
}
