// Stand-in for the FiveM script runtime (not the real CitizenFX.Core): scripts, events with FiveM-like argument
// conversion, ticks, Delay and continuations, all run on the host's one loop thread.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CitizenFX.Core
{
    /// <summary>
    /// The scripts of one side: the server (Player 0) or one player's client.
    /// </summary>
    internal class ScriptContext
    {
        public ScriptContext(int player) { Player = player; }

        public readonly int Player;
        public readonly List<BaseScript> Scripts = new List<BaseScript>();
        public readonly Dictionary<(string, string), Delegate> Exports = new Dictionary<(string, string), Delegate>();
    }

    internal static class Runtime
    {
        internal static Action<string> Output = Console.WriteLine;
        internal static Func<int, object> SourcePlayer = id => null;
        internal static Action<ScriptContext, string, object[]> LocalEvent = (context, name, args) => { };
        internal static BaseScript Current;
        internal static ScriptContext CreatingContext;
        internal static string CreatingResource;
        internal static readonly List<ScriptContext> Contexts = new List<ScriptContext>();

        private static readonly ConcurrentQueue<(BaseScript, SendOrPostCallback, object)> _queue = new ConcurrentQueue<(BaseScript, SendOrPostCallback, object)>();
        private static readonly List<(long, TaskCompletionSource<bool>)> _timers = new List<(long, TaskCompletionSource<bool>)>();
        private static readonly Stopwatch _clock = Stopwatch.StartNew();

        internal static long Now => _clock.ElapsedMilliseconds;

        internal static void Print(string message) => Print(Current?.Context.Player ?? 0, message);

        internal static void Print(int player, string message) => Output($"[{(player == 0 ? "server" : player.ToString())}] {message}");

        internal static void Reset()
        {
            Contexts.Clear();
            Current = null;
            while (_queue.TryDequeue(out _)) { }
            lock (_timers) _timers.Clear();
        }

        internal static BaseScript Create(ScriptContext context, Type type, string resource)
        {
            CreatingContext = context;
            CreatingResource = resource;
            var previous = SynchronizationContext.Current;
            try
            {
                return (BaseScript)Activator.CreateInstance(type);
            }
            catch (TargetInvocationException e)
            {
                Print(context.Player, $"error creating {resource}: {e.InnerException}");
                return null;
            }
            finally
            {
                Current = null;
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        internal static Delegate Bind(object target, MethodInfo method)
        {
            var types = method.GetParameters().Select(p => p.ParameterType).Concat(new[] { method.ReturnType }).ToArray();
            return method.CreateDelegate(Expression.GetDelegateType(types), target);
        }

        internal static Task Delay(int msecs)
        {
            var tcs = new TaskCompletionSource<bool>();
            lock (_timers) _timers.Add((Now + msecs, tcs));
            return tcs.Task;
        }

        internal static void Post(BaseScript script, SendOrPostCallback callback, object state) => _queue.Enqueue((script, callback, state));

        /// <summary>
        /// One frame: due delays end, every tick whose last run has ended runs again, continuations run.
        /// </summary>
        internal static void Pump()
        {
            List<TaskCompletionSource<bool>> due;
            var now = Now;
            lock (_timers)
            {
                due = _timers.Where(t => t.Item1 <= now).Select(t => t.Item2).ToList();
                _timers.RemoveAll(t => t.Item1 <= now);
            }
            foreach (var tcs in due) tcs.TrySetResult(true);
            Drain();
            foreach (var script in Contexts.SelectMany(c => c.Scripts).ToArray())
            {
                foreach (var tick in script.Ticks.ToArray())
                {
                    if (script.RunningTicks.TryGetValue(tick, out var running) && !running.IsCompleted) continue;
                    if (running != null && running.IsFaulted) Print(script.Context.Player, $"error in a tick of {script.ResourceName}: {running.Exception.InnerException}");
                    RunIn(script, () => script.RunningTicks[tick] = tick());
                }
            }
            Drain();
        }

        private static void Drain()
        {
            while (_queue.TryDequeue(out var item))
            {
                if (item.Item1 == null || Contexts.Contains(item.Item1.Context))
                    RunIn(item.Item1, () => { item.Item2(item.Item3); return null; });
            }
        }

        internal static object RunIn(BaseScript script, Func<object> action)
        {
            var previous = SynchronizationContext.Current;
            var previousScript = Current;
            Current = script;
            SynchronizationContext.SetSynchronizationContext(script?.Sync);
            try
            {
                return action();
            }
            catch (Exception e)
            {
                var inner = e is TargetInvocationException ? e.InnerException : e;
                Print(script?.Context.Player ?? 0, $"error in {script?.ResourceName}: {inner}");
                return null;
            }
            finally
            {
                Current = previousScript;
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        /// <summary>
        /// Sends an event to the scripts of one side. Arguments are JSON tokens (or delegates), converted to each
        /// handler's parameter types as FiveM's serialiser would; a [FromSource] parameter gets the sender.
        /// </summary>
        internal static void Dispatch(ScriptContext context, string eventName, object[] args, int source)
        {
            LocalEvent(context, eventName, args);
            foreach (var script in context.Scripts.ToArray())
            {
                if (!script.Handlers.Entries.TryGetValue(eventName, out var entry)) continue;
                foreach (var handler in entry.Handlers.ToArray())
                {
                    RunIn(script, () => handler.DynamicInvoke(Arguments(handler, args, source)));
                }
            }
        }

        internal static object[] Arguments(Delegate handler, object[] args, int source)
        {
            var parameters = handler.Method.GetParameters();
            var values = new object[parameters.Length];
            int next = 0;
            for (int i = 0; i < parameters.Length; i++)
            {
                var type = parameters[i].ParameterType;
                if (parameters[i].IsDefined(typeof(FromSourceAttribute)))
                    values[i] = type == typeof(int) ? source : type == typeof(string) ? source.ToString() : SourcePlayer(source);
                else if (next < args.Length)
                    values[i] = Convert(args[next++], type);
                else
                    values[i] = parameters[i].HasDefaultValue ? parameters[i].DefaultValue : Default(type);
            }
            return values;
        }

        /// <summary>
        /// Runs a command of one side's scripts for a player (source) or the console (0); false when none has it.
        /// </summary>
        internal static bool Command(ScriptContext context, int source, string name, string[] args, string raw)
        {
            foreach (var script in context.Scripts.ToArray())
            {
                if (!script.Commands.TryGetValue(name, out var command)) continue;
                var values = command.Method.GetParameters().Select(p =>
                    p.ParameterType == typeof(int) ? source
                    : p.ParameterType == typeof(string[]) ? args
                    : p.ParameterType == typeof(List<object>) ? args.Cast<object>().ToList()
                    : p.ParameterType == typeof(string) ? raw
                    : SourcePlayer(source)).ToArray();
                RunIn(script, () => command.DynamicInvoke(values));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Calls a delegate with values of any type, each converted to its parameter type.
        /// </summary>
        internal static object InvokeLoose(Delegate method, object[] args)
        {
            if (method is CallbackDelegate callback) return callback(args);
            return method.DynamicInvoke(Arguments(method, args.Select(Wrap).ToArray(), 0));
        }

        internal static object Wrap(object value) =>
            value is Delegate || value is JToken ? value : value == null ? JValue.CreateNull() : JToken.FromObject(value);

        internal static object[] ParseArgs(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return new object[0];
            var reader = new JsonTextReader(new System.IO.StringReader(json)) { DateParseHandling = DateParseHandling.None };
            return JArray.Load(reader).Cast<object>().ToArray();
        }

        /// <summary>
        /// Delegates are sent as null in this stub, so a callback passed to the other side cannot
        /// be called there, unlike FiveM, which sends a function reference.
        /// </summary>
        internal static string Serialize(object[] args) =>
            JsonConvert.SerializeObject(args.Select(a => a is Delegate ? null : a).ToArray());

        private static object Default(Type type) => type.IsValueType ? Activator.CreateInstance(type) : null;

        internal static object Convert(object value, Type type)
        {
            if (value is Delegate method)
            {
                if (type.IsInstanceOfType(method)) return method;
                return new CallbackDelegate(args => InvokeLoose(method, args));
            }
            var token = value as JToken;
            if (token == null || token.Type == JTokenType.Null) return Default(type);
            if (type == typeof(object) || type == typeof(ExpandoObject) || type == typeof(IDictionary<string, object>) || type == typeof(List<object>))
                return Plain(token);
            if (type == typeof(string) && !(token is JValue)) return token.ToString(Formatting.None);
            return token.ToObject(type);
        }

        internal static object Plain(JToken token)
        {
            switch (token)
            {
                case JObject obj:
                    IDictionary<string, object> expando = new ExpandoObject();
                    foreach (var property in obj.Properties()) expando[property.Name] = Plain(property.Value);
                    return expando;
                case JArray array:
                    return array.Select(Plain).ToList();
                default:
                    return ((JValue)token).Value;
            }
        }
    }

    public struct Vector3
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3 Zero => new Vector3(0, 0, 0);

        public bool IsZero => X == 0 && Y == 0 && Z == 0;

        public float DistanceToSquared(Vector3 other) => (X - other.X) * (X - other.X) + (Y - other.Y) * (Y - other.Y) + (Z - other.Z) * (Z - other.Z);

        public float DistanceToSquared2D(Vector3 other) => (X - other.X) * (X - other.X) + (Y - other.Y) * (Y - other.Y);

        public float DistanceTo(Vector3 other) => (float)Math.Sqrt(DistanceToSquared(other));

        public static float Distance(Vector3 a, Vector3 b) => a.DistanceTo(b);

        public override string ToString() => $"{X:0.##} {Y:0.##} {Z:0.##}";
    }
}
