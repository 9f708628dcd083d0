// Stand-in for the FiveM client API (not the real CitizenFX.Core.Client): players, peds, entities, the screen
// and the natives that the client parts call, over the host's shared world (World.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CitizenFX.Core
{
    public abstract partial class BaseScript
    {
        protected PlayerList Players { get; } = new PlayerList();

        protected Player LocalPlayer => Game.Player;

        public static void TriggerServerEvent(string eventName, params object[] args) =>
            ClientRuntime.ToServer(ClientRuntime.Me.Id, eventName, Runtime.Serialize(args));
    }

    public class Entity
    {
        internal Entity(int handle) { Handle = handle; }

        public int Handle { get; }

        internal EntityState S => ClientRuntime.Entities.TryGetValue(Handle, out var s) ? s : new EntityState { Handle = Handle };

        public Vector3 Position
        {
            get => S.Position;
            set
            {
                S.Position = value;
                if (S.Player != 0) Runtime.Print(S.Player, $"ped at {value}");
            }
        }

        public float Heading
        {
            get => S.Heading;
            set => S.Heading = value;
        }

        public Model Model => new Model(S.Model);

        public bool IsCollisionEnabled
        {
            get => S.Collision;
            set => S.Collision = value;
        }

        public StateBag State => new StateBag(S);

        public bool Exists() => ClientRuntime.Entities.ContainsKey(Handle);

        public void Delete() => ClientRuntime.Entities.Remove(Handle);

        public override bool Equals(object obj) => obj is Entity other && other.Handle == Handle;

        public override int GetHashCode() => Handle;

        public static bool operator ==(Entity a, Entity b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(Entity a, Entity b) => !(a == b);
    }

    public class Ped : Entity
    {
        internal Ped(int handle) : base(handle) { }

        public bool IsInvincible
        {
            get => S.Invincible;
            set => S.Invincible = value;
        }

        public bool HasGravity
        {
            get => S.Gravity;
            set => S.Gravity = value;
        }

        /// <summary>
        /// Returns a Vehicle with handle 0 when the ped is on foot, rather than null as in FiveM,
        /// so callers should check IsInVehicle or IsOnFoot first.
        /// </summary>
        public Vehicle CurrentVehicle => new Vehicle(S.Vehicle);

        public bool IsOnFoot => S.Vehicle == 0;

        public bool IsInVehicle() => S.Vehicle != 0;

        public Tasks Task => new Tasks(this);
    }

    public class Vehicle : Entity
    {
        internal Vehicle(int handle) : base(handle) { }
    }

    public class Prop : Entity
    {
        internal Prop(int handle) : base(handle) { }
    }

    public class Tasks
    {
        private readonly Ped _ped;

        internal Tasks(Ped ped) { _ped = ped; }

        /// <summary>
        /// Only prints a line and returns a task that is already complete; the ped's state does not
        /// change, whereas in FiveM the ped plays the animation.
        /// </summary>
        public Task PlayAnimation(string dict, string name, float blendIn, float blendOut, int duration, AnimationFlags flags, float playbackRate)
        {
            ClientRuntime.Print($"animation {dict} {name}");
            return System.Threading.Tasks.Task.CompletedTask;
        }
    }

    [Flags]
    public enum AnimationFlags
    {
        None = 0,
        Loop = 1,
        StayInEndFrame = 2,
        UpperBodyOnly = 16,
        AllowRotation = 32,
    }

    public struct Model
    {
        public Model(int hash) { Hash = hash; }

        public Model(string name) { Hash = Native.API.GetHashKey(name); }

        public int Hash { get; }
    }

    public class StateBag
    {
        private readonly EntityState _entity;

        internal StateBag(EntityState entity) { _entity = entity; }

        /// <summary>
        /// The replicated flag is ignored and the value stays in this process, unlike FiveM, where
        /// a replicated value is sent to the server.
        /// </summary>
        public void Set(string key, object value, bool replicated)
        {
            _entity.State[key] = value;
            ClientRuntime.Print($"state {key}: {Newtonsoft.Json.JsonConvert.SerializeObject(value)}");
        }
    }

    public class Player
    {
        internal Player(int serverId) { ServerId = serverId; }

        public int ServerId { get; }

        /// <summary>
        /// Handle equals ServerId in this stub, whereas in FiveM a player's handle is a local
        /// player index distinct from its server id.
        /// </summary>
        public int Handle => ServerId;

        public string Name => ClientRuntime.Clients.TryGetValue(ServerId, out var c) ? c.Name : null;

        public Ped Character => ClientRuntime.Clients.TryGetValue(ServerId, out var c) ? new Ped(c.Ped.Handle) : null;

        /// <summary>
        /// A player's bag here is the bag of its ped, so a key set through either shows in both; in
        /// FiveM a player and its ped have separate state bags.
        /// </summary>
        public StateBag State => new StateBag(ClientRuntime.Clients[ServerId].Ped);

        public override bool Equals(object obj) => obj is Player other && other.ServerId == ServerId;

        public override int GetHashCode() => ServerId;

        public static bool operator ==(Player a, Player b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(Player a, Player b) => !(a == b);
    }

    public class PlayerList : IEnumerable<Player>
    {
        public Player this[int serverId] => ClientRuntime.Clients.ContainsKey(serverId) ? new Player(serverId) : null;

        public IEnumerator<Player> GetEnumerator() => ClientRuntime.Clients.Keys.ToList().Select(id => new Player(id)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Camera
    {
        public Camera(int handle) { Handle = handle; }

        public int Handle { get; }
    }

    public enum MarkerType
    {
        VerticalCylinder = 1,
    }

    public static class Audio
    {
        public static int PlaySoundFrontend(string soundFile, string soundSet)
        {
            ClientRuntime.Print($"sound {soundSet}/{soundFile}");
            return 0;
        }
    }

    public static class Game
    {
        public static int GameTime => (int)Runtime.Now;

        public static Player Player => new Player(ClientRuntime.Me.Id);

        public static Ped PlayerPed => Player.Character;
    }

    public enum BlipColor
    {
        White = 0,
        Red = 1,
        Green = 2,
        Blue = 3,
    }

    public enum BlipSprite
    {
        Safehouse = 40,
    }

    /// <summary>A map blip, seen by the player who created it.</summary>
    public class Blip
    {
        public Blip(int handle) { Handle = handle; }

        public int Handle { get; }

        internal BlipState S => ClientRuntime.Blips.TryGetValue(Handle, out var s) ? s : new BlipState();

        public BlipSprite Sprite { get => S.Sprite; set => S.Sprite = value; }

        public BlipColor Color { get => S.Color; set => S.Color = value; }

        /// <summary>
        /// Scale and IsShortRange live only on this wrapper and not in the shared blip state, so a
        /// new Blip for the same handle starts without them; in FiveM both are set on the game's
        /// blip.
        /// </summary>
        public float Scale { get; set; }

        public bool IsShortRange { get; set; }

        public string Name { get => S.Name; set => S.Name = value; }

        public bool Exists() => ClientRuntime.Blips.ContainsKey(Handle);

        public void Delete()
        {
            if (!ClientRuntime.Blips.TryGetValue(Handle, out var s)) return;
            ClientRuntime.Blips.Remove(Handle);
            Runtime.Print(s.Player, $"blip removed: {s.Name}");
        }
    }

    public static class World
    {
        public static Blip CreateBlip(Vector3 position) => new Blip(ClientRuntime.NewBlip(position));

        public static void DrawMarker(MarkerType type, Vector3 pos, Vector3 dir, Vector3 rot, Vector3 scale, System.Drawing.Color color) =>
            ClientRuntime.Show($"marker {type} ({color.R},{color.G},{color.B}) at {pos}");

        /// <summary>
        /// Ignores dynamic and placeOnGround and puts the prop exactly at the given position.
        /// </summary>
        public static Task<Prop> CreateProp(Model model, Vector3 position, bool dynamic, bool placeOnGround) =>
            Task.FromResult(new Prop(ClientRuntime.NewEntity(position, model.Hash).Handle));
    }
}

namespace CitizenFX.Core.UI
{
    public static class Screen
    {
        public static void ShowNotification(string message, bool blinking = false) => ClientRuntime.Print("notification: " + message);

        public static void DisplayHelpTextThisFrame(string text) => ClientRuntime.Show("help: " + text);

        public static class Fading
        {
            public static void FadeIn(int duration)
            {
                ClientRuntime.Me.FadedOutAt = long.MaxValue;
                ClientRuntime.Print("screen fading in");
            }
        }
    }
}

namespace CitizenFX.Core.Native
{
    public enum Hash : ulong
    {
        FORCE_ROOM_FOR_PED = 0x52923C4710DD9907,
    }

    public static class Function
    {
        /// <summary>
        /// Calls no native at all, unlike FiveM, which invokes the native named by the hash.
        /// </summary>
        public static void Call(Hash hash, params object[] args) { }
    }

    public static partial class API
    {
        private static readonly Dictionary<int, int> _headshots = new Dictionary<int, int>();
        private static int _lastHeadshot;

        public static string GetCurrentResourceName() => Runtime.Current?.ResourceName;

        public static string LoadResourceFile(string resource, string file) => ClientRuntime.LoadFile(resource, file);

        public static int PlayerPedId() => ClientRuntime.Me.Ped.Handle;

        public static int PlayerId() => ClientRuntime.Me.Id;

        /// <summary>
        /// Returns its argument unchanged, because PlayerId here already yields the server id; in
        /// FiveM the local player index and the server id are different numbers.
        /// </summary>
        public static int GetPlayerServerId(int player) => player;

        public static int GetHashKey(string name)
        {
            uint hash = 0;
            foreach (var c in name.ToLowerInvariant())
            {
                hash += c;
                hash += hash << 10;
                hash ^= hash >> 6;
            }
            hash += hash << 3;
            hash ^= hash >> 11;
            hash += hash << 15;
            return unchecked((int)hash);
        }

        public static void SendNuiMessage(string json) => ClientRuntime.Print("nui " + json);

        public static void SetNuiFocus(bool hasFocus, bool hasCursor) => ClientRuntime.Print($"nui focus {hasFocus} {hasCursor}");

        /// <summary>
        /// Registers nothing: ClientRuntime.Nui delivers a callback to any script with a handler
        /// for "__cfx_nui:" plus its name, whether or not the type was registered.
        /// </summary>
        public static void RegisterNuiCallbackType(string name) { }

        /// <summary>
        /// Both fixed at false here, whereas in FiveM they reflect the game's current HUD and pause
        /// menu state.
        /// </summary>
        public static bool IsHudHidden() => false;

        public static bool IsPauseMenuActive() => false;

        public static void StatSetFloat(uint stat, float value, bool save) { }

        public static void DoScreenFadeOut(int duration)
        {
            ClientRuntime.Me.FadedOutAt = Runtime.Now + duration;
            ClientRuntime.Print("screen fading out");
        }

        public static bool IsScreenFadedOut() => Runtime.Now >= ClientRuntime.Me.FadedOutAt;

        public static void DecorRegister(string name, int type) { }

        public static void DecorSetInt(int entity, string name, int value) => ClientRuntime.Entities[entity].Decors[name] = value;

        public static int DecorGetInt(int entity, string name) =>
            ClientRuntime.Entities.TryGetValue(entity, out var e) && e.Decors.TryGetValue(name, out var v) ? (int)v : 0;

        public static void DecorSetBool(int entity, string name, bool value) => ClientRuntime.Entities[entity].Decors[name] = value;

        public static bool DecorGetBool(int entity, string name) =>
            ClientRuntime.Entities.TryGetValue(entity, out var e) && e.Decors.TryGetValue(name, out var v) && (bool)v;

        /// <summary>Hides another player from this one (or shows them again).</summary>
        public static void NetworkConcealPlayer(int player, bool toggle, bool allowDamagingWhileConcealed)
        {
            if (toggle ? ClientRuntime.Me.Concealed.Add(player) : ClientRuntime.Me.Concealed.Remove(player))
                ClientRuntime.Print(toggle ? $"player {player} concealed" : $"player {player} visible");
        }

        public static bool NetworkIsPlayerConcealed(int player) => ClientRuntime.Me.Concealed.Contains(player);

        public static bool IsInteriorScene() => GetInteriorAtCoords(ClientRuntime.Me.Ped.Position.X, ClientRuntime.Me.Ped.Position.Y, ClientRuntime.Me.Ped.Position.Z) != 0;

        /// <summary>The interior (its place in the world's list, from 1) within reach of the point, or 0.</summary>
        public static int GetInteriorAtCoords(float x, float y, float z) =>
            ClientRuntime.Interiors.FindIndex(i => i.DistanceTo(new Vector3(x, y, z)) <= ClientRuntime.InteriorRadius) + 1;

        public static void RequestIpl(string name) => ClientRuntime.Print($"ipl loaded {name}");

        public static void RemoveIpl(string name) => ClientRuntime.Print($"ipl removed {name}");

        public static void LoadInterior(int interior) { }

        public static void DisableInterior(int interior, bool toggle) { }

        public static void ShutdownLoadingScreenNui() => ClientRuntime.Print("loading screen closed");

        public static void ForceSocialClubUpdate() => ClientRuntime.Print("game quit");

        public static void SwitchOutPlayer(int ped, int flags, int switchType) => ClientRuntime.Print("camera switched out to the clouds");

        public static void SwitchInPlayer(int ped) => ClientRuntime.Print("camera switched back in");

        public static string GetResourceKvpString(string key) => ClientRuntime.Me.Kvp.TryGetValue(key, out var value) ? value : null;

        public static void SetResourceKvp(string key, string value) => ClientRuntime.Me.Kvp[key] = value;

        public static bool IsControlJustPressed(int group, int control) => ClientRuntime.Me.JustPressed.Contains(control);

        /// <summary>
        /// Returns the bone id unchanged, whereas in FiveM the bone index is a different number
        /// from the bone id.
        /// </summary>
        public static int GetPedBoneIndex(int ped, int bone) => bone;

        /// <summary>
        /// Copies the target's position once and ignores the bone, offsets and rotation, so the
        /// entity does not follow the target afterwards as an attached entity does in FiveM.
        /// </summary>
        public static void AttachEntityToEntity(int entity, int to, int bone, float x, float y, float z, float rx, float ry, float rz, bool p9, bool softPinning, bool collision, bool isPed, int vertexIndex, bool fixedRot) =>
            ClientRuntime.Entities[entity].Position = ClientRuntime.Entities[to].Position;

        /// <summary>A headshot of a ped: its texture is drawn as "headshot of NAME" until it is unregistered.</summary>
        public static int RegisterPedheadshot(int ped)
        {
            _headshots[++_lastHeadshot] = ped;
            return _lastHeadshot;
        }

        /// <summary>
        /// Always ready and valid at once here, whereas in FiveM a headshot takes time to become
        /// ready.
        /// </summary>
        public static bool IsPedheadshotReady(int handle) => true;

        public static bool IsPedheadshotValid(int handle) => true;

        public static string GetPedheadshotTxdString(int handle) => $"headshot_{handle}";

        public static void UnregisterPedheadshot(int handle) => _headshots.Remove(handle);

        public static void DrawSprite(string dict, string name, float x, float y, float width, float height, float heading, int r, int g, int b, int a) =>
            ClientRuntime.Show($"sprite {(dict.StartsWith("headshot_") ? Headshot(int.Parse(dict.Substring(9))) : $"{dict}/{name}")} at {x:0.###},{y:0.###}");

        private static string Headshot(int handle) =>
            !_headshots.TryGetValue(handle, out var ped) ? "headshot released"
            : ClientRuntime.Entities.TryGetValue(ped, out var e) && ClientRuntime.Clients.TryGetValue(e.Player, out var c) ? $"headshot of {c.Name}"
            : $"headshot of ped {ped}";

        public static void SetTextScale(float scale, float size) { }

        public static void SetTextFont(int font) { }

        public static void SetTextColour(int r, int g, int b, int a) { }

        public static void BeginTextCommandDisplayText(string format) => _text = "";

        public static void AddTextComponentSubstringPlayerName(string text) => _text += text;

        public static void EndTextCommandDisplayText(float x, float y) => ClientRuntime.Show($"text {_text} at {x:0.###},{y:0.###}");

        private static string _text = "";
    }
}
