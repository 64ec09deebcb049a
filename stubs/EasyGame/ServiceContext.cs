// Stand-in for the EasyGame framework: one thread's work queue, and the operator's command line.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace EasyGame
{
    /// <summary>Counts over a measuring window, from Begin- to EndPerformanceMonitor.</summary>
    public class PerformanceData
    {
        internal long Count;
        internal double Total;
        private readonly string _format;
        private readonly Stopwatch _window = Stopwatch.StartNew();

        internal PerformanceData(string format) { _format = format; }

        public string Format()
        {
            return string.Format(_format, Interlocked.Read(ref Count), Total, _window.Elapsed.TotalSeconds) + "\n";
        }
    }

    public class ServiceContext : SynchronizationContext
    {
        /// <summary>The context made last on this thread: services built afterwards run on it.</summary>
        [ThreadStatic] internal static ServiceContext Latest;

        private readonly BlockingCollection<(SendOrPostCallback, object)> _queue = new BlockingCollection<(SendOrPostCallback, object)>();
        private int _timeout;
        private PerformanceData _perf;

        public ServiceContext() { Latest = this; }

        public override void Post(SendOrPostCallback d, object state)
        {
            try { _queue.Add((d, state)); }
            catch (InvalidOperationException) { } // the context has exited
        }

        /// <summary>Ends Run once the work posted before this call has run.</summary>
        public void Exit() { _queue.CompleteAdding(); }

        public void Run()
        {
            SetSynchronizationContext(this);

            foreach (var (work, state) in _queue.GetConsumingEnumerable())
            {
                var watch = Stopwatch.StartNew();

                try { work(state); }
                catch (Exception ex) { Log.Error("{0}\n{1}", ex.Message, ex.StackTrace); }

                var ms = watch.Elapsed.TotalMilliseconds;
                if (_timeout > 0 && ms > _timeout)
                    Log.Warning("work item ran {0:F0} ms, longer than {1} ms", ms, _timeout);

                var perf = _perf;
                if (perf != null) { perf.Count++; perf.Total += ms; }
            }
        }

        /// <summary>Awaited on the context, it resumes there.</summary>
        public Task Delay(int ms) { return Task.Delay(ms); }

        public void TimeoutCheck(int ms) { _timeout = ms; }

        public void BeginPerformanceMonitor() { _perf = new PerformanceData("context: {0} items run, busy {1:F1} ms in {2:F0} s"); }

        public PerformanceData EndPerformanceMonitor()
        {
            var perf = _perf;
            _perf = null;
            return perf;
        }

        /// <summary>
        /// Reads standard input on its own thread, a command a line: a method name of iface and its
        /// arguments, blank-separated, "…" for one with blanks. The call runs on this context. End of
        /// input calls Exit. A command, and the task it returns, ends before the next line is read.
        /// </summary>
        public void LaunchCmdline(Type iface, object target)
        {
            var thread = new Thread(() =>
            {
                string line;

                while ((line = Console.In.ReadLine()) != null)
                {
                    var words = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)")
                        .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray();

                    if (words.Length == 0)
                        continue;

                    var method = iface.GetMethods().FirstOrDefault(m => string.Equals(m.Name, words[0], StringComparison.OrdinalIgnoreCase));

                    if (method == null)
                    {
                        Log.Warning("unknown command {0}; commands: {1}", words[0], string.Join(", ", iface.GetMethods().Select(Usage)));
                        continue;
                    }

                    var parameters = method.GetParameters();
                    object[] args;

                    try
                    {
                        if (parameters.Length != words.Length - 1)
                            throw new FormatException();

                        args = parameters.Select((p, i) => Convert.ChangeType(words[i + 1], p.ParameterType, CultureInfo.InvariantCulture)).ToArray();
                    }
                    catch (Exception)
                    {
                        Log.Warning("usage: {0}", Usage(method));
                        continue;
                    }

                    var done = new TaskCompletionSource<Task>();
                    Post(_ => done.SetResult(Invoke(method, target, args)), null);
                    done.Task.Unwrap().Wait();
                }

                Exit();
            }) { IsBackground = true, Name = "Cmdline" };

            thread.Start();
        }

        private static string Usage(MethodInfo method)
        {
            return method.Name + string.Concat(method.GetParameters().Select(p => " " + p.Name + ":" + p.ParameterType.Name));
        }

        private static async Task Invoke(MethodInfo method, object target, object[] args)
        {
            try
            {
                if (method.Invoke(target, args) is Task task)
                    await task;
            }
            catch (Exception ex)
            {
                Log.Error("{0} failed: {1}", method.Name, (ex as TargetInvocationException)?.InnerException ?? ex);
            }
        }
    }
}
