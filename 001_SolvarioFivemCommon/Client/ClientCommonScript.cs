using System;
using System.Linq;
using System.Threading.Tasks;
using CitizenFX.Core;
using CitizenFX.Core.Native;

namespace Solvario.Fivem.Common.Client
{
    /// <summary>
    /// The base of every client script: the local player, ped and vehicle, server callbacks, and what Draw keeps
    /// on screen for this resource.
    /// </summary>
    public abstract class ClientCommonScript : BaseScript
    {
        private readonly CallbackRegistry _callbacks = new CallbackRegistry();

        protected ClientCommonScript()
        {
            Draw.Forget();
            Tick += Draw.DrawFrame;
        }

        public static Player ClientPlayer => Game.Player;

        public static Ped ClientPed => Game.PlayerPed;

        /// <summary>
        /// The vehicle the ped is in; its Exists() is false on foot.
        /// </summary>
        public static Vehicle ClientCurrentVehicle => ClientPed.CurrentVehicle;

        /// <summary>
        /// Asks the server: server event name (guid, args); the answer comes back as PD:Client:CB:Response.
        /// </summary>
        public void TriggerServerCallback(string eventName, Delegate callback, params object[] args)
        {
            TriggerServerEvent(eventName, _callbacks.Add(callback), args.ToList());
        }

        /// <summary>
        /// Answers a callback the server asked of this client.
        /// </summary>
        public void ReturnServerCallback(string guid, object value)
        {
            TriggerServerEvent("PD:Server:CB:Response", guid, value);
        }

        [EventHandler("PD:Client:CB:Response")]
        internal void OnClientCallbackResponse(string guid, object value)
        {
            _callbacks.Resolve(guid, value);
        }

        /// <summary>
        /// How long a tick that draws nothing every frame should wait: longer the more players are around.
        /// </summary>
        public async Task<int> GetBestPerformanceInterval()
        {
            return Math.Min(1000, 100 + 10 * new PlayerList().Count());
        }
    }
}
