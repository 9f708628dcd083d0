/*
 * Polls a server callback for the current area of patrol, caches it in _currentAOP, and on each
 * change announces it in chat, sends it to clients and server listeners, and stores it in the
 * server-info convar. The aop command and the UpdateClient event only read the cache, so both see
 * null until the first callback answers.
 */
namespace Solvario.Fivem.Aop.Server
{
	using System;
	using System.Collections.Generic;
	using System.Threading.Tasks;
	using CitizenFX.Core;
	using Solvario.Fivem.Common.Server;
	using static CitizenFX.Core.Native.API;

	public class Main : ServerCommonScript
	{

		private string _currentAOP;

		public Main()
		{
			SetConvarServerInfo("AreaOfPatrol", "");
		}

		[Tick]
		internal async Task UpdateAOP()
		{

			TriggerServerCallback("PD:Server:CB:GetCurrentAop", new Action<string>(delegate (string aop) {
				// The first answer always differs from the initial null, so it is always
				// announced.
				if (aop != _currentAOP)
				{
					_currentAOP = aop;

					TriggerClientEvent("chat:addMessage", new
					{
						args = new[] { "[^1AOP^7] Area of patrol has been set to: ^3" + _currentAOP + "^7" }
					});

					TriggerClientEvent("PD:Client:Framework:SendAop", _currentAOP);
					TriggerEvent("AreaOfPatrol", _currentAOP);
					SetConvarServerInfo("AreaOfPatrol", _currentAOP);
				}
			}));

			// Spaces polls about 15 seconds apart.
			await Delay(15000);
		}

		[Command("aop")]
		internal void OnAOPCommand(int src, List<object> args, string raw)
		{
			Player user = Players[src];
			if (_currentAOP != null)
			{
				user.TriggerEvent("chat:addMessage", new
				{
					args = new[] { $"[^1AOP^7] Current area of patrol set to: ^3{_currentAOP.Replace("\"", "")}^7." }
				});
			}
			else
			{
				user.TriggerEvent("chat:addMessage", new
				{
					args = new[] { "[^1AOP^7] Unable to retrieve the current area of patrol." }
				});
			}
		}

		[EventHandler("PD:Server:Aop:UpdateClient")]
		internal void OnAopUpdateRequest([FromSource] Player p)
		{
			TriggerClientEvent(p, "PD:Client:Framework:SendAop", _currentAOP);
		}

	}
}
