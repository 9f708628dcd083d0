// Stand-in for the FiveM client API (not the real CitizenFX.Core.Client): one shared game world for every player
// of the host, each player's own state (ped, KVP store, NUI focus, keys), and ClientRuntime, the host's side.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CitizenFX.Core
{
    internal class EntityState
    {
        public int Handle;
        public int Player;
        public Vector3 Position;
        public float Heading;
        public int Model;
        public int Vehicle;
        public bool Invincible;
        public bool Collision = true;
        public bool Gravity = true;
        public readonly Dictionary<string, object> Decors = new Dictionary<string, object>();
        public readonly Dictionary<string, object> State = new Dictionary<string, object>();
    }

    internal class BlipState
    {
        public int Player;
        public Vector3 Position;
        public BlipSprite Sprite;
        public BlipColor Color;
        public string Name;
    }

    internal class ClientState
    {
        public int Id;
        public string Name;
        public EntityState Ped;
        public readonly ScriptContext Context;
        public readonly Dictionary<string, string> Kvp = new Dictionary<string, string>();
        public HashSet<int> Pressed = new HashSet<int>();
        public HashSet<int> JustPressed = new HashSet<int>();
        public HashSet<string> Frame = new HashSet<string>();
        public HashSet<string> LastFrame = new HashSet<string>();
        public readonly HashSet<int> Concealed = new HashSet<int>();
        public long FadedOutAt = long.MaxValue;

        public ClientState(int id) { Id = id; Context = new ScriptContext(id); }
    }

    /// <summary>
    /// The host's side of the client stand-in.
    /// </summary>
    public static class ClientRuntime
    {
        internal static readonly Dictionary<int, ClientState> Clients = new Dictionary<int, ClientState>();
        internal static readonly Dictionary<int, EntityState> Entities = new Dictionary<int, EntityState>();
        internal static readonly Dictionary<int, BlipState> Blips = new Dictionary<int, BlipState>();

        internal static readonly List<Vector3> Interiors = new List<Vector3>();

        internal const float InteriorRadius = 20f;
        private static int _nextHandle = 1000;

        /// <summary>Sends a server event: player, name, JSON array of arguments.</summary>
        public static Action<int, string, string> ToServer = (player, name, json) => { };

        /// <summary>Reads a file of a resource (LoadResourceFile), or null.</summary>
        public static Func<string, string, string> LoadFile = (resource, file) => null;

        public static Action<string> Output { set { Runtime.Output = value; } }

        /// <summary>
        /// With no script running (Runtime.Current null) Me is null, so natives that read it fail
        /// there, unlike FiveM, where they work on the client thread.
        /// </summary>
        internal static ClientState Me => Clients.TryGetValue(Runtime.Current?.Context.Player ?? 0, out var c) ? c : null;

        internal static void Print(string message) => Runtime.Print(Me?.Id ?? 0, message);

        /// <summary>Something drawn every frame: printed once when it appears.</summary>
        internal static void Show(string what) => Me?.Frame.Add(what);

        internal static EntityState NewEntity(Vector3 position, int model)
        {
            var entity = new EntityState { Handle = ++_nextHandle, Position = position, Model = model };
            Entities[entity.Handle] = entity;
            return entity;
        }

        internal static int NewBlip(Vector3 position)
        {
            Blips[++_nextHandle] = new BlipState { Player = Me.Id, Position = position };
            return _nextHandle;
        }

        /// <summary>An interior of the world (the host adds the CAD seed's property coordinates).</summary>
        public static void AddInterior(float x, float y, float z) => Interiors.Add(new Vector3(x, y, z));

        public static void Reset()
        {
            Clients.Clear();
            Entities.Clear();
            Blips.Clear();
            Interiors.Clear();
            Runtime.Reset();
            Runtime.LocalEvent = OnLocalEvent;
        }

        private static void OnLocalEvent(ScriptContext context, string name, object[] args)
        {
            if (context.Player == 0) return;
            if (name == "chat:addMessage" && args.Length > 0 && Runtime.Convert(args[0], typeof(object)) is IDictionary<string, object> message)
            {
                message.TryGetValue("templateId", out var template);
                if (message.TryGetValue("args", out var lines) && lines is List<object> list)
                    Runtime.Print(context.Player, "chat: " + (template != null ? $"({template}) " : "") + string.Join(" ", list));
            }
            else if (!name.StartsWith("chat:") && Runtime.Current?.Context == context)
            {
                Runtime.Print(context.Player, $"local event {name} {Runtime.Serialize(args)}");
            }
        }

        public static void AddPlayer(int id, string name)
        {
            var client = new ClientState(id) { Name = name };
            client.Ped = NewEntity(new Vector3(-1037.7f, -2738.0f, 20.2f), 1885233650);
            client.Ped.Player = id;
            Clients[id] = client;
            Runtime.Contexts.Add(client.Context);
        }

        public static void RemovePlayer(int id)
        {
            if (!Clients.TryGetValue(id, out var client)) return;
            Runtime.Contexts.Remove(client.Context);
            Entities.Remove(client.Ped.Handle);
            Clients.Remove(id);
        }

        public static object Create(int id, Type type, string resource) => Runtime.Create(Clients[id].Context, type, resource);

        /// <summary>A client event for a player's scripts (from the server or the player's own); args is a JSON array.</summary>
        public static void Event(int id, string eventName, string json)
        {
            if (Clients.TryGetValue(id, out var client)) Runtime.Dispatch(client.Context, eventName, Runtime.ParseArgs(json), 0);
        }

        public static bool Command(int id, string name, string[] args, string raw) =>
            Clients.TryGetValue(id, out var client) && Runtime.Command(client.Context, id, name, args, raw);

        /// <summary>The page posts a callback: the registered handler gets the body and a result callback, which prints.</summary>
        public static bool Nui(int id, string callback, string json)
        {
            var client = Clients[id];
            var eventName = "__cfx_nui:" + callback;
            if (!client.Context.Scripts.Any(s => s.Handlers.Entries.ContainsKey(eventName))) return false;
            var result = new CallbackDelegate(args => { Runtime.Print(id, $"nui result {callback}: {string.Join(" ", args)}"); return null; });
            Runtime.Dispatch(client.Context, eventName, new object[] { Runtime.ParseArgs($"[{json}]")[0], result }, 0);
            return true;
        }

        /// <summary>Presses a key for one frame: E, Y, N or a control number.</summary>
        public static void Key(int id, string key)
        {
            var controls = key.ToUpper() == "E" ? new[] { 38, 51 } : key.ToUpper() == "Y" ? new[] { 246 } : key.ToUpper() == "N" ? new[] { 249 } : new[] { int.Parse(key) };
            foreach (var control in controls) Clients[id].Pressed.Add(control);
        }

        public static void Goto(int id, float x, float y, float z)
        {
            Clients[id].Ped.Position = new Vector3(x, y, z);
            Runtime.Print(id, $"at {Clients[id].Ped.Position}");
        }

        private static BaseScript ScriptOf(int id, string resource) => Clients[id].Context.Scripts.FirstOrDefault(s => s.ResourceName == resource);

        /// <summary>Runs an action for a player as the resource's script (a menu item chosen, from the host).</summary>
        public static void Run(int id, string resource, Action action) => Runtime.RunIn(ScriptOf(id, resource), () => { action(); return null; });

        public static object Export(int id, string resource, string name) =>
            Clients[id].Context.Exports.TryGetValue((resource, name), out var method)
                ? Runtime.RunIn(ScriptOf(id, resource), () => Runtime.InvokeLoose(method, new object[0]))
                : throw new ArgumentException($"no export {resource} {name}");

        public static void Pump()
        {
            foreach (var client in Clients.Values)
            {
                client.JustPressed = client.Pressed;
                client.Pressed = new HashSet<int>();
            }
            Runtime.Pump();
            foreach (var blip in Blips.Values.Where(b => Clients.ContainsKey(b.Player)))
                Clients[blip.Player].Frame.Add($"blip {blip.Name} ({blip.Color}, {blip.Sprite}) at {blip.Position}");
            foreach (var client in Clients.Values.ToArray())
            {
                foreach (var what in client.Frame.Where(f => !client.LastFrame.Contains(f)).OrderBy(f => f)) Runtime.Print(client.Id, what);
                client.LastFrame = client.Frame;
                client.Frame = new HashSet<string>();
            }
        }
    }
}
