// Stand-in for the FiveM server and its game clients (not FiveM): one process, one loop thread, every part's
// scripts. Reads convars, ACEs and principals from server.cfg, runs the connect queue, passes events between
// the server and the players as JSON, and prints what players would see, one line each.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using CitizenFX.Core;

namespace FxHost
{
    public partial class Host : IDisposable
    {
        private readonly ConcurrentQueue<string> _input = new ConcurrentQueue<string>();
        private readonly Queue<Action> _deliveries = new Queue<Action>();
        private readonly List<string> _lines = new List<string>();
        private readonly Action<string> _echo;
        private readonly Thread _thread;
        private readonly List<(string, Type)> _clientResources = new List<(string, Type)>();
        private readonly List<Delegate> _joinHandlers = new List<Delegate>();
        private readonly Dictionary<int, (string, string[])> _connected = new Dictionary<int, (string, string[])>();
        private readonly HashSet<int> _admitted = new HashSet<int>();
        private readonly List<(string, string)> _principals = new List<(string, string)>();
        private readonly List<(string, string)> _aces = new List<(string, string)>();
        private volatile bool _stop;
        private DateTime _resumeAt;
        private int _nextId;
        private int _searchFrom;

        public string Root { get; }

        /// <summary>Starts the server: server.cfg, then the extra config lines (a test's own convars), then every script.</summary>
        public Host(Action<string> echo = null, params string[] config)
        {
            _echo = echo;
            Root = FindRoot();
            ServerRuntime.Reset();
            ServerRuntime.Output = Print;
            ServerRuntime.ExecuteCommand = Execute;
            ServerRuntime.IsAceAllowed = IsAceAllowed;
            ServerRuntime.ToClient = ToClient;
            ServerRuntime.AddExport("connectqueue", "GetQueueExports", new Func<object>(() => new ConnectQueue(this)));
            ResetClients();
            LoadInteriors();
            foreach (var line in File.ReadAllLines(Path.Combine(Root, "stubs", "FxHost", "server.cfg")).Concat(config)) Execute(line);
            LoadResources();
            _thread = new Thread(Loop) { IsBackground = true, Name = "FxHost" };
            _thread.Start();
        }

        /// <summary>What the connectqueue resource exports to scripts that register a join check.</summary>
        public class ConnectQueue
        {
            private readonly Host _host;

            public ConnectQueue(Host host) { _host = host; }

            public void OnJoin(string name, Delegate handler, string resource) => _host._joinHandlers.Add(handler);
        }

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Solvario.slnx"))) dir = dir.Parent;
            return dir?.FullName ?? Directory.GetCurrentDirectory();
        }

        /// <summary>Each part's fxmanifest.lua names its script DLL; the server's are created now, the clients' per player.</summary>
        private void LoadResources()
        {
            foreach (var folder in Directory.GetDirectories(Root).OrderBy(d => d))
            {
                var manifest = Path.Combine(folder, "fxmanifest.lua");
                if (!File.Exists(manifest)) continue;
                var resource = Path.GetFileName(folder);
                foreach (Match m in Regex.Matches(File.ReadAllText(manifest), @"(server|client)_script\s+'([^']+)\.dll'"))
                {
                    var type = Assembly.Load(m.Groups[2].Value).GetTypes().First(t => t.Name == "Main" && !t.IsAbstract);
                    if (m.Groups[1].Value == "server") ServerRuntime.Create(type, resource);
                    else _clientResources.Add((resource, type));
                }
            }
        }

        public void Print(string line)
        {
            lock (_lines)
            {
                _lines.Add(line);
                Monitor.PulseAll(_lines);
            }
            _echo?.Invoke(line);
        }

        /// <summary>Queues a line of input, as typed into the host; later waits look at what is printed from now on.</summary>
        public void Send(string line)
        {
            lock (_lines) _searchFrom = _lines.Count;
            _input.Enqueue(line);
        }

        /// <summary>The first line printed since the last Send that contains all the texts; throws after the timeout.</summary>
        public string WaitFor(params string[] texts) => WaitFor(8000, texts);

        public string WaitFor(int timeoutMs, params string[] texts) =>
            WaitUntil(l => texts.All(l.Contains), timeoutMs, string.Join(" + ", texts));

