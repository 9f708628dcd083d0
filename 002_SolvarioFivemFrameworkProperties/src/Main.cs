using System.Collections.Generic;
using System.Linq;
using Solvario.Fivem.Common;
using Solvario.Fivem.Common.Server;
using Solvario.Fivem.Core.Models;
using CitizenFX.Core;

namespace Solvario.Fivem.Framework.Properties.Server
{
    public class Main : ServerCommonScript
    {
        /// <summary>
        /// Server ids of visitors an owner has let in. Each id is added at most once.
        /// </summary>
        internal List<int> _invitedPlayers = new List<int>();
        /// <summary>
        /// One pending knock per visitor. A new knock replaces the visitor's previous target.
        /// </summary>
        internal Dictionary<int, int> _pendingKnocks = new Dictionary<int, int>(); // Visitor Source -> Owner Source
        /// <summary>
        /// Keyed by server id, so a player holds at most one active property. Only verified owners
        /// are recorded here.
        /// </summary>
        internal Dictionary<int, CharacterProperty> _activePropertyInstances = new Dictionary<int, CharacterProperty>();

        /// <summary>
        /// When a player disconnects, we need to clean up all their active property instances
        /// and pending visit requests, so we don't have ghost players in those instances.
        /// </summary>
        [EventHandler("playerDropped")]
        internal void OnPlayerDropped([FromSource] Player plyr, string reason)
        {
            int plyrId = int.Parse(plyr.Handle);

            // Clear active property instance of the dropped player
            if (_activePropertyInstances.ContainsKey(plyrId))
            {
                CharacterProperty charHome = _activePropertyInstances[plyrId];

                int propertyInstance = GetPropertyInstanceNumber(charHome.CharacterPropertyId);

                _activePropertyInstances.Remove(plyrId);
            }

            // Check if player has an ongoing visit request to clear
            if (_pendingKnocks.ContainsKey(plyrId))
            {
                _pendingKnocks.Remove(plyrId);
            }

            // Clear any knocks towards the dropped player
            var pendingVisitRequests = _pendingKnocks.Where(x => x.Value == plyrId).Select(x => x.Key).ToList();
            foreach (var visitRequest in pendingVisitRequests)
            {
                _pendingKnocks.Remove(visitRequest);
            }
        }

        /// <summary>
        /// Record that the current character entered the specified property instance.
        /// </summary>
        [EventHandler("PD:Server:Properties:EnterProperty")]
        internal async void OnEnterProperty([FromSource] Player plyr, string charPropertyJson)
        {
            if (string.IsNullOrEmpty(charPropertyJson))
            {
                return;
            }

            var charProp = Json.Parse<CharacterProperty>(charPropertyJson);

            if (charProp == null)
            {
                return;
            }

            // Only the owner is recorded: the CAD must hold this ownership for one of the player's own
            // characters, so a visitor let in or a record of another character's home is not.
            var ownership = Json.Parse<CharacterProperty>(await ApiClient.PerformAsync($"property/ownerships/{charProp.CharacterPropertyId}", "GET"));
            var user = Json.Parse<User>(await ApiClient.PerformAsync($"users/getWhitelistStateByIdentifier?steam={GetSteamId(plyr, false)}&discord={GetDiscordId(plyr, false)}", "GET"));

            // A null API result also rejects the entry, since a null CharacterId never equals the
            // requested one and a null Any result is not true.
            if (ownership?.CharacterId != charProp.CharacterId || user?.Characters?.Any(c => c.CharacterId == charProp.CharacterId) != true)
            {
                return;
            }

            // The handle is parsed after the awaits. The new record replaces any property this
            // player had before.
            var plyrId = int.Parse(plyr.Handle);

            // Update active property instance of the player
            _activePropertyInstances[plyrId] = charProp;
        }

        /// <summary>
        /// Record that the current character left the property instance.
        /// </summary>
        [EventHandler("PD:Server:Properties:ExitProperty")]
        internal void OnExitProperty([FromSource] Player plyr)
        {
            int plyrId = int.Parse(plyr.Handle);

            // You can only have one active property instance at a time
            if (_activePropertyInstances.ContainsKey(plyrId))
            {
                _activePropertyInstances.Remove(plyrId);
            }
        }

