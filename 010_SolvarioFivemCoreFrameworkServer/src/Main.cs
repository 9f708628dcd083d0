using System;
using System.Collections.Generic;
using CitizenFX.Core;
using Solvario.Fivem.Common.Server;
using Solvario.Fivem.Core.Framework.Server.Api;

namespace Solvario.Fivem.Core.Framework.Server
{
    /// <summary>
    /// The framework's server script: answers the other scripts' callbacks through the CAD service.
    /// </summary>
    public class Main : ServerCommonScript
    {
        [EventHandler("PD:Server:CB:GetCurrentAop")]
        internal async void OnGetCurrentAop(string guid, List<object> args)
        {
            try
            {
                ReturnServerCallback(guid, await ApiClient.PerformAsync("aop", HttpMethod.GET));
            }
            catch (Exception e)
            {
                Debug.WriteLine($"FRAMEWORK: could not get the AOP: {e.Message}");
            }
        }
    }
}
