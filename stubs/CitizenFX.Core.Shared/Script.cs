// Stand-in for the FiveM script runtime (not the real CitizenFX.Core): the part that the server and the client
// stand-ins share, compiled into both. BaseScript, its event handlers, exports, ticks and Delay, the attributes,
// CallbackDelegate and Debug. The host (stubs/FxHost) drives it through ServerRuntime and ClientRuntime.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace CitizenFX.Core
{
    public delegate object CallbackDelegate(params object[] args);

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class EventHandlerAttribute : Attribute
    {
        public EventHandlerAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class CommandAttribute : Attribute
    {
        public CommandAttribute(string command) { Command = command; }
        public string Command { get; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class TickAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class FromSourceAttribute : Attribute { }

    public class EventHandlerEntry
    {
        internal readonly List<Delegate> Handlers = new List<Delegate>();

        public static EventHandlerEntry operator +(EventHandlerEntry entry, Delegate handler)
        {
            entry.Handlers.Add(handler);
            return entry;
        }

        public static EventHandlerEntry operator -(EventHandlerEntry entry, Delegate handler)
        {
            entry.Handlers.Remove(handler);
            return entry;
        }
    }

    public class EventHandlerDictionary
    {
        internal readonly Dictionary<string, EventHandlerEntry> Entries = new Dictionary<string, EventHandlerEntry>();

        public EventHandlerEntry this[string name]
        {
            get
            {
                if (!Entries.TryGetValue(name, out var entry)) Entries[name] = entry = new EventHandlerEntry();
                return entry;
            }
            set { Entries[name] = value; }
        }
    }

    /// <summary>
    /// Exports of the scripts of one side (the server, or one player's client): Add registers one of this
    /// resource's, the indexer gives another resource's, or null when that resource exports nothing.
    /// </summary>
    public class ExportDictionary
    {
        private readonly ScriptContext _context;
        private readonly string _resource;

        internal ExportDictionary(ScriptContext context, string resource)
        {
            _context = context;
            _resource = resource;
        }

        public dynamic this[string resource] =>
            _context.Exports.Keys.Any(k => k.Item1 == resource) ? new ExportSet(_context, resource) : null;

        public void Add(string name, Delegate method) => _context.Exports[(_resource, name)] = method;
    }

    internal class ExportSet : DynamicObject
    {
        private readonly ScriptContext _context;
        private readonly string _resource;

        public ExportSet(ScriptContext context, string resource)
        {
            _context = context;
            _resource = resource;
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            result = null;
            if (!_context.Exports.TryGetValue((_resource, binder.Name), out var method)) return false;
            result = Runtime.InvokeLoose(method, args);
            return true;
        }
    }

    public abstract partial class BaseScript
    {
        internal readonly ScriptContext Context;
        internal readonly string ResourceName;
        internal readonly ScriptSync Sync;
        internal readonly List<Func<Task>> Ticks = new List<Func<Task>>();
        internal readonly Dictionary<Func<Task>, Task> RunningTicks = new Dictionary<Func<Task>, Task>();
        internal readonly Dictionary<string, Delegate> Commands = new Dictionary<string, Delegate>();

        protected BaseScript()
        {
            Context = Runtime.CreatingContext;
            ResourceName = Runtime.CreatingResource;
            Sync = new ScriptSync(this);
            Exports = new ExportDictionary(Context, ResourceName);
            Context.Scripts.Add(this);
            Runtime.Current = this;
            SynchronizationContext.SetSynchronizationContext(Sync);

            for (var type = GetType(); type != typeof(BaseScript); type = type.BaseType)
            {
                foreach (var method in type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    foreach (var handler in method.GetCustomAttributes<EventHandlerAttribute>())
                        Handlers[handler.Name] += Runtime.Bind(this, method);
                    var command = method.GetCustomAttribute<CommandAttribute>();
                    if (command != null) Commands[command.Command] = Runtime.Bind(this, method);
                    if (method.GetCustomAttribute<TickAttribute>() != null)
                    {
                        var tick = method;
                        Ticks.Add(() => (Task)tick.Invoke(this, null));
                    }
                }
            }
        }

        internal readonly EventHandlerDictionary Handlers = new EventHandlerDictionary();

        protected EventHandlerDictionary EventHandlers => Handlers;

        protected ExportDictionary Exports { get; }

        protected event Func<Task> Tick
        {
            add { Ticks.Add(value); }
            remove { Ticks.Remove(value); }
        }

        public static Task Delay(int msecs) => Runtime.Delay(msecs);

        public static void TriggerEvent(string eventName, params object[] args)
        {
            var context = Runtime.Current?.Context;
            // The event is dropped when no script is current, for example when host code calls
            // this outside a script's turn. In FiveM, TriggerEvent fires from any code. Here the
            // event also reaches only the scripts on the same side as the current script.
            if (context != null) Runtime.Dispatch(context, eventName, args.Select(Runtime.Wrap).ToArray(), 0);
        }
    }

    public static class Debug
    {
        public static void WriteLine(string message) => Runtime.Print(message);
    }

    /// <summary>
    /// Brings a script's awaited continuations back to the host's loop, with that script current.
    /// </summary>
    internal class ScriptSync : SynchronizationContext
    {
        private readonly BaseScript _script;

        public ScriptSync(BaseScript script) { _script = script; }

        public override void Post(SendOrPostCallback callback, object state) => Runtime.Post(_script, callback, state);

        public override void Send(SendOrPostCallback callback, object state) => callback(state);
    }
}
