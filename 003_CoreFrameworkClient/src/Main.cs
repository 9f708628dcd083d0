/*
 * Runs the client side of a FiveM character-selection framework. The constructor wires the
 * chat-template event, spawn locations, an export, the AOP request, the NUI callbacks and the chat
 * templates, then fetches the user from the server and opens the menu. Every handler shares the
 * user, settings and chosen-character fields. LoadFramework refreshes the user and settings and
 * then toggles the menu, while the NUI callbacks change the cached user and redraw it through
 * OpenNUI. Choosing a character announces it through events and replicated state bags, then moves
 * the ped directly or through a timed cloud switch, and settings are kept in resource KVP storage.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;

using CitizenFX.Core;
using CitizenFX.Core.Native;

using Solvario.Fivem.Common;
using Solvario.Fivem.Common.Client;
using Solvario.Fivem.Core.Framework.Common;
using Solvario.Fivem.Core.Models;

using static CitizenFX.Core.Native.API;
using static Solvario.Fivem.Common.Client.ClientCommonScript;
using static Solvario.Fivem.Common.Json;
using static Solvario.Fivem.Common.Utils;

namespace Core.Framework.Client
{
    /// <summary>
    /// Commands, event handlers and NUI callbacks all read and write the fields below, so the order
    /// in which they arrive decides what the menu shows.
    /// </summary>
    public class Main : ClientCommonScript
    {
        /// <summary>
        /// ToggleNUI flips this flag, and OpenNUI and CloseNUI set it outright; LoadFramework
        /// relies on it, so calling LoadFramework while the menu is open closes it rather than
        /// refreshing it.
        /// </summary>
        private bool _isUIOpen;
        /// <summary>
        /// Becomes true after the first successful character pick and is sent to the UI as
        /// characterEditable, so editing is offered only after a character has been played in this
        /// session.
        /// </summary>
        private bool _hasLoadedBefore;
        /// <summary>
        /// Replaced on every LoadFramework; create, edit and delete change its Characters list
        /// locally so OpenNUI can redraw without another server round trip.
        /// </summary>
        private User _currentUser;
        /// <summary>
        /// Stays null until spawnAsAt parses a character; /dob, the export and the
        /// GetCurrentCharacter event all read it.
        /// </summary>
        private Character _currentCharacter;
        /// <summary>
        /// Rebuilt from KVP storage on every LoadFramework; the spawn step reads
        /// IsCloudSpawningEnabled from it.
        /// </summary>
        private FrameworkUserSettings _currentSettings;

        /// <summary>
        /// Loaded once in the constructor and passed to the UI unchanged on every OpenNUI.
        /// </summary>
        private List<SpawnLocation> _spawnLocations;

        /// <summary>
        /// Spawn locations are loaded and the NUI callbacks registered before LoadFramework runs,
        /// so the first menu already has its locations and can call back into this script.
        /// </summary>
        public Main()
        {
            // Setup listeners
            EventHandlers["PD:Client:Framework:sendFrameworkMessageTemplate"] += new Action<int, string>(SendFrameworkMsg);

            LoadSpawnLocations();

            // Setup Exports
            Exports.Add("GetCurrentCharacter", new Func<Character>(() => GetCharacter()));

            // Call AOP
            TriggerServerEvent("PD:Server:Aop:UpdateClient");

            // Register NUI Callbacks
            RegisterNUICallback("spawnAsAt", NUICallback_PlayAsCharacter);
            // Each name is the callback name used by the NUI page; RegisterNUICallback maps it to
            // a __cfx_nui: event.
            RegisterNUICallback("createNewCharacter", NUICallback_CreateCharacter);
            RegisterNUICallback("editExistingChar", NUICallback_EditCharacter);
            RegisterNUICallback("deleteCharacter", NUICallback_DeleteCharacter);
            RegisterNUICallback("saveSettings", NUICallback_UpdateSettings);
            RegisterNUICallback("exitUI", NUICallback_Close);
            RegisterNUICallback("getOwnershipsFor", NUI_Get_Ownerships);
            RegisterNUICallback("forceQuit", NUI_Force_Quit);

            // The templates render only argument {1}; SendFrameworkMsg passes args ["PD", msg], so
            // only the message text shows inside the coloured box.
            TriggerEvent("chat:addTemplate", "FrameworkChatMsgGrey",
                @"<div style='background-color: rgba(34,34,34,0.4); padding-top: 5px; padding-bottom: 5px; border-radius: 5px; text-align: center;'>{1}</div");

            TriggerEvent("chat:addTemplate", "FrameworkChatMsgGreen",
                @"<div style='background-color: rgba(0,153,0,0.4); padding-top: 5px; padding-bottom: 5px; border-radius: 5px; text-align: center;'>{1}</div");

            TriggerEvent("chat:addTemplate", "FrameworkChatMsgRed",
                @"<div style='background-color: rgba(255,0,0,0.4); padding-top: 5px; padding-bottom: 5px; border-radius: 5px; text-align: center;'>{1}</div");

            // firstRun is true only here, which lets OpenNUI shut down the loading screen once the
            // character menu can show.
            LoadFramework(true);
        }

        #region Commands

        /// <summary>
        /// This command and the three below all call LoadFramework, which toggles, so typing any of
        /// them while the menu is open closes it.
        /// </summary>
        [Command("changecharacter")]
        internal void OnChangeCharacterCommand()
        {
            LoadFramework();
        }

        [Command("editcharacter")]
        internal void OnEditCharacterCommand()
        {
            LoadFramework();
        }

        [Command("framework")]
        internal void OnFrameworkCommand()
        {
            LoadFramework();
        }

        [Command("selectcharacter")]
        internal void OnSelectCharacterCommand()
        {
            LoadFramework();
        }

        /// <summary>
        /// Only forwards to the economy resource, which decides what to show.
        /// </summary>
        [Command("cash")]
        internal void OnCashCommand()
        {
            TriggerEvent("PD:Client:Economy:PeekHUD");
        }

        [Command("dob")]
        internal void OnDobCommand()
        {
            // The date of birth prints as MM/dd/yyyy, so a birth date of 7 March 1990 reads
            // 03/07/1990.
            if (_currentCharacter == null)
            {
                TriggerEvent("chat:addMessage", new
                {
                    multiline = true,
                    args = new[] { $"[^1PD^7]: You must select a character through the framework before using this command." }
                });
            }
            else
            {
                TriggerEvent("chat:addMessage", new
                {
                    multiline = true,
                    args = new[] { $"[^1PD^7]: {_currentCharacter.FirstName} {_currentCharacter.LastName}'s date of birth is: {_currentCharacter.DateOfBirth:MM/dd/yyyy}" }
                });
            }
        }
        #endregion


        internal void LoadSpawnLocations()
        {
            // A missing file gives "[]", so the list starts out empty rather than null.
            string file = LoadResourceFile(GetCurrentResourceName(), "spawnLocations.json") ?? "[]";
            _spawnLocations = Parse<List<SpawnLocation>>(file);
        }

        /// <summary>
        /// Asks the server for the user JSON. In the reply it replaces the user, reloads settings,
        /// broadcasts UserChanged and toggles the menu. An exception is only logged, and the menu
        /// state stays as it was.
        /// </summary>
        internal void LoadFramework(bool firstRun = false)
        {
            Action<string> callback = (userJson) =>
            {
                try
                {
                    _currentUser = Parse<User>(userJson);
                    _currentSettings = LoadSettings();

                    // The raw server JSON is forwarded without being serialized again, so
                    // listeners get the server's own payload.
                    TriggerEvent("PD:Framework:UserChanged", userJson);
                    ToggleNUI(firstRun);
                }
                catch (Exception e)
                {
                    Debug.WriteLine(e.Message);
                    Debug.WriteLine(e.StackTrace);
                }
            };

            TriggerServerCallback("PD:Server:Framework:GetUserFromId", callback);

        }

        /// <summary>
        /// Lets any client or server event toggle the menu, with the same toggle rules as the
        /// commands.
        /// </summary>
        [EventHandler("PD:Client:Framework:ToggleUI")]
        internal void OnToggleUI()
        {
            LoadFramework();
        }

        [EventHandler("PD:Client:Framework:SendAop")]
        internal void OnAOPUpdate(string updatedAop)
        {
            // Blank updates are dropped. All double quotes are stripped and the edges trimmed, so
            // "\"Sandy Shores \"" becomes Sandy Shores.
            if (string.IsNullOrWhiteSpace(updatedAop)) return;
            SendNuiMessage(Stringify(new { type = "AOP_UPDATE", aop = updatedAop.Replace("\"", "").Trim() }));
        }

        #region UI Functions
        /// <summary>
        /// Works only if _isUIOpen matches what is actually on screen; after the flip, true opens
        /// and false closes.
        /// </summary>
        private void ToggleNUI(bool firstRun)
        {
            _isUIOpen = !_isUIOpen;


            if (_isUIOpen)
                OpenNUI(firstRun);
            else
                CloseNUI();
        }

        /// <summary>
        /// Sends the user's characters, settings and spawn locations to the page and takes input
        /// focus. firstRun additionally ends the loading screen.
        /// </summary>
        private void OpenNUI(bool firstRun = false)
        {
            try
            {
                // The user needs at least one department, at least one that is in game, and at
                // least one marked primary; otherwise the page gets CORE_NO_USER and focus is not
                // taken.
                if (_currentUser.UserDepartments.Count == 0 || _currentUser.UserDepartments.Where(ud => ud.Department.IsInGame).Count() == 0 || _currentUser.UserDepartments.Where(ud => ud.IsPrimary).Count() == 0)
                {
                    SendNuiMessage(Stringify(new
                    {
                        type = "CORE_NO_USER",
                        message = "The Framework could not detect your user account, please try again or contact your CoC if you believe this is an error"
                    }));
                    return;
                }
                // The guard above ensures a primary department exists, so FirstOrDefault does not
                // return null here.
                var userPrimaryDepartmentId = _currentUser.UserDepartments.FirstOrDefault(d => d.IsPrimary).DepartmentId;
                // Characters are limited to the user's departments, with the primary department
                // first, then by department id, first name and last name. For example, with
                // primary 3, characters Ann (1), Zed (3) and Bob (2) sort as Zed, Ann, Bob.
                SendNuiMessage(Stringify(new
                {
                    type = "CORE_SEND_CHARACTERS_AND_DATA",
                    characters = _currentUser.Characters
                        .Where(c => _currentUser.UserDepartments.ToList().Exists(d => d.DepartmentId == c.DepartmentId))
                        .OrderByDescending(c => c.DepartmentId == userPrimaryDepartmentId)
                        .ThenBy(c => c.DepartmentId)
                        .ThenBy(c => c.FirstName)
                        .ThenBy(c => c.LastName),
                    user = _currentUser,
                    settings = _currentSettings,
                    characterEditable = _hasLoadedBefore,
                    spawnLocations = _spawnLocations
                }));
                // Gives keyboard and mouse input to the NUI page.
                SetNuiFocus(true, true);
                // Set directly because create, edit and delete call OpenNUI without going through
                // ToggleNUI.
                _isUIOpen = true;

                if (firstRun)
                {
                    // Ends the loading screen only on the constructor's first load.
                    ShutdownLoadingScreenNui();
                }
            }
            catch (Exception e)
            {
                // Any exception while building the message shows the same no-user notice the guard
                // uses, and the full exception is logged.
                SendNuiMessage(Stringify(new
                {
                    type = "CORE_NO_USER",
                    message = "The Framework could not detect your user account, please try again or contact your CoC if you believe this is an error"
                }));
                Debug.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// Hides the page and gives input back to the game; the callers that close the menu all end
        /// up here.
        /// </summary>
        private void CloseNUI()
        {
            SendNuiMessage(Stringify(new { type = "CORE_HIDE_UI" }));
            SetNuiFocus(false, false);
            _isUIOpen = false;
        }
        #endregion

        #region NUI Callbacks
        /// <summary>
        /// Plays as the character the page sends. An empty json only acknowledges. Otherwise it
        /// records the character, announces it, reports the switch to the server, then spawns the
        /// ped in a property or at coordinates and closes the menu.
        /// </summary>
        private CallbackDelegate NUICallback_PlayAsCharacter(IDictionary<string, object> data, CallbackDelegate result)
        {
            var json = data.GetValue("json", "");
            var ownershipId = data.GetValue("ownershipId", "");

            // A missing or non-numeric ownership id becomes 0, which later means "no property
            // spawn".
            var ownershipIdInt = int.TryParse(ownershipId, out var parsedOwnershipId) ? parsedOwnershipId : 0;

            // Missing coordinates default to "0.0", which parse to a zero vector and leave the ped
            // where it is.
            var xPos = data.GetValue("xPos", "0.0");
            var yPos = data.GetValue("yPos", "0.0");
            var zPos = data.GetValue("zPos", "0.0");

            var xPosFloat = float.Parse(xPos);
            var yPosFloat = float.Parse(yPos);
            var zPosFloat = float.Parse(zPos);

            if (!string.IsNullOrWhiteSpace(json))
            {
                // On the first pick there is no previous character, so a placeholder with
                // DepartmentId -1 makes UpdatePlayer below report "None" for the old identity.
                var previousCharacter = _currentCharacter ?? new Character
                {
                    Department = new Department
                    {
                        ShortName = "None"
                    },
                    DepartmentId = -1
                };

                _currentCharacter = Parse<Character>(json);

                // A JSON that does not parse to a character is logged and acknowledged without
                // closing the menu or announcing anything.
                if (_currentCharacter == null)
                {
                    Debug.WriteLine("Provided JSON could not be cast to type Character");
                    Debug.WriteLine(json);
                    result("ok");
                    return result;
                }
                // Other resources learn of the change through these events, and through the state
                // bags below, which the final true argument replicates.
                TriggerEvent("PD:Framework:CharacterChanged", json);
                TriggerEvent("PD:Client:Maintenance:UserDepartmentUpdated", _currentCharacter.Department.ShortName);
                LocalPlayer.State.Set("CharacterId", _currentCharacter.CharacterId, true);
                LocalPlayer.State.Set("DepartmentId", _currentCharacter.Department.DepartmentId, true);
                LocalPlayer.State.Set("CharacterName", $"{_currentCharacter.FirstName} {_currentCharacter.LastName}", true);
                LocalPlayer.State.Set("PDCharacter", _currentCharacter, true);
                LocalPlayer.State.Set("PDCharacterSet", true, true);
                TriggerServerEvent("PD:Server:Chat:StoreCharacter", _currentCharacter.FirstName, _currentCharacter.LastName, _currentCharacter.Department.Type);
                TriggerEvent("PD:Client:Framework:sendSettings", Stringify(_currentSettings));
                // The arguments are: new character id, "Name [UserId]", the identifier of the new
                // department, the new name and department short name, then the old identifier, old
                // name and old short name, where the old values are "None" on a first pick.
                TriggerServerEvent("PD:Server:Maintenance:UpdatePlayer", _currentCharacter.CharacterId, $"{_currentUser.Name} [{_currentUser.UserId}]",
                    _currentUser.UserDepartments.FirstOrDefault(u => u.Department.DepartmentId == _currentCharacter.DepartmentId)?.Identifier ?? "",
                    $"{_currentCharacter.FirstName} {_currentCharacter.LastName}", _currentCharacter.Department.ShortName ?? "",
                    previousCharacter.DepartmentId != -1 ? _currentUser.UserDepartments.FirstOrDefault(u => u.Department.DepartmentId == previousCharacter.DepartmentId)?.Identifier : "None",
                    previousCharacter.DepartmentId != -1 ? $"{previousCharacter.FirstName} {previousCharacter.LastName}" : "None",
                    previousCharacter.Department.ShortName ?? "");


                // Send info messages
                SendFrameworkMsg(1, $"You are now playing as {_currentCharacter.FirstName} {_currentCharacter.LastName} ({_currentCharacter.Department.ShortName})");

                // A non-zero ownership id asks the server for that property and enters it,
                // skipping coordinate spawning entirely.
                if (!string.IsNullOrWhiteSpace(ownershipId) && (ownershipIdInt != 0))
                {
                    Action<string> ownershipCallback = (propertyJson) =>
                    {
                        TriggerEvent("PD:Client:Properties:EnterProperty", propertyJson);
                    };

                    TriggerServerCallback("PD:Client:Framework:GetOwnershipById", ownershipCallback, ownershipIdInt);
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(xPos)
                    && !string.IsNullOrWhiteSpace(yPos)
                    && !string.IsNullOrWhiteSpace(zPos))
                    {
                        var vector = new CitizenFX.Core.Vector3(xPosFloat, yPosFloat, zPosFloat);
                        // A zero vector means no location was chosen, so the ped stays put.
                        if (!vector.IsZero)
                        {
                            // The cloud setting picks the timed camera switch; otherwise the ped
                            // jumps straight to the spot.
                            if (_currentSettings.IsCloudSpawningEnabled)
                            {
                                CloudTeleport(vector);
                            }
                            else
                            {
                                LocalPlayer.Character.Position = vector;
                            }
                        }
                    }
                }
                // From here on the menu offers editing; it closes only after a valid character was
                // applied.
                _hasLoadedBefore = true;
                CloseNUI();
            }

            result("ok");
            return result;
        }

        /// <summary>
        /// Creates a character from the form. Each field is required, and money and deptId use "-1"
        /// as their missing marker. On a valid form the server is asked to save it; the reply is
        /// added to the local list and the menu is redrawn. The page is acknowledged at once,
        /// before the server answers.
        /// </summary>
        private CallbackDelegate NUICallback_CreateCharacter(IDictionary<string, object> data, CallbackDelegate result)
        {
            string firstName = data.GetValue<string>("firstName", null);
            string lastName = data.GetValue<string>("lastName", null);
            string gender = data.GetValue<string>("gender", null);
            string startMoney = data.GetValue<string>("money", "-1");
            string deptId = data.GetValue("deptId", "-1");
            string dob = data.GetValue<string>("dob", null);

            if (string.IsNullOrWhiteSpace(firstName)
                || string.IsNullOrWhiteSpace(lastName)
                || string.IsNullOrWhiteSpace(gender)
                || startMoney == "-1"
                || deptId == "-1"
                || string.IsNullOrWhiteSpace(dob))
            {
                // Errors are shown inside the open menu, and no server call is made.
                SendNuiMessage(Stringify(new { type = "FRAMEWORK_ERROR_MESSAGE", message = "There was an error saving your character, please try again." }));
            }
            else
            {
                var deptIdInt = int.Parse(deptId);

                Action<string> saveCharacterCallback = (characterJson) =>
                {
                    try
                    {
                        Character newCharacter = Parse<Character>(characterJson);
                        _currentUser.Characters.Add(newCharacter);
                        OpenNUI();
                        SendNuiMessage(Stringify(new { type = "FRAMEWORK_SUCCESS_MESSAGE", message = "Character successfully saved" }));
                    }
                    catch
                    {
                        SendNuiMessage(Stringify(new { type = "FRAMEWORK_ERROR_MESSAGE", message = "There was an error saving your character, please try again." }));
                    }
                };

                // dob is reformatted to yyyy-MM-dd, so an input of 1990-03-07T00:00 is sent as
                // 1990-03-07; deptId and startMoney are sent as integers.
                TriggerServerCallback(
                    "PD:Client:Framework:CreateCharacter",
                    saveCharacterCallback,
                    Stringify(new
                    {
                        userId = _currentUser.UserId,
                        deptId = int.Parse(deptId),
                        dateOfBirth = DateTime.Parse(dob).ToString("yyyy-MM-dd"),
                        firstName,
                        lastName,
                        gender,
                        startMoney = int.Parse(startMoney),
                    })
                );

            }

            result("ok");
            return result;
        }

        /// <summary>
        /// Edits an existing character. It validates like create but needs charid instead of money,
        /// so money is never sent. The character id goes as a separate server argument next to the
        /// JSON body, which also carries a UTC lastUpdated stamp.
        /// </summary>
        private CallbackDelegate NUICallback_EditCharacter(IDictionary<string, object> data, CallbackDelegate result)
        {
            string firstName = data.GetValue<string>("firstName", null);
            string lastName = data.GetValue<string>("lastName", null);
            string gender = data.GetValue<string>("gender", null);
            string deptId = data.GetValue<string>("deptId", "-1");
            string dob = data.GetValue<string>("dob", null);
            string characterId = data.GetValue<string>("charid", null); // Don't allow them to change money

            if (string.IsNullOrWhiteSpace(firstName)
                || string.IsNullOrWhiteSpace(lastName)
                || string.IsNullOrWhiteSpace(gender)
                || deptId == "-1"
                || string.IsNullOrWhiteSpace(dob)
                || string.IsNullOrWhiteSpace(characterId))
            {
                SendNuiMessage(Stringify(new { type = "FRAMEWORK_ERROR_MESSAGE", message = "There was an error saving your character, please try again." }));
            }
            else
            {
                var deptIdInt = int.Parse(deptId);

                Action<string> saveCharacterCallback = (characterJson) =>
                {
                    try
                    {
                        Character newCharacter = Parse<Character>(characterJson);
                        // The server's reply replaces the local entry with the same CharacterId.
                        // With no match the index is -1, which a list indexer rejects, and the
                        // catch shows the error message.
                        Character oldCharacter = _currentUser.Characters.FirstOrDefault(c => c.CharacterId == newCharacter.CharacterId);

                        var index = _currentUser.Characters.IndexOf(oldCharacter);
                        _currentUser.Characters[index] = newCharacter;

                        OpenNUI();
                        SendNuiMessage(Stringify(new { type = "FRAMEWORK_SUCCESS_MESSAGE", message = "Character successfully saved" }));
                    }
                    catch
                    {
                        SendNuiMessage(Stringify(new { type = "FRAMEWORK_ERROR_MESSAGE", message = "There was an error saving your character, please try again." }));
                    }
                };

                TriggerServerCallback(
                    "PD:Client:Framework:UpdateCharacter",
                    saveCharacterCallback,
                    characterId,
                    Stringify(new
                    {
                        deptId = deptIdInt,
                        dateOfBirth = DateTime.Parse(dob).ToString("yyyy-MM-dd"),
                        firstName,
                        lastName,
                        gender,
                        lastUpdated = DateTime.UtcNow
                    })
                );

            }

            result("ok");
            return result;
        }

        /// <summary>
        /// Tells the server to delete the character, removes it from the local list and redraws
        /// without waiting for a server reply. A missing or non-numeric charid only shows an error.
        /// </summary>
        private CallbackDelegate NUICallback_DeleteCharacter(IDictionary<string, object> data, CallbackDelegate result)
        {
            var characterId = data.GetValue<string>("charid", null);
            int characterIdInt;

            if (characterId != null && int.TryParse(characterId, out characterIdInt))
            {
                TriggerServerEvent("PD:Client:Framework:DeleteCharacter", characterIdInt);
                Character foundChar = _currentUser.Characters.FirstOrDefault(c => c.CharacterId == characterIdInt);
                _currentUser.Characters.Remove(foundChar);
                OpenNUI();
                SendNuiMessage(Stringify(new { type = "FRAMEWORK_SUCCESS_MESSAGE", message = "Character successfully deleted" }));

            }
            else
            {
                SendNuiMessage(Stringify(new { type = "FRAMEWORK_ERROR_MESSAGE", message = "There was an error deleting your character, please try again." }));
            }

            result("ok");
            return result;
        }

        /// <summary>
        /// Fetches property ownerships for a character so the page can offer property spawns. A
        /// non-numeric charid sends nothing to the page apart from the acknowledgement.
        /// </summary>
        private CallbackDelegate NUI_Get_Ownerships(IDictionary<string, object> data, CallbackDelegate result)
        {
            var characterId = data.GetValue("charid", "");
            if (characterId != null && int.TryParse(characterId, out int intCharId))
            {
                Action<string> propertiesCallback = (ownershipsJson) =>
                {
                    try
                    {
                        List<CharacterProperty> ownerships = Parse<List<CharacterProperty>>(ownershipsJson);
                        SendNuiMessage(Stringify(new
                        {
                            type = "CORE_SENT_OWNERSHIPS",
                            ownerships
                        }));
                    }
                    catch
                    {
                        // Unparseable ownership JSON becomes an empty list, so the page always
                        // gets a CORE_SENT_OWNERSHIPS reply.
                        SendNuiMessage(Stringify(new
                        {
                            type = "CORE_SENT_OWNERSHIPS",
                            ownerships = new List<CharacterProperty>()
                        }));
                    }
                };
                // The id is parsed and then sent back as a string, so only numeric ids reach the
                // server.
                TriggerServerCallback("PD:Client:Framework:GetOwnershipsForCharacter", propertiesCallback, intCharId.ToString());
            }
            result("ok");
            return result;
        }

        /// <summary>
        /// Saves the two settings only when both strings are present, then calls LoadFramework,
        /// which reloads settings and, because the menu is open, closes it.
        /// </summary>
        private CallbackDelegate NUICallback_UpdateSettings(IDictionary<string, object> data, CallbackDelegate result)
        {
            var cloudTeleporting = data.GetValue<string>("cloud", null);
            var darkMode = data.GetValue<string>("dark", null);

            if (!string.IsNullOrWhiteSpace(cloudTeleporting)
                && !string.IsNullOrWhiteSpace(darkMode))
            {
                // The strings are stored as given; LoadSettings later accepts only values
                // bool.TryParse understands, so "yes" falls back to the default.
                SaveSettings(cloudTeleporting, darkMode);
            }

            LoadFramework();
            result("ok");
            return result;
        }

        /// <summary>
        /// Closes the menu directly, without the toggle.
        /// </summary>
        private CallbackDelegate NUICallback_Close(IDictionary<string, object> data, CallbackDelegate result)
        {
            CloseNUI();
            result("ok");
            return result;
        }

        /// <summary>
        /// Calls the ForceSocialClubUpdate native; nothing here reopens the menu or touches the
        /// framework state.
        /// </summary>
        private CallbackDelegate NUI_Force_Quit(IDictionary<string, object> data, CallbackDelegate result)
        {
            ForceSocialClubUpdate();
            result("ok");
            return result;
        }

        #endregion

        #region Settings

        /// <summary>
        /// Each setting defaults to true and is overridden only by a stored value that parses as a
        /// bool; for example, a stored "False" turns it off. The version string is fixed.
        /// </summary>
        private FrameworkUserSettings LoadSettings()
        {
            var defaultCloudTeleport = true;
            var defaultDarkTheme = true;

            if (!string.IsNullOrWhiteSpace(GetResourceKvpString("FrameworkCoreIsCloudSpawningEnabled")) && bool.TryParse(GetResourceKvpString("FrameworkCoreIsCloudSpawningEnabled"), out bool isCloudSpawningEnabled))
            {
                defaultCloudTeleport = isCloudSpawningEnabled;
            }
            if (!string.IsNullOrWhiteSpace(GetResourceKvpString("FrameworkCoreIsDarkThemeEnabled")) && bool.TryParse(GetResourceKvpString("FrameworkCoreIsDarkThemeEnabled"), out bool isDarkThemeEnabled))
            {
                defaultDarkTheme = isDarkThemeEnabled;
            }

            return new FrameworkUserSettings
            {
                CurrentFrameworkVersion = "Version: 1.1.0",
                IsCloudSpawningEnabled = defaultCloudTeleport,
                IsDarkModeEnabled = defaultDarkTheme,
            };
        }

        /// <summary>
        /// The KVP keys must match those read in LoadSettings.
        /// </summary>
        private void SaveSettings(string IsCloudSpawningEnabled, string IsDarkModeEnabled)
        {
            SetResourceKvp("FrameworkCoreIsCloudSpawningEnabled", IsCloudSpawningEnabled);
            SetResourceKvp("FrameworkCoreIsDarkThemeEnabled", IsDarkModeEnabled);
        }
        #endregion

        /// <summary>
        /// Sends the same CORE_SENT_OWNERSHIPS message as NUI_Get_Ownerships but without its
        /// fallback, so unparseable JSON throws here.
        /// </summary>
        private void SendCharacterOwnershipsToUI(string json)
        {
            SendNuiMessage(Stringify(new
            {
                type = "CORE_SENT_OWNERSHIPS",
                ownerships = Parse<List<CharacterProperty>>(json)
            }));
        }

        /// <summary>
        /// Maps 2 to green and 3 to red; 1 and any other value, such as 0 or 7, fall back to grey.
        /// Other scripts reach it through the sendFrameworkMessageTemplate event.
        /// </summary>
        private void SendFrameworkMsg(int colour, string msg)
        {
            var templateColour = "FrameworkChatMsgGrey";

            switch (colour)
            {
                case 1:
                    templateColour = "FrameworkChatMsgGrey";
                    break;
                case 2:
                    templateColour = "FrameworkChatMsgGreen";
                    break;
                case 3:
                    templateColour = "FrameworkChatMsgRed";
                    break;
                default:
                    templateColour = "FrameworkChatMsgGrey";
                    break;
            }

            TriggerEvent("chat:addMessage", new
            {
                templateId = templateColour,
                color = new[] { 255, 255, 255 },
                multiline = true,
                args = new[] { "PD", msg ?? "" }
            });

        }

        /// <summary>
        /// async void: callers continue at once. The whole move takes about 6 s, 3000 ms for the
        /// switch-out plus 3000 ms to switch back in and settle.
        /// </summary>
        internal async void CloudTeleport(Vector3 location)
        {
            // The ped is made invincible, without collision or gravity, while it is moved unseen,
            // and these are restored at the end.
            LocalPlayer.Character.IsInvincible = true;
            LocalPlayer.Character.IsCollisionEnabled = false;
            LocalPlayer.Character.HasGravity = false;
            SwitchOutPlayer(PlayerPedId(), 0, 1);
            await Delay(3000);
            // The move happens while the player is switched out, so the jump is hidden behind the
            // switch.
            LocalPlayer.Character.Position = location;
            Function.Call(CitizenFX.Core.Native.Hash.FORCE_ROOM_FOR_PED, PlayerPedId());
            SwitchInPlayer(PlayerPedId());
            await Delay(3000);
            LocalPlayer.Character.HasGravity = true;
            LocalPlayer.Character.IsCollisionEnabled = true;
            LocalPlayer.Character.IsInvincible = false;
        }

        /// <summary>
        /// Registers the callback type with NUI, then listens on the matching __cfx_nui: event. The
        /// request body arrives as an ExpandoObject, which implements IDictionary&lt;string,
        /// object&gt;. The handler's return value is discarded; each handler replies by calling
        /// resultCallback itself.
        /// </summary>
        internal void RegisterNUICallback(string msg, Func<IDictionary<string, object>, CallbackDelegate, CallbackDelegate> callback)
        {
            RegisterNuiCallbackType(msg);

            EventHandlers[$"__cfx_nui:{msg}"] += new Action<ExpandoObject, CallbackDelegate>((body, resultCallback) =>
            {
                var _ = callback(body, resultCallback);
            });
        }

        /// <summary>
        /// Hands the current character to the event's callback, which is null before any character
        /// is played.
        /// </summary>
        [EventHandler("GetCurrentCharacter")]
        internal void GetCurrentCharacter(CallbackDelegate cb)
        {
            cb(_currentCharacter);
        }

        /// <summary>
        /// Backs the GetCurrentCharacter export, with the same null before any pick.
        /// </summary>
        internal Character GetCharacter()
        {
            return _currentCharacter;
        }

        #region Test
        /// <summary>
        /// Applies the same logic as the create callback's reply lambda: it appends the server's
        /// character and redraws.
        /// </summary>
        private void SaveCharacterCallback(string characterJson)
        {
            try
            {
                Character newCharacter = Parse<Character>(characterJson);
                _currentUser.Characters.Add(newCharacter);
                OpenNUI();
                SendNuiMessage(Stringify(new { type = "FRAMEWORK_SUCCESS_MESSAGE", message = "Character successfully saved" }));
            }
            catch
            {
                SendNuiMessage(Stringify(new { type = "FRAMEWORK_ERROR_MESSAGE", message = "There was an error saving your character, please try again." }));
            }
        }

        /// <summary>
        /// Applies the same logic as the edit callback's reply lambda; an unmatched CharacterId
        /// gives index -1, and the catch reports it as an error.
        /// </summary>
        private void EditCharacterCallback(string characterJson)
        {
            try
            {
                Character newCharacter = Parse<Character>(characterJson);
                Character oldCharacter = _currentUser.Characters.FirstOrDefault(c => c.CharacterId == newCharacter.CharacterId);

                var index = _currentUser.Characters.IndexOf(oldCharacter);
                _currentUser.Characters[index] = newCharacter;

                OpenNUI();
                SendNuiMessage(Stringify(new { type = "FRAMEWORK_SUCCESS_MESSAGE", message = "Character successfully saved" }));
            }
            catch
            {
                SendNuiMessage(Stringify(new { type = "FRAMEWORK_ERROR_MESSAGE", message = "There was an error saving your character, please try again." }));
            }
        }

        #endregion
    }
}
