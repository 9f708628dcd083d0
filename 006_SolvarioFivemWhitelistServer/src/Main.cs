/*
 * Gates player connections through the connectqueue resource's join hook. On each join it waits
 * briefly, collects the player's Steam and Discord identifiers, asks the PhoenixCAD API for that
 * person's whitelist state, and then admits the player or rejects them with a message. On
 * admission it fires a new-connection event and grants ACE principal groups keyed by the player's
 * license identifier: one for each valid department short name and one for each recognized role
 * group. Settings are read from convars once, in the constructor, and every join shares them
 * through readonly fields. Failure paths log a line, and most also reject with a numbered error
 * code.
 */
using CitizenFX.Core;
using CitizenFX.Core.Native;
using Solvario.Fivem.Common.Server;
using Solvario.Fivem.Whitelist.Server.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Solvario.Fivem.Common;

namespace Solvario.Fivem.Whitelist.Server
{
    public class Main : ServerCommonScript
    {
        // API Key for PhoenixCAD, it is to be defined in the server.cfg
        internal readonly string _apiKey;
        // API URL for PhoenixCAD, defined in the server.cfg
        internal readonly string _apiUrl;
        /// <summary>
        /// Compared below only against the exact strings "false" and "true". Any other value, such
        /// as "True", matches neither branch, so whitelisted players are rejected with code 4.
        /// </summary>
        internal readonly string _apiDev;
        /// <summary>
        /// Passed to the queue's OnJoin registration along with the handler.
        /// </summary>
        internal readonly string _resourceName;

        public Main()
        {
            // The empty default is what OnPlayerJoin tests, so leaving this convar unset rejects
            // every join with code 1.
            _apiKey = API.GetConvar("phoenixcad_api_key", "");
            // Only a case-insensitive "true" selects the local endpoint. Anything else, including
            // an unset convar, uses the public API host.
            _apiUrl = API.GetConvar("api_local", "false").ToLower() == "true" ? "http://localhost:5000" : "https://api.phoenixcad.app";
            _apiDev = API.GetConvar("phoenixcad_dev_whitelist", "false");
            _resourceName = API.GetCurrentResourceName();

#pragma warning disable CS4014
            dynamic queueExports = Exports["connectqueue"].GetQueueExports();
            // The handler is invoked with the joining player's handle and a callback that decides
            // the connection.
            queueExports.OnJoin("", new Action<int, CallbackDelegate>(OnPlayerJoin), _resourceName);
#pragma warning restore CS4014
        }