        public string WaitUntil(Func<string, bool> match, int timeoutMs, string what)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (_lines)
            {
                while (true)
                {
                    var found = _lines.Skip(_searchFrom).FirstOrDefault(match);
                    if (found != null) return found;
                    var left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero) throw new TimeoutException($"no line with {what}:\n{string.Join("\n", _lines.Skip(_searchFrom))}");
                    Monitor.Wait(_lines, left);
                }
            }
        }

        /// <summary>Like WaitFor, but also looks at what was printed before the last Send (a blip put up once).</summary>
        public string WaitForSinceStart(params string[] texts)
        {
            int from;
            lock (_lines) (from, _searchFrom) = (_searchFrom, 0);
            try { return WaitFor(texts); }
            finally { lock (_lines) _searchFrom = from; }
        }

        /// <summary>Whether a line printed since the last Send, after waiting a little, contains all the texts.</summary>
        public bool Saw(int waitMs, params string[] texts)
        {
            try { WaitFor(waitMs, texts); return true; }
            catch (TimeoutException) { return false; }
        }

        public void Dispose()
        {
            _stop = true;
            _thread.Join();
            ServerRuntime.Reset();
            ResetClients();
        }

        /// <summary>True when all input so far has been run.</summary>
        public bool Idle => _input.IsEmpty && DateTime.UtcNow >= _resumeAt;

        private void Loop()
        {
            while (!_stop)
            {
                while (DateTime.UtcNow >= _resumeAt && _input.TryDequeue(out var line))
                {
                    try { Run(line.Trim()); }
                    catch (Exception e) { Print($"[host] {line}: {e.Message}"); }
                }
                while (_deliveries.Count > 0) _deliveries.Dequeue()();
                ServerRuntime.Pump();
                PumpClients();
                Thread.Sleep(5);
            }
        }

        private void Run(string line)
        {
            if (line.Length == 0 || line.StartsWith("#")) return;
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (line.StartsWith("/"))
            {
                if (!ServerRuntime.Command(0, words[0].Substring(1), words.Skip(1).ToArray(), line.Substring(1)))
                    Print($"[server] unknown command {words[0]}");
                return;
            }
            switch (words[0])
            {
                case "wait":
                    _resumeAt = DateTime.UtcNow.AddMilliseconds(int.Parse(words[1]));
                    return;
                case "connect":
                    Connect(words[1], words.Skip(2).ToArray());
                    return;
                case "drop":
                    Drop(int.Parse(words[1]));
                    return;
                case "event":
                    ServerRuntime.Event(words[1], 0, Rest(line, 2));
                    return;
            }
            var player = int.Parse(words[0]);
            if (!_connected.ContainsKey(player)) throw new ArgumentException($"no player {player}");
            if (words[1].StartsWith("/"))
            {
                var raw = line.Substring(line.IndexOf('/') + 1);
                var args = words.Skip(2).ToArray();
                if (!ClientCommand(player, words[1].Substring(1), args, raw) && !ServerRuntime.Command(player, words[1].Substring(1), args, raw))
                    Print($"[{player}] unknown command {words[1]}");
                return;
            }
            if (words[1] == "sevent") ServerRuntime.Event(words[2], player, Rest(line, 3));
            else PlayerInput(player, words, line);
        }

        /// <summary>The text after the first n words.</summary>
        private static string Rest(string line, int n) =>
            string.Join(" ", line.Split(' ', n + 1, StringSplitOptions.RemoveEmptyEntries).Skip(n));

        private void Connect(string name, string[] identifiers)
        {
            int id = ++_nextId;
            _connected[id] = (name, identifiers);
            ServerRuntime.AddPlayer(id, name, identifiers);
            Print($"[{id}] connecting as {name}");
            // The playerConnecting event here carries only the player's name as its argument,
            // while on a FiveM server its handlers also receive a setKickReason function and a
            // deferrals object.
            ServerRuntime.Event("playerConnecting", id, Newtonsoft.Json.JsonConvert.SerializeObject(new[] { name }));
            int waiting = _joinHandlers.Count;
            bool decided = false;
            if (waiting == 0) Admit(id);
            foreach (var handler in _joinHandlers.ToArray())
            {
                var allow = ServerRuntime.Callback(args =>
                {
                    if (decided) return null;
                    if (args.Length > 0 && args[0] != null)
                    {
                        decided = true;
                        Print($"[{id}] refused: {args[0]}");
                        _connected.Remove(id);
                        ServerRuntime.RemovePlayer(id);
                    }
                    else if (--waiting == 0)
                    {
                        decided = true;
                        Admit(id);
                    }
                    return null;
                });
                ServerRuntime.Call(handler, id, allow);
            }
        }

        private void Admit(int id)
        {
            _admitted.Add(id);
            Print($"[{id}] admitted");
            AddClient(id, _connected[id].Item1);
        }

        private void Drop(int id)
        {
            // The drop reason is always "Exiting" in this stub, where a FiveM server passes the
            // actual reason the player left.
            ServerRuntime.Event("playerDropped", id, "[\"Exiting\"]");
            RemoveClient(id);
            _admitted.Remove(id);
            _connected.Remove(id);
            ServerRuntime.RemovePlayer(id);
            Print($"[{id}] dropped");
        }

        private void ToClient(int target, string name, string json)
        {
            if (target == -1) Print($"[all] event {name} {json}");
            foreach (var id in target == -1 ? _admitted.ToArray() : new[] { target })
            {
                if (!_connected.ContainsKey(id)) continue;
                if (target != -1) Print($"[{id}] event {name} {json}");
                _deliveries.Enqueue(() => ClientEvent(id, name, json));
            }
        }

        /// <summary>Console commands: add_ace, add_principal, remove_principal; each is printed.</summary>
        private void Execute(string command)
        {
            var words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#")) return;
            switch (words[0])
            {
                case "set":
                    ServerRuntime.Convars[words[1]] = Rest(command, 2).Trim('"');
                    return;
                case "add_ace":
                    // Only the principal and the ace are kept, so the third word (allow or deny on
                    // a FiveM server) is ignored and every add_ace entry grants the ace.
                    _aces.Add((words[1], words[2]));
                    break;
                case "add_principal":
                    _principals.Add((words[1], words[2]));
                    break;
                case "remove_principal":
                    _principals.Remove((words[1], words[2]));
                    break;
            }
            Print($"[server] command: {command}");
        }

        private bool IsAceAllowed(int player, string ace)
        {
            if (!_connected.ContainsKey(player)) return false;
            var principals = new HashSet<string>(_connected[player].Item2.Select(i => "identifier." + i)) { "builtin.everyone" };
            for (int before = 0; before != principals.Count;)
            {
                before = principals.Count;
                foreach (var (child, parent) in _principals.ToArray())
                    if (principals.Contains(child)) principals.Add(parent);
            }
            return _aces.Any(a => principals.Contains(a.Item1) && (ace == a.Item2 || ace.StartsWith(a.Item2 + ".")));
        }
    }
}
