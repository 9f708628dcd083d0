using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Solvario.Fivem.Common
{
    /// <summary>
    /// The pending side of a server callback: each callback is kept under a new guid until its answer comes back,
    /// then called once with the answer converted to its parameter type.
    /// </summary>
    public class CallbackRegistry
    {
        private readonly Dictionary<string, Delegate> _pending = new Dictionary<string, Delegate>();

        public string Add(Delegate callback)
        {
            var guid = Guid.NewGuid().ToString();
            _pending[guid] = callback;
            return guid;
        }

        /// <summary>
        /// False when no callback waits under that guid (another script's call).
        /// </summary>
        public bool Resolve(string guid, object value)
        {
            if (guid == null || !_pending.TryGetValue(guid, out var callback)) return false;
            _pending.Remove(guid);
            var parameters = callback.Method.GetParameters();
            callback.DynamicInvoke(parameters.Length == 0 ? new object[0] : new[] { ConvertTo(value, parameters[0].ParameterType) });
            return true;
        }

        internal static object ConvertTo(object value, Type type)
        {
            if (value == null) return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
            if (type.IsInstanceOfType(value)) return value;
            if (type == typeof(string)) return value is string ? value : Json.Stringify(value);
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (value is string text && target != typeof(string))
            {
                if (string.IsNullOrWhiteSpace(text)) return null;
                return JToken.Parse(text).ToObject(target);
            }
            return JToken.FromObject(value).ToObject(target);
        }
    }
}