        /// <summary>
        /// allow() with no argument admits the player, and allow(message) rejects them with that
        /// text. Every path except the unparseable-JSON one ends in one of these calls.
        /// </summary>
        internal async void OnPlayerJoin(int src, CallbackDelegate allow)
        {
            // Delay required to wait for some identifiers to load correctly.
            await BaseScript.Delay(100);
            // This check runs on each join rather than once at startup, so the player receives a
            // rejection message instead of hanging.
            if (_apiKey == "")
            {
                Debug.WriteLine($"WHITELIST: api_key convar is not set! Kicking.");
                allow("[PD WHITELIST] Internal Server Error. Please contact your CoC. Error Code: 1");
                return;
            }

            try
            {
                Player player = Players[src];
                if (player is null || player.Name is null)
                {
                    Debug.WriteLine($"WHITELIST: Handle {src} is not a valid player. Kicking.");
                    allow("[PD WHITELIST] Error. Please try again. Error Code: 2");
                    return;
                }

                // Builds a single log line, for example "Alice is connecting // id1 // id2", with
                // one " // " segment per identifier.
                string identifiers = $"{player.Name} is connecting";

                foreach (string id in player.SafeIdentifiers(true))
                {
                    identifiers += $" // {id}";
                }

                Debug.WriteLine($"WHITELIST: {identifiers}");

                var steam = GetSteamId(player, false);
                var discord = GetDiscordId(player, false);

                // Either identifier is enough. A missing one is interpolated into the query below
                // as an empty parameter value.
                if (string.IsNullOrWhiteSpace(steam) && string.IsNullOrWhiteSpace(discord))
                {
                    Debug.WriteLine($"WHITELIST: {player.Name} is not logged into Steam or Discord. Kicking.");
                    allow("[PD WHITELIST] You must be logged into Steam or Discord to join this server. Error Code: 3");
                    return;
                }

                // The API key travels in this header, not in the URL.
                Dictionary<string, string> headers = new Dictionary<string, string>
                {
                    { "X-PHOENIXCAD-FIVEMKEY", _apiKey }
                };

                var result = await _httpHelper.Request($"{_apiUrl}/api/users/getWhitelistStateByIdentifier?steam={steam}&discord={discord}", "GET", "", headers);

                // Only a 200 response has its body parsed. A 404 means the player is not listed
                // (code 5), and any other status logs the whole result and rejects with code 6.
                switch (result.status)
                {
                    case HttpStatusCode.OK:
                        WhitelistItem data = Json.Parse<WhitelistItem>(result.content);

                        if (data is null)
                        {
                            Debug.WriteLine($"WHITELIST: Provided JSON could not be cast to type WhitelistItem");
                            Debug.WriteLine($"{result.content}");
                            return;
                        }

                        // The dev convar picks which flag counts. With "true", only
                        // IsWhitelistedDev admits the player; with "false", only IsWhitelisted
                        // does.
                        if ((_apiDev == "false" && data.IsWhitelisted) || (_apiDev == "true" && data.IsWhitelistedDev))
                        {
                            Debug.WriteLine($"WHITELIST: {data.Name} ({player.Name}) is whitelisted, allowing connection.");
                            // The connection is admitted before any groups are granted, so the
                            // principals below are added afterwards, keyed by license rather than
                            // by handle.
                            allow();
                            BaseScript.TriggerEvent("PD:Server:Maintenance:NewConnection", GetLicenseId(player, false), data.Name, data.UserId);

                            // A user with neither roles nor departments skips both grant loops and
                            // the roles log line.
                            if (data.UserRoles.Count == 0 && data.UserDepartments.Count == 0)
                            {
                                return;
                            }

                            var id = GetLicenseId(player, false);

                            if (data.UserDepartments.Count > 0)
                            {
                                foreach (var dept in data.UserDepartments)
                                {
                                    var shortName = dept.Department?.ShortName;
                                    // The short name is interpolated into a console command, so
                                    // only letters, digits, underscore and hyphen are allowed. For
                                    // example, "LSPD" grants group.lspd, while "S.A.S.P" is
                                    // skipped.
                                    if (dept.Department?.ShortName != null && shortName.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '-'))
                                    {
                                        API.ExecuteCommand($"add_principal identifier.license:{id} group.{shortName.ToLower()}");
                                    }
                                }
                            }

                            // Users with departments but no roles return here, so the roles log
                            // line is not written for them.
                            if (data.UserRoles.Count == 0)
                            {
                                return;
                            }

                            List<string> userRoles = new List<string>();

                            foreach (var role in data.UserRoles)
                            {
                                var roleGroup = role.RoleGroup?.Name;
                                if (!string.IsNullOrWhiteSpace(roleGroup))
                                {
                                    // Every non-blank role name is recorded for the log line, even
                                    // if it maps to no group.
                                    userRoles.Add(roleGroup);
                                    string group = "";

                                    // Matching is exact and case-sensitive. For example, "Senior
                                    // Staff" maps to group.srstaff, while "staff" or an unknown
                                    // name yields null and no command is run.
                                    switch (roleGroup)
                                    {
                                        case "Root":
                                            group = "root";
                                            break;
                                        case "Admin":
                                            group = "admin";
                                            break;
                                        case "Senior Staff":
                                            group = "srstaff";
                                            break;
                                        case "Staff":
                                            group = "staff";
                                            break;
                                        case "SiT":
                                            group = "sit";
                                            break;
                                        case "Developer":
                                            group = "dev";
                                            break;
                                        case "World Perms":
                                            group = "worldperms";
                                            break;
                                        default:
                                            group = null;
                                            break;
                                    }

                                    if (!string.IsNullOrWhiteSpace(group))
                                    {
                                        API.ExecuteCommand($"add_principal identifier.license:{id} group.{group}");
                                    }
                                }
                            }

                            // Lists the raw role-group names, not the mapped ACE groups.
                            Debug.WriteLine($"WHITELIST: {data.Name} ({player.Name}) has the following roles: {string.Join(", ", userRoles)}");
                            return;
                        }
                        else
                        {
                            Debug.WriteLine($"WHITELIST: {player.Name} is not whitelisted for this server.");
                            allow("[PD WHITELIST] You are not whitelisted for this server. Contact your CoC if you believe there is an error. Error Code: 4");
                            return;
                        }
                    // A 404 is treated as not whitelisted rather than as a server error, so the
                    // message matches code 4 but carries code 5.
                    case HttpStatusCode.NotFound:
                        Debug.WriteLine($"WHITELIST: {player.Name} could not be found on the whitelist.");
                        allow("[PD WHITELIST] You are not whitelisted for this server. Contact your CoC if you believe there is an error. Error Code: 5");
                        return;
                    default:
                        Debug.WriteLine($"WHITELIST: Bad HTTP Response: {result.status}. Response:");
                        // Serializes the whole result, status and content included, for diagnosis.
                        Debug.WriteLine($"{Json.Stringify(result)}");
                        allow("[PD WHITELIST] Internal Server Error. Please contact your CoC. Error Code: 6");
                        return;
                }
            }
            catch (Exception e)
            {
                // Any exception in the lookup, the request, the parsing or the grants lands here
                // and rejects the player with code 7.
                Debug.WriteLine($"WHITELIST: Error. {e.Message}");
                Debug.WriteLine($"{e.InnerException}");
                allow("[PD WHITELIST] Internal Server Error. Please contact your CoC. Error Code: 7");
            }
        }
    }
}
