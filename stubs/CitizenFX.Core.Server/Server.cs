// Stand-in for the FiveM server API (not the real CitizenFX.Core.Server): players, client events and the natives
// that the server parts call. ServerRuntime is how the host (stubs/FxHost) drives it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace CitizenFX.Core
{
    public abstract partial class BaseScript
    {
        protected PlayerList Players { get; } = new PlayerList();

        public static void TriggerClientEvent(string eventName, params object[] args) =>
            ServerRuntime.ToClient(-1, eventName, Runtime.Serialize(args));

        public static void TriggerClientEvent(Player player, string eventName, params object[] args) =>
            ServerRuntime.ToClient(int.Parse(player.Handle), eventName, Runtime.Serialize(args));
    }

    public class Player
    {
        internal Player(int id) { Id = id; }

        internal readonly int Id;

        public string Handle => Id.ToString();

        public string Name => ServerRuntime.Players.TryGetValue(Id, out var p) ? p.Item1 : null;

        public IdentifierCollection Identifiers => new IdentifierCollection(ServerRuntime.Players.TryGetValue(Id, out var p) ? p.Item2 : new string[0]);

        public void TriggerEvent(string eventName, params object[] args) => BaseScript.TriggerClientEvent(this, eventName, args);

        public override bool Equals(object obj) => obj is Player other && other.Id == Id;

        public override int GetHashCode() => Id;
    }

    public class PlayerList : IEnumerable<Player>
    {
        public Player this[int handle] => ServerRuntime.Players.ContainsKey(handle) ? new Player(handle) : null;

        public IEnumerator<Player> GetEnumerator() => ServerRuntime.Players.Keys.ToList().Select(id => new Player(id)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// A player's identifiers as "type:value"; the indexer gives the value of one type, or null.
    /// </summary>
    public class IdentifierCollection : IEnumerable<string>
    {
        private readonly string[] _identifiers;

        internal IdentifierCollection(string[] identifiers) { _identifiers = identifiers; }

        public string this[string type] =>
            _identifiers.FirstOrDefault(i => i.StartsWith(type + ":", StringComparison.Ordinal))?.Substring(type.Length + 1);

        public IEnumerator<string> GetEnumerator() => ((IEnumerable<string>)_identifiers).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// The host's side of the server stand-in.
    /// </summary>
    public static class ServerRuntime
    {
        private static readonly ScriptContext _server = new ScriptContext(0);

        internal static readonly Dictionary<int, (string, string[])> Players = new Dictionary<int, (string, string[])>();

        public static readonly Dictionary<string, string> Convars = new Dictionary<string, string>();

        /// <summary>Sends a client event: target player (-1 for all), name, JSON array of arguments.</summary>
        public static Action<int, string, string> ToClient = (target, name, json) => { };

        /// <summary>Runs a console command (ExecuteCommand).</summary>
        public static Action<string> ExecuteCommand = command => { };

        /// <summary>Answers IsPlayerAceAllowed(player, ace).</summary>
        public static Func<int, string, bool> IsAceAllowed = (player, ace) => false;

        public static Action<string> Output { set { Runtime.Output = value; } }

        public static void Reset()
        {
            Runtime.Reset();
            _server.Scripts.Clear();
            _server.Exports.Clear();
            Players.Clear();
            Convars.Clear();
            Runtime.SourcePlayer = id => Players.ContainsKey(id) ? new Player(id) : null;
            Runtime.Contexts.Add(_server);
        }

        public static object Create(Type type, string resource) => Runtime.Create(_server, type, resource);

        public static void AddPlayer(int id, string name, IEnumerable<string> identifiers) => Players[id] = (name, identifiers.ToArray());

        public static void RemovePlayer(int id) => Players.Remove(id);

        public static void AddExport(string resource, string name, Delegate method) => _server.Exports[(resource, name)] = method;

        /// <summary>A server event from a player (source) or from the server itself (0); args is a JSON array.</summary>
        public static void Event(string eventName, int source, string json) =>
            Runtime.Dispatch(_server, eventName, Runtime.ParseArgs(json), source);

        /// <summary>Runs a server command for a player (source) or the console (0); false when none has that name.</summary>
        public static bool Command(int source, string name, string[] args, string raw) =>
            Runtime.Command(_server, source, name, args, raw);

        /// <summary>Calls a delegate that a script handed to the host, with that script current.</summary>
        public static object Call(Delegate method, params object[] args) =>
            Runtime.RunIn(method.Target as BaseScript, () => Runtime.InvokeLoose(method, args));

        /// <summary>A CallbackDelegate for a script to call back into the host.</summary>
        public static Delegate Callback(Func<object[], object> body) => new CallbackDelegate(args => body(args));

        public static void Pump() => Runtime.Pump();
    }
}

namespace CitizenFX.Core.Native
{
    public static class API
    {
        public static string GetConvar(string name, string defaultValue) =>
            ServerRuntime.Convars.TryGetValue(name, out var value) ? value : defaultValue;

        public static string GetCurrentResourceName() => Runtime.Current?.ResourceName;

        public static void ExecuteCommand(string command) => ServerRuntime.ExecuteCommand(command);

        public static bool IsPlayerAceAllowed(string playerSrc, string ace) =>
            int.TryParse(playerSrc, out var id) && ServerRuntime.IsAceAllowed(id, ace);

        public static void SetConvarServerInfo(string name, string value)
        {
            ServerRuntime.Convars[name] = value;
            Runtime.Print($"server info {name}: {value}");
        }
    }
}
