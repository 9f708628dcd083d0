/*
 * Lets a player show a driver's license, fake license or badge to another player by handle,
 * relaying between clients. Each command checks the requested handle against the current player
 * list and sends its own client event with that handle, or 0 when no valid target was given. The
 * server events then forward the sender's payload to the target, log who showed what to whom, and
 * use names from the last player list update where available.
 */
#region using

using System;
using System.Collections.Generic;
using Solvario.Fivem.Common;
using Solvario.Fivem.Common.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CitizenFX.Core;

#endregion

namespace Solvario.Fivem.ShowId.Server
{
    public class Main : ServerCommonScript
    {
        /// <summary>
        /// Keyed by numeric player handle; when a handle is missing, lookups fall back to
        /// Player.Name.
        /// </summary>
        private Dictionary<int, string> _playerNames = new Dictionary<int, string>();

        [Command("showid")]
        internal void OnShowIdCommand([FromSource] Player src, string[] args)
        {
            // With no source player there is nobody to send the client event to, so the command
            // does nothing.
            if (src == null) return;

            // Only one numeric argument naming a player in Players selects a target; for example
            // "/showid 7" with player 7 present sends 7.
            if (args.Length == 1 && args[0] != null && int.TryParse(args[0], out var handle))
            {
                var target = Players[handle];
                if (target != null)
                {
                    src.TriggerEvent($"PD:Client:ShowId:Display", handle);
                    return;
                }
            }

            // Any other input (no argument, extra arguments, non-numeric text or an absent player)
            // sends 0 instead.
            src.TriggerEvent($"PD:Client:ShowId:Display", 0);
        }

        [Command("showfakeid")]
        internal void OnShowFakeIdCommand([FromSource] Player src, string[] args)
        {
            if (src == null) return;

            // Same target check and 0 fallback as the showid command.
            if (args.Length == 1 && args[0] != null && int.TryParse(args[0], out var handle))
            {
                var target = Players[handle];
                if (target != null)
                {
                    src.TriggerEvent($"PD:Client:ShowId:DisplayFake", handle);
                    return;
                }
            }

            src.TriggerEvent($"PD:Client:ShowId:DisplayFake", 0);
        }

        [Command("showbadge")]
        internal void OnShowBadgeCommand([FromSource] Player src, string[] args)
        {
            if (src == null) return;

            // Same target check and 0 fallback as the showid command.
            if (args.Length == 1 && args[0] != null && int.TryParse(args[0], out var handle))
            {
                var target = Players[handle];
                if (target != null)
                {
                    src.TriggerEvent($"PD:Client:ShowId:DisplayBadge", handle);
                    return;
                }
            }

            src.TriggerEvent($"PD:Client:ShowId:DisplayBadge", 0);
        }

        [EventHandler("PD:Server:ShowId:Display")]
        internal void OnDisplayId([FromSource] Player player, int handle, string licenseObj, bool isFake)
        {
            // The handle arrives from a client, so the target is looked up again and the event is
            // dropped if no such player is present.
            var target = Players[handle];
            if (target != null)
            {

                var playerName = _playerNames.ContainsKey(int.Parse(player.Handle)) ? _playerNames[int.Parse(player.Handle)] : player.Name;
                var targetName = _playerNames.ContainsKey(int.Parse(target.Handle)) ? _playerNames[int.Parse(target.Handle)] : target.Name;
                
                Debug.WriteLine($"SHOWID: {playerName} ({player.Handle}) has showed a {(isFake ? "fake " : "")}driver's license to {targetName} ({target.Handle})");

                // The license payload is forwarded unchanged, along with the sender's handle so
                // the recipient's client gets who showed it.
                target.TriggerEvent($"PD:Client:ShowId:DisplayId", licenseObj, isFake, player.Handle);
            }
        }

        [EventHandler("PD:Server:ShowId:DisplayBadge")]
        internal void OnDisplayBadge([FromSource] Player player, int handle, string badgeObj)
        {
            var target = Players[handle];
            if (target != null)
            {

                var playerName = _playerNames.ContainsKey(int.Parse(player.Handle)) ? _playerNames[int.Parse(player.Handle)] : player.Name;
                var targetName = _playerNames.ContainsKey(int.Parse(target.Handle)) ? _playerNames[int.Parse(target.Handle)] : target.Name;

                Debug.WriteLine($"SHOWID: {playerName} ({player.Handle}) has showed their badge to {targetName} ({target.Handle})");

                // The argument order differs from the license event: the sender's handle comes
                // first, then the badge payload.
                target.TriggerEvent($"PD:Client:ShowId:ShowBadge", player.Handle, badgeObj);
            }
        }

        [EventHandler("PD:Server:UpdatedPlayerList")]
        private void OnUpdatedPlayerList(string json)
        {
            // Replaces the whole map rather than merging, so any handle absent from the new JSON
            // falls back to Player.Name.
            _playerNames = Json.Parse<Dictionary<int, string>>(json);
        }
    }
}