        /// <summary>
        /// Player knocks at another player's door. We need to check if they are home at the moment,
        /// and if so, request them to respond to the knock.
        /// </summary>
        [EventHandler("PD:Server:Properties:RequestEntry")]
        internal void OnRequestEntry([FromSource] Player visitor, int targetCharacterId)
        {
            int visitorId = int.Parse(visitor.Handle);

            // check if the player is at home
            var activeProperty = _activePropertyInstances.FirstOrDefault(kvp => kvp.Value.CharacterId == targetCharacterId);

            if (activeProperty.Value == null)
            {
                visitor.TriggerEvent("PD:Client:Properties:EntryRequestResult", false, "The owner is not home at the moment, come back later.");
                return;
            }

            int ownerServerId = activeProperty.Key;

            // Send message to target player's client to ask if they are willing to accept the visitor now
            Player owner = Players[ownerServerId];

            if (owner == null)
            {
                visitor.TriggerEvent("PD:Client:Properties:EntryRequestResult", false, "The owner could not be found.");
                return;
            }

            // This overwrites any earlier knock by the visitor, so only the latest owner can
            // answer it.
            _pendingKnocks[visitorId] = ownerServerId;
            visitor.TriggerEvent("PD:Client:Properties:EntryRequestResult", true, "You knocked at the door! Waiting for a response from the owner...");
            owner.TriggerEvent("PD:Client:Properties:KnockReceived", visitorId, visitor.Name);
        }

        /// <summary>
        /// Player accepts or denies a knock at their door.
        /// </summary>
        [EventHandler("PD:Server:Properties:RespondToKnock")]
        internal void OnRespondToKnock([FromSource] Player owner, int visitorServerId, bool accepted)
        {
            int ownerServerId = int.Parse(owner.Handle);

            // Check that you are the owner of the property that the visitor is trying to enter
            if (!_pendingKnocks.ContainsKey(visitorServerId) || _pendingKnocks[visitorServerId] != ownerServerId)
            {
                return;
            }

            Player visitor = Players[visitorServerId];

            if (visitor == null)
            {
                // clean up and don't send anything back
                _pendingKnocks.Remove(visitorServerId);
                return;
            }

            try
            {
                // Check that the owner still has a valid propertyInstance
                if (!_activePropertyInstances.ContainsKey(ownerServerId))
                {
                    // These early returns skip the removal below, so the knock stays pending and
                    // can be answered again.
                    visitor.TriggerEvent("PD:Client:Properties:KnockResponseError", "The building elevator is down for maintenance");
                    return;
                }

                var charHome = _activePropertyInstances[ownerServerId];

                if (charHome == null)
                {
                    visitor.TriggerEvent("PD:Client:Properties:KnockResponseError", "You slipped on the wet stairs and came back down");
                    return;
                }

                if (charHome.Character == null)
                {
                    visitor.TriggerEvent("PD:Client:Properties:KnockResponseError", "The property owner is currently sleeping");
                    return;
                }

                var ownerName = charHome?.Character?.FirstName + " " + charHome?.Character?.LastName;
                if (accepted)
                {
                    visitor.TriggerEvent("PD:Client:Properties:KnockResponse", true, ownerName);

                    // The visitor is sent the owner's full property record to enter the same
                    // instance.
                    visitor.TriggerEvent("PD:Client:Properties:EnterProperty", Json.Stringify(charHome));

                    if (!_invitedPlayers.Contains(visitorServerId))
                    {
                        _invitedPlayers.Add(visitorServerId);
                    }

                    owner.TriggerEvent("PD:Client:Properties:VisitorEntered", visitor.Name);
                }
                else
                {
                    visitor.TriggerEvent("PD:Client:Properties:KnockResponse", false, ownerName);
                }

                // The knock is removed only after a response was sent. If an exception is thrown
                // first, it stays pending.
                _pendingKnocks.Remove(visitorServerId);
            }
            catch (System.Exception ex)
            {
                Debug.WriteLine(ex.Message);
                Debug.WriteLine(ex.StackTrace);
            }
        }

        /// <summary>
        /// Returns the instance number of a property instance.
        /// </summary>
        internal int GetPropertyInstanceNumber(int characterPropertyId)
        {
            // Instance numbers sit 1000 above the property id, so property 5 becomes instance
            // 1005.
            return 1000 + characterPropertyId;
        }
    }
}
