using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CitizenFX.Core;

namespace Solvario.Fivem.Common.Server
{
    /// <summary>
    /// The base of every server script: server callbacks (to other server scripts and back to clients) and the
    /// player's identifiers.
    /// </summary>
    public abstract class ServerCommonScript : BaseScript
    {
        private readonly CallbackRegistry _callbacks = new CallbackRegistry();

        protected readonly HttpHelper _httpHelper = new HttpHelper();

        /// <summary>
        /// Asks a server script: local event name (guid, args); the answer comes back as PD:Server:CB:Response.
        /// </summary>
        public void TriggerServerCallback(string eventName, Delegate callback, params object[] args)
        {
            TriggerEvent(eventName, _callbacks.Add(callback), args.ToList());
        }

        public void ReturnServerCallback(string guid, object value)
        {
            TriggerEvent("PD:Server:CB:Response", guid, value);
        }

        public void ReturnClientCallback(Player player, string guid, object value)
        {
            player.TriggerEvent("PD:Client:CB:Response", guid, value);
        }

        /// <summary>
        /// Answers a client's callback with what the call gives, or with null when it fails.
        /// </summary>
        protected async Task Answer(Player player, string guid, Func<Task<object>> call)
        {
            object value = null;
            try
            {
                value = await call();
            }
            catch (Exception e)
            {
                Debug.WriteLine($"{GetType().Namespace}: {e.Message}");
            }
            ReturnClientCallback(player, guid, value);
        }

        [EventHandler("PD:Server:CB:Response")]
        internal void OnServerCallbackResponse(string guid, object value)
        {
            _callbacks.Resolve(guid, value);
        }

        public static string GetSteamId(Player player, bool withPrefix) => GetIdentifier(player, "steam", withPrefix);

        public static string GetDiscordId(Player player, bool withPrefix) => GetIdentifier(player, "discord", withPrefix);

        public static string GetLicenseId(Player player, bool withPrefix) => GetIdentifier(player, "license", withPrefix);

        /// <summary>
        /// The identifier's value, with its "type:" prefix when asked; "" when the player has none of that type.
        /// </summary>
        private static string GetIdentifier(Player player, string type, bool withPrefix)
        {
            var value = player.Identifiers[type];
            if (string.IsNullOrEmpty(value)) return "";
            return withPrefix ? $"{type}:{value}" : value;
        }
    }

    public static class PlayerExtensions
    {
        /// <summary>
        /// The player's identifiers but the IP one, with or without their "type:" prefix.
        /// </summary>
        public static IEnumerable<string> SafeIdentifiers(this Player player, bool withPrefix)
        {
            return player.Identifiers
                .Where(id => !id.StartsWith("ip:", StringComparison.Ordinal))
                .Select(id => withPrefix ? id : id.Substring(id.IndexOf(':') + 1));
        }
    }
}
