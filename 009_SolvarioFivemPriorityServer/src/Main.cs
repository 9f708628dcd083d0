/*
 * Tracks one server-wide priority state: an owner's display name and license, a cooldown timer
 * expiry, a staff hold expiry, and a forced-end deadline, with the times stored as UTC tick
 * counts. Client events ask to start, transfer, end or hold a priority. Each handler checks the
 * current state and replies in chat when it refuses; otherwise it changes the fields and sends the
 * whole state to clients through UpdateClientPriorityState. When the owner disconnects, a
 * five-minute deadline is set, and a per-tick check later ends the priority; reconnecting first
 * cancels it. Display names come from a player list that a separate event replaces.
 */
using CitizenFX.Core;
using CitizenFX.Core.Native;

using Solvario.Fivem.Common;
using Solvario.Fivem.Common.Server;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Solvario.Fivem.Priority.Server
{
    public class Main : ServerCommonScript
    {
        /// <summary>
        /// Null means no hold. A hold blocks new starts while its tick value is still in the
        /// future; an expired value stays in place and simply stops blocking.
        /// </summary>
        private long? _priorityHoldExpiresAt = null;
        /// <summary>
        /// Cooldown set when a priority ends. A start is refused while this is later than now.
        /// </summary>
        private long? _priorityTimerExpiresAt = null;
        /// <summary>
        /// Set only when the owner drops. A non-null value also means the owner is away, which is
        /// the condition transfer checks for.
        /// </summary>
        private long? _priorityForceEndAt = null;

        /// <summary>
        /// Every handler treats a non-null owner name as meaning a priority is active.
        /// </summary>
        private string _priorityOwnerName = null;
        private string _priorityOwnerLicense = null;

        /// <summary>
        /// Keys are player handles parsed to int. Players missing from the map fall back to
        /// player.Name.
        /// </summary>
        private Dictionary<int, string> _playerNames = new Dictionary<int, string>();

        public Main() { }

        /// <summary>
        /// Runs every server tick. Once the forced-end deadline passes, it ends the priority and
        /// starts a fixed 20-minute cooldown. For example, if the owner drops at T, the deadline is
        /// T+5 min and the cooldown lasts until about T+25 min.
        /// </summary>
        [Tick]
        private async Task OnPriorityOwnerConnectedCheck()
        {
            if (_priorityForceEndAt is long end)
            {
                if (end < DateTime.UtcNow.Ticks)
                {
                    _priorityOwnerName = null;
                    _priorityOwnerLicense = null;
                    _priorityTimerExpiresAt = DateTime.UtcNow.AddMinutes(20).Ticks;

                    // Clearing the deadline stops later ticks from ending the priority again.
                    _priorityForceEndAt = null;

                    UpdateClientPriorityState();
                }
            }
        }

        [EventHandler("playerDropped")]
        private void OnPlayerDropped([FromSource] Player player, string reason)
        {
            // The owner is matched by license, not by name. The name check ensures a priority is
            // actually running.
            if (_priorityOwnerName != null && _priorityOwnerLicense == player.Identifiers["license"])
            {
                // Five-minute grace period. Clients receive this deadline in the state update.
                _priorityForceEndAt = DateTime.UtcNow.AddMinutes(5).Ticks;

                UpdateClientPriorityState();
            }
        }

        [EventHandler("playerConnecting")]
        private void OnPlayerConnecting([FromSource] Player player)
        {
            if (_priorityOwnerName != null && _priorityOwnerLicense == player.Identifiers["license"])
            {
                // Reconnecting inside the grace period cancels the pending forced end, so the
                // owner keeps the priority.
                _priorityForceEndAt = null;
                UpdateClientPriorityState();
            }
        }

        [EventHandler("PD:Server:Priority:CharacterSelected")]
        private void OnClientCharacterSelected([FromSource] Player player)
        {
            // Sends the state only to this player, so a client that selects a character later
            // still gets the current state.
            UpdateClientPriorityState(player);
        }

        [EventHandler("PD:Server:Priority:RequestHelp")]
        private void OnClientRequestPriorityHelp([FromSource] Player player)
        {
            player.TriggerEvent(
                "chat:addMessage",
                new { args = new[] { "[^1Priority^7] ^3Usage: /priority [start(s)|end(e) *f*|hold(h) <seconds>]" } });
        }

        [EventHandler("PD:Server:Priority:OnClientStart")]
        private void OnClientStartPriority([FromSource] Player player)
        {
            // Existing priority, deny new one
            if (_priorityOwnerName != null)
            {
                player.TriggerEvent(
                    "chat:addMessage",
                    new { args = new[] { "[^1Priority^7] There is already an ongoing priority." } });

                return;
            }

            // Active priority timer? deny
            if (_priorityTimerExpiresAt is long timer)
            {
                if (timer > DateTime.UtcNow.Ticks)
                {
                    player.TriggerEvent(
                        "chat:addMessage",
                        new { args = new[] { "[^1Priority^7] There is currently an active priority timer." } });

                    return;
                }
            }

            // Active priority hold? deny
            if (_priorityHoldExpiresAt is long hold)
            {
                if (hold > DateTime.UtcNow.Ticks)
                {
                    player.TriggerEvent(
                        "chat:addMessage",
                        new { args = new[] { "[^1Priority^7] There is currently an active priority hold." } });

                    return;
                }
            }

            // Uses the name from the shared player list when one exists for this handle, and
            // otherwise the player's own name.
            string name = _playerNames.ContainsKey(int.Parse(player.Handle))
                ? _playerNames[int.Parse(player.Handle)]
                : player.Name;

            Debug.WriteLine($"PRIORITY: {name} ({player.Handle}) started a priority.");

            _priorityOwnerName = name;
            _priorityOwnerLicense = player.Identifiers["license"];

            UpdateClientPriorityState();
        }

        [EventHandler("PD:Server:Priority:OnClientTransfer")]
        private void OnClientTransferPriority([FromSource] Player player)
        {
            // No active priority, deny transfer
            if (_priorityOwnerName == null)
            {
                player.TriggerEvent(
                    "chat:addMessage",
                    new { args = new[] { "[^1Priority^7] There is no current active priority to transfer ownership for." } });

                return;
            }

            // Transfer is allowed only while a forced-end deadline is pending, meaning the owner
            // has dropped and the grace period is running.
            if (_priorityForceEndAt == null)
            {
                player.TriggerEvent(
                    "chat:addMessage",
                    new { args = new[] { "[^1Priority^7] The starter of the priority must be disconnected from the server in order to transfer ownership." } });

                return;
            }

            string name = _playerNames.ContainsKey(int.Parse(player.Handle))
                ? _playerNames[int.Parse(player.Handle)]
                : player.Name;

            Debug.WriteLine($"PRIORITY: {name} ({player.Handle}) transferred the ownership of the current priority.");

            _priorityOwnerName = name;
            _priorityOwnerLicense = player.Identifiers["license"];

            // Clears the deadline so the tick check does not end the new owner's priority.
            _priorityForceEndAt = null;

            UpdateClientPriorityState();
        }

        [EventHandler("PD:Server:Priority:OnClientEnd")]
        private void OnClientEndPriority([FromSource] Player player, double timerDuration = 45d)
        {
            // No active priority, deny end
            if (_priorityOwnerName == null)
            {
                player.TriggerEvent(
                    "chat:addMessage",
                    new { args = new[] { "[^1Priority^7] There is no current active priority to end." } });

                return;
            }

            // No active priority ownership
            if (_priorityOwnerLicense != player.Identifiers["license"] && !API.IsPlayerAceAllowed(player.Handle, "vMenu.Staff"))
            {
                player.TriggerEvent(
                    "chat:addMessage",
                    new { args = new[] { "[^1Priority^7] Only the starter of the priority may end the priority." } });

                return;
            }

            // The range is inclusive. NaN fails both comparisons, so it is rejected too.
            if (!(timerDuration >= 0 && timerDuration <= 60))
            {
                player.TriggerEvent(
                    "chat:addMessage",
                    new { args = new[] { "[^1Priority^7] Priority timer duration must be between 0 and 60 minutes." } });

                return;
            }

            string name = _playerNames.ContainsKey(int.Parse(player.Handle))
                ? _playerNames[int.Parse(player.Handle)]
                : player.Name;

            Debug.WriteLine($"PRIORITY: {name} ({player.Handle}) ended the current priority.");

            _priorityOwnerName = null;
            _priorityOwnerLicense = null;
            // A value of 0 puts the expiry at the present moment, and start's "timer > now" check
            // treats it as no cooldown. A value of 60 blocks starts for an hour.
            _priorityTimerExpiresAt = DateTime.UtcNow.AddMinutes(timerDuration).Ticks;

            UpdateClientPriorityState();
        }

        [EventHandler("PD:Server:Priority:OnClientHold")]
        private void OnClientHoldPriority([FromSource] Player player, double holdDuration = 0d)
        {
            // Only players with the vMenu.Staff ace may place or clear a hold.
            if (!API.IsPlayerAceAllowed(player.Handle, "vMenu.Staff"))
            {
                player.TriggerEvent(
                    "chat:addMessage",
                    new { args = new[] { "[^1Priority^7] You do not have access to this command." } });

                return;
            }

            // Zero clears any hold without checking the range.
            if (holdDuration == 0)
            {
                _priorityHoldExpiresAt = null;
            }
            else
            {
                if (holdDuration > 60)
                {
                    player.TriggerEvent(
                        "chat:addMessage",
                        new { args = new[] { "[^1Priority^7] Priority hold duration must be between 0 and 60 minutes." } });

                    return;
                }

                // Example: a holdDuration of 10 blocks starts until ten minutes from now.
                _priorityHoldExpiresAt = DateTime.UtcNow.AddMinutes(holdDuration).Ticks;
            }

            string name = _playerNames.ContainsKey(int.Parse(player.Handle))
                ? _playerNames[int.Parse(player.Handle)]
                : player.Name;

            Debug.WriteLine($"PRIORITY: {name} ({player.Handle}) created a priority hold for {holdDuration} minute(s).");

            // Placing or clearing a hold also ends any current priority and drops the cooldown and
            // any pending forced end.
            _priorityOwnerName = null;
            _priorityOwnerLicense = null;
            _priorityTimerExpiresAt = null;

            _priorityForceEndAt = null;

            UpdateClientPriorityState();
        }

        [EventHandler("PD:Server:UpdatedPlayerList")]
        private void OnUpdatedPlayerList(string json)
        {
            // Replaces the whole map rather than merging into it.
            _playerNames = Json.Parse<Dictionary<int, string>>(json);
        }

        /// <summary>
        /// With no player, the state goes to every client; otherwise it goes only to that player.
        /// The four values are always sent in the same order: owner name, timer expiry, hold
        /// expiry, then forced-end deadline, with the last three as nullable ticks.
        /// </summary>
        private void UpdateClientPriorityState(Player player = null)
        {
            if (player == null)
            {
                BaseScript.TriggerClientEvent(
                    "PD:Client:Priority:OnStateUpdated",
                    _priorityOwnerName,
                    _priorityTimerExpiresAt,
                    _priorityHoldExpiresAt,
                    _priorityForceEndAt);
            }
            else
            {
                player.TriggerEvent(
                    "PD:Client:Priority:OnStateUpdated",
                    _priorityOwnerName,
                    _priorityTimerExpiresAt,
                    _priorityHoldExpiresAt,
                    _priorityForceEndAt);
            }
        }
    }
}
