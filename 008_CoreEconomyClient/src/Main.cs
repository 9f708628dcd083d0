/*
 * Runs the client side of a cash and banking system: it marks configured bank and ATM locations on
 * the map, detects when the player stands within one unit of one, and opens an NUI page listing
 * the character's bank accounts. Two tick handlers share state. CheckLocationTick updates the
 * nearest location and the in-range flag once a second, and MainTick reads them every frame to
 * show the E prompt, add or remove markers, and hide the cash HUD while the game HUD is hidden.
 * The NUI callbacks check form input and then ask the server to create, rename or rebalance
 * accounts; each reply patches the cached account set and reopens the page. Most cash changes go
 * through ModifyCharacterCash, which sends a signed change to the server and applies only the
 * total it returns.
 */
using CitizenFX.Core;
using CitizenFX.Core.Native;
using CitizenFX.Core.UI;
using Solvario.Fivem.Common.Client;
using Solvario.Fivem.Core.Models;
using Solvario.Fivem.Common;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using Core.Economy.Shared.Common;

namespace Core.Economy.Client
{
    /// <summary>
    /// Script instance created by the runtime. The constructor wires up the NUI callbacks, events
    /// and ticks, and the attribute-tagged methods below receive framework updates.
    /// </summary>
    public class Main : ClientCommonScript
    {

        /// <summary>
        /// Filled by the character-changed event. Cash, salary and account code all dereference it
        /// without a check, so that event must arrive before any of them runs.
        /// </summary>
        internal Character _currentCharacter;
        internal User _currentUser;
        /// <summary>
        /// Last location found in range by CheckLocationTick. It is only overwritten when another
        /// location comes in range, so it keeps its old value after the player walks away; MainTick
        /// relies on _IsCloseEnoughForUI for the actual range test.
        /// </summary>
        internal EconomyLocation _closestEconLocation;
        /// <summary>
        /// Markers built by CreateBlips. MainTick treats an empty list as meaning no markers exist.
        /// </summary>
        internal readonly List<Blip> _AtmBlips = new List<Blip>();
        internal FrameworkUserSettings _currentSettings;
        /// <summary>
        /// True while the cash HUD is shown. PeekHud reads it to decide whether a temporary reveal
        /// is needed.
        /// </summary>
        internal bool _IsCashDisplayed = true;
        /// <summary>
        /// Cache of the character's accounts. Each OpenNUI reply replaces it, and the callbacks
        /// patch it between refreshes; it is null until the page has opened once.
        /// </summary>
        internal HashSet<BankAccount> _bankAccounts;

        /// <summary>
        /// Set by the blip toggle event. MainTick applies a change on its next frame, not at once.
        /// </summary>
        internal bool _BlipsEnabled = true;
        internal bool _IsCloseEnoughForUI;
        /// <summary>
        /// Records that MainTick hid the cash HUD because the game HUD was hidden or the pause menu
        /// was up, so MainTick knows to show it again afterwards.
        /// </summary>
        internal bool _IsHudHidden;
        /// <summary>
        /// Set at the start of OpenNUI and cleared only by CloseNUI. While it is set, the E prompt
        /// cannot reopen the page.
        /// </summary>
        internal bool _isUIOpen;

        public Main()
        {
            // Each name must match the callback name the NUI page posts to. RegisterNUICallback
            // binds the name to its handler.
            RegisterNUICallback("closeUI", NUICallback_CloseNUI);
            RegisterNUICallback("CreateAccount", NUICallback_CreateAccount);
            RegisterNUICallback("EditAccount", NUICallback_RenameAccount);
            RegisterNUICallback("DeleteAccount", NUICallback_DeleteAccount);
            RegisterNUICallback("DepositCash", NUICallback_DepositCash);
            RegisterNUICallback("WithdrawCash", NUICallback_WithdrawCash);

            EventHandlers["PD:Client:Economy:ToggleHUD"] += new Action<bool>(ToggleHud);
            EventHandlers["PD:Client:Economy:PeekHUD"] += new Action(PeekHud);
            EventHandlers["PD:Client:Economy:PayService"] += new Action<float>(PayForService);
            EventHandlers["PD:Client:Economy:toggleBlips"] += new Action<bool>(ToggleAtmBlips);
            // Two separate ticks: the location search runs once a second, while the prompt and HUD
            // logic run every frame.
            Tick += CheckLocationTick;
            Tick += MainTick;
        }

        internal async Task MainTick()
        {
            // Markers are built only when none exist and removed only when some exist, so a toggle
            // costs one pass instead of work every frame.
            if (_BlipsEnabled && _AtmBlips.Count == 0) CreateBlips();
            else if (!_BlipsEnabled && _AtmBlips.Count > 0)
            {
                foreach (var blip in _AtmBlips)
                {
                    // A handle may already be gone, so each marker is checked before deletion; the
                    // list is cleared either way.
                    if (blip.Exists())
                        blip.Delete();
                }
                _AtmBlips.Clear();
            }
            
            if (_closestEconLocation != null)
            {
                // The prompt needs all three conditions: page closed, in range, and on foot.
                // OpenNUI sets _isUIOpen synchronously, so holding E cannot send a second account
                // request.
                if (!_isUIOpen && _IsCloseEnoughForUI && !LocalPlayer.Character.IsInVehicle())
                {
                    Screen.DisplayHelpTextThisFrame("Press ~y~E ~w~to " + (_closestEconLocation.IsATM ? "access this ATM" : "speak to this Bank Teller") + ".");
                    if (Controls.IsKeyJustPressed(Controls.Keys.E, 0))
                    {
                        OpenNUI();
                    }
                }
                else if (_isUIOpen)
                {
                    Screen.DisplayHelpTextThisFrame("Click ~y~Logout~w~ to exit the UI");
                }
            }

            if (_IsCashDisplayed)
            {
                // Hides the cash HUD when the game HUD is hidden, or when the pause menu opens and
                // this logic has not already hidden it. Setting _IsHudHidden marks that the hide
                // came from here.
                if (API.IsHudHidden() || (API.IsPauseMenuActive() && !_IsHudHidden))
                {
                    _IsHudHidden = true;
                    ToggleHud(false);
                }
            }

            // Restores the HUD once the game HUD is back and the pause menu is closed, but only if
            // this logic hid it. A hide sent through the toggle event leaves _IsHudHidden false,
            // so it is not undone here.
            if (!API.IsHudHidden() && _IsHudHidden && !API.IsPauseMenuActive())
            {
                _IsHudHidden = false;
                ToggleHud(true);
            }
            
            // A zero delay yields for one frame, which the per-frame help text needs to stay
            // visible.
            await Delay(0);
        }

        internal async Task CheckLocationTick()
        {
            // Sorts every configured location by distance to the player and takes the first. This
            // runs only once a second, so its cost grows with the location count without touching
            // the frame loop.
            var closestLocation = Config.EconomyLocations.OrderBy(l => LocalPlayer.Character.Position.DistanceTo(new Vector3(l.X, l.Y, l.Z))).FirstOrDefault();

            // The range is one game unit. Standing 0.8 units from an ATM sets the flag and stores
            // the location; at 1.2 units only the flag is cleared.
            if (LocalPlayer.Character.Position.DistanceTo(new Vector3(closestLocation.X, closestLocation.Y, closestLocation.Z)) <= 1)
            {
                _IsCloseEnoughForUI = true;
                _closestEconLocation = closestLocation;
            }
            else
            {
                _IsCloseEnoughForUI = false;
            }

            // Because of this delay, the prompt can appear or vanish up to a second after the
            // player arrives or leaves.
            await Delay(1000);
        }

        /// <summary>
        /// Replaces the cached user, whose department ranks supply the salary name and amount.
        /// </summary>
        [EventHandler("PD:Framework:UserChanged")]
        internal void OnUserChanged(string json) => _currentUser = json.Parse<User>();

        [EventHandler("PD:Framework:CharacterChanged")]
        internal void OnCharacterChanged(string json)
        {
            _currentCharacter = json.Parse<Character>();
            // Pushes the new character's cash to the state bag, the wallet stat and the HUD
            // straight away.
            UpdateCashDisplays();
        }

        [EventHandler("PD:Client:Framework:sendSettings")]
        internal void OnFrameworkSettings(string json)
        {
            _currentSettings = json.Parse<FrameworkUserSettings>();
        }

        /// <summary>
        /// Answers a server-started callback with the locally cached cash, matched to the request
        /// by the guid the server sent.
        /// </summary>
        [EventHandler("PD:Client:CB:ReturnCurrentCash")]
        internal void OnCbGetReturnCash(string guid, List<object> args) => ReturnServerCallback(guid, _currentCharacter.CashOnHand);

        [EventHandler("PD:Client:ModifyCash")]
        internal void OnModifyCash(double amount) => ModifyCharacterCash(amount);

        /// <summary>
        /// Sets cash directly from the server's value with no round trip, updating the same three
        /// displays as UpdateCashDisplays.
        /// </summary>
        [EventHandler("PD:Client:ForceCashDisplayUpdate")]
        internal void OnForcedCashUpdated(double amount)
        {
            _currentCharacter.CashOnHand = amount;
            ClientPed.State.Set("cash", amount, true);
            API.StatSetFloat((uint)API.GetHashKey("MP0_WALLET_BALANCE"), (int)_currentCharacter.CashOnHand.Value, true);
            API.SendNuiMessage(new { type = "UPDATE_CASH", cashOnHand = _currentCharacter.CashOnHand }.Stringify());
        }

        [EventHandler("PD:Client:GiveSalary")]
        internal void OnGiveSalary()
        {
            var eventInfo = "You received your hourly salary of";
            // The rank name and the salary both come from the user's rank for the character's
            // department.
            var title = _currentUser.GetRankForDepartment(_currentCharacter.DepartmentId).RankName;
            var salary = _currentUser.GetRankForDepartment(_currentCharacter.DepartmentId).Salary;

            // The salary is added through the server. The message below is built without waiting
            // for that reply.
            ModifyCharacterCash(salary);

            // Department type 4 picks the unemployment wording; any other type names the rank.
            // With salary 50 and rank Officer, the text ends "$50 for your job as: Officer".
            var advert = _currentCharacter.Department.Type == 4 ? $"{eventInfo} ${salary} in unemployment checks" : $"{eventInfo} ${salary} for your job as: {title}";

            // Shown through the framework's message template event; the first argument selects the
            // template.
            TriggerEvent("PD:Client:Framework:sendFrameworkMessageTemplate", 2, advert);
        }

        internal void PayForService(float amount)
        {
            TriggerEvent("PD:Client:Framework:sendFrameworkMessageTemplate", 3,
                $"You paid - ${amount}");

            // The float is widened to double and negated so the server subtracts it from cash.
            ModifyCharacterCash(-amount);
        }

        /// <summary>
        /// Opens or refreshes the page. It always refetches the account list from the server, which
        /// is why the callbacks call it after each change to redraw from fresh data.
        /// </summary>
        internal void OpenNUI()
        {
            // Set before the server replies, so the E prompt disappears at once.
            _isUIOpen = true;

            void GetBankAccounts(string accountsJson)
            {
                // The server's list replaces the cache entirely, discarding any local patches made
                // since the last refresh.
                _bankAccounts = accountsJson.Parse<HashSet<BankAccount>>();

                API.SendNuiMessage(new
                {
                    type = "ECONOMY_ENABLE_MAIN_UI",
                    user = _currentCharacter,
                    accounts = _bankAccounts,
                    locationDetails = _closestEconLocation,
                    framework = _currentSettings
                }.Stringify());

                // Focus and cursor are given only after the data has been sent, so the page
                // already has content when input moves to it.
                API.SetNuiFocus(true, true);
            }

            TriggerServerCallback("PD:Server:CB:GetCharactersBankAccounts", (Action<string>)GetBankAccounts,
                _currentCharacter.CharacterId);
        }

        internal void CloseNUI()
        {
            API.SendNuiMessage(new
            {
                type = "ECONOMY_DISABLE_UI"
            }.Stringify());

            // Returning focus to the game lets movement and the E prompt work again.
            API.SetNuiFocus(false, false);
            _isUIOpen = false;
        }

        internal void UpdateCashDisplays()
        {
            // Cash goes to three places: a replicated state bag entry on the player ped, the
            // game's wallet stat, and the NUI cash HUD.
            ClientPed.State.Set("cash", _currentCharacter.CashOnHand, true);
            API.StatSetFloat((uint)API.GetHashKey("MP0_WALLET_BALANCE"), (float)_currentCharacter.CashOnHand.Value, true);
            API.SendNuiMessage(new
            {
                type = "UPDATE_CASH",
                cashOnHand = _currentCharacter.CashOnHand,
            }.Stringify());
        }

        internal void CreateBlips()
        {
            // Builds one marker per location. The colour and label keep their defaults for any T
            // value other than 1, 2 or 3.
            void SetBlipValue(EconomyLocation loc)
            {
                var blipLoc = new Vector3(loc.X, loc.Y, loc.Z);
                var blipColour = BlipColor.White;
                var blipName = loc.IsATM ? "ATM" : "Bank Teller";

                switch (loc.T)
                {
                    case 1:
                        blipColour = BlipColor.Green;
                        blipName = loc.IsATM ? "Fleeca ATM" : "Fleeca Bank Teller";
                        break;
                    case 2:
                        blipColour = BlipColor.Red;
                        blipName = loc.IsATM ? "Maze Bank ATM" : "Maze Bank Teller";
                        break;
                    case 3:
                        blipColour = BlipColor.White;
                        blipName = loc.IsATM ? "ATM" : "Bank Teller";
                        break;
                }

                // Wraps the native handle so its properties can be set. A short-range marker only
                // shows on the minimap when the player is near.
                var blip = new Blip(World.CreateBlip(blipLoc).Handle)
                {
                    Sprite = loc.IsATM ? (BlipSprite)431 : (BlipSprite)434,
                    Color = blipColour,
                    Scale = 1,
                    IsShortRange = true,
                    Name = blipName,
                };

                _AtmBlips.Add(blip);
            }
            
            foreach (var location in Config.EconomyLocations)
            {
                // Locations with displaysBlip false can still be used, just without a marker.
                if (location.displaysBlip) SetBlipValue(location);
            }
        }

        /// <summary>
        /// Only stores the flag; MainTick builds or removes the markers.
        /// </summary>
        internal void ToggleAtmBlips(bool blipsEnabled) => _BlipsEnabled = blipsEnabled;

        internal void ToggleHud(bool enable)
        {
            // Recording the state lets MainTick and PeekHud know whether the cash HUD is currently
            // showing.
            _IsCashDisplayed = enable;

            API.SendNuiMessage(new
            {
                type = "TOGGLE_HUD",
                isEnabled = enable,
            }.Stringify());
        }

        /// <summary>
        /// Runs detached as async void. It shows the HUD for three seconds and then hides it; if
        /// the HUD is already showing, it does nothing.
        /// </summary>
        internal async void PeekHud()
        {
            if (!_IsCashDisplayed)
            {
                ToggleHud(true);
                await Delay(3000);
                ToggleHud(false);
            }
        }

        /// <summary>
        /// Bridges NUI posts into C#. Registering the type lets the page post to that name, and the
        /// runtime then raises an event named with the prefix plus the name, carrying the body and
        /// a reply function.
        /// </summary>
        internal void RegisterNUICallback(string msg, Func<IDictionary<string, object>, CallbackDelegate, CallbackDelegate> callback)
        {
            API.RegisterNuiCallbackType(msg);

            EventHandlers["__cfx_nui:" + msg] += new Action<ExpandoObject, CallbackDelegate>((body, resultCallback) =>
            {
                // Each handler replies through the delegate itself, so the returned delegate is
                // discarded.
                var _unused = callback(body, resultCallback);
            });
        }

        CallbackDelegate NUICallback_CreateAccount(IDictionary<string, dynamic> data, CallbackDelegate result)
        {
            // All fields arrive as strings and are parsed below. A failed parse leaves 0, which
            // the next check rejects.
            var accountName = Utils.GetValue<string>(data, "name", "");
            var initialDepositString = Utils.GetValue<string>(data, "initDeposit", "");
            var closestLocationString = Utils.GetValue<string>(data, "closestLoc", "");
            float.TryParse(initialDepositString, out var initialDeposit);
            int.TryParse(closestLocationString, out var closestLocation);

            // Rejects empty fields, a deposit of zero or less, or location id 0. For example,
            // initDeposit "abc" parses to 0 and fails here.
            if (string.IsNullOrWhiteSpace(accountName) || string.IsNullOrWhiteSpace(initialDepositString) || string.IsNullOrWhiteSpace(closestLocationString) || initialDeposit <= 0 || closestLocation == 0)
            {
                API.SendNuiMessage(new
                {
                    type = "ECONOMY_ERROR_MESSAGE",
                    message = "There was an error creating your bank account, please try again later"
                }.Stringify());
                result("error");
            }
            else if (initialDeposit > _currentCharacter.CashOnHand)
            {
                API.SendNuiMessage(new
                {
                    type = "ECONOMY_ERROR_MESSAGE",
                    message = "You do not have enough cash right now to make this deposit."
                }.Stringify());
                result("error");
            }
            else if (accountName.Length > 32)
            {
                API.SendNuiMessage(new
                {
                    type = "ECONOMY_ERROR_MESSAGE",
                    message = "An error occurred naming this account, please ensure the account name is 32 characters or less"
                }.Stringify());
                result("error");
            }
            else
            {
                // Runs on the server's reply. It adds the new account to the cache, takes the
                // deposit from cash through the server, then reopens the page, which refetches the
                // list.
                void CreateAccountFinished(string accountJson)
                {
                    try
                    {
                        var account = accountJson.Parse<BankAccount>();
                        // A null result is turned into an exception so the catch shows the same
                        // error message as any other failure.
                        if (accountJson == null || account == null) throw new NullReferenceException();

                        _bankAccounts.Add(account);
                        ModifyCharacterCash(-initialDeposit);
                        OpenNUI();
                    }
                    catch
                    {
                        API.SendNuiMessage(new
                        {
                            type = "ECONOMY_ERROR_MESSAGE",
                            message = "There was an error creating your bank account, please try again later"
                        }.Stringify());
                    }
                }

                // The location id chosen in the page decides the bank code: T equal to 2 selects
                // one code, and every other value selects the other.
                var closestLoc = Config.EconomyLocations.Where(loc => loc.LocationId == closestLocation)
                    .FirstOrDefault();

                var createReqObj = new
                {
                    characterId = _currentCharacter.CharacterId,
                    accountName = accountName,
                    bank = closestLoc.T == 2 ? "MAZE" : "FLEECA",
                    startingBalance = initialDeposit
                };

                TriggerServerCallback("PD:Server:CB:CreateBankAccount", (Action<string>)CreateAccountFinished, createReqObj.Stringify());
                // Replies ok as soon as the request is sent. The page only learns the outcome
                // through CreateAccountFinished.
                result("ok");
            }
            
            return result;
        }
        
        CallbackDelegate NUICallback_RenameAccount(IDictionary<string, dynamic> data, CallbackDelegate result)
        {
            var newAccountName = Utils.GetValue<string>(data, "name", "");
            var accountIdString = Utils.GetValue<string>(data, "id", "");
            int.TryParse(accountIdString, out var accountId);


            if (string.IsNullOrWhiteSpace(newAccountName) || string.IsNullOrWhiteSpace(accountIdString) || accountId == 0)
            {
                API.SendNuiMessage(new
                {
                    type = "ECONOMY_ERROR_MESSAGE",
                    message = "An error occurred renaming your account, please check you have entered a valid name or try again later."
                }.Stringify());
                result("error");
            }
            else if (newAccountName.Length > 32)
            {
                API.SendNuiMessage(new
                {
                    type = "ECONOMY_ERROR_MESSAGE",
                    message = "An error occurred naming this account, please ensure the account name is 32 characters or less"
                }.Stringify());
                result("error");
            }
            else
            {
                // Swaps the cached entry for the server's updated version. The id lookup supplies
                // the exact instance for Remove before the new one is added.
                void RenameAccountToResult(string accountJson)
                {
                    try
                    {
                        var account = accountJson.Parse<BankAccount>();
                        var oldAccountFromList = _bankAccounts.SingleOrDefault(b => b.BankAccountId == accountId);

                        _bankAccounts.Remove(oldAccountFromList);
                        _bankAccounts.Add(account);

                        OpenNUI();
                    }
                    catch
                    {
                        API.SendNuiMessage(new
                        {
                            type = "ECONOMY_ERROR_MESSAGE",
                            message = "An error occurred renaming your account, please check you have entered a valid name or try again later."
                        }.Stringify());
                    }
                }

                var updateReqObj = new
                {
                    accountName = newAccountName
                };

                // The account id travels separately from the JSON body, which holds only the new
                // name.
                TriggerServerCallback("PD:Server:CB:UpdateBankAccount", (Action<string>)RenameAccountToResult, accountId, updateReqObj.Stringify());

                result("ok");
            }
            
            return result;
        }

        CallbackDelegate NUICallback_DeleteAccount(IDictionary<string, dynamic> data, CallbackDelegate result)
        {
            var accountIdString = Utils.GetValue<string>(data, "id", "");
            int.TryParse(accountIdString, out var accountId);

            if (string.IsNullOrWhiteSpace(accountIdString) || accountId == 0)
            {
                API.SendNuiMessage(new
                {
                    type = "ECONOMY_ERROR_MESSAGE",
                    message = "An error occurred closing this account, please try again later."
                }.Stringify());
                result("error");
            }
            else
            {
                // Looks the account up in the cache filled by OpenNUI. An id not found in the
                // cache is reported as an error.
                var bankAccountFromList = _bankAccounts.SingleOrDefault(b => b.BankAccountId == accountId);

                if (bankAccountFromList == null)
                {
                    API.SendNuiMessage(new
                    {
                        type = "ECONOMY_ERROR_MESSAGE",
                        message = "An error occurred closing this account, please try again later."
                    }.Stringify());
                    result("error");
                }
                else if (bankAccountFromList.Balance < 0)
                {
                    API.SendNuiMessage(new
                    {
                        type = "ECONOMY_ERROR_MESSAGE",
                        message = "You cannot close your account whilest you are overdraft."
                    }.Stringify());
                    result("error");
                }
                else
                {
                    // Sent without waiting for a reply. The payout and the cache removal happen
                    // locally straight away; closing an account holding 250 sends +250 to the cash
                    // update.
                    BaseScript.TriggerServerEvent("PD:Server:DeleteBankAccount", accountId);
                    ModifyCharacterCash(bankAccountFromList.Balance);
                    _bankAccounts.Remove(bankAccountFromList);
                    OpenNUI();
                    result("ok");
                }
            }
            return result;
        }

        CallbackDelegate NUICallback_WithdrawCash(IDictionary<string, dynamic> data, CallbackDelegate result)
        {
            var accountIdString = Utils.GetValue<string>(data, "id", "");
            var amountString = Utils.GetValue<string>(data, "amount", "");
            int.TryParse(accountIdString, out var accountId);
            double.TryParse(amountString, out var amount);
            
            // Same parse-and-reject pattern as account creation: amounts that are not numbers, or
            // are zero or less, become errors.
            if (string.IsNullOrWhiteSpace(accountIdString) || string.IsNullOrWhiteSpace(amountString) || accountId == 0 ||
                amount <= 0)
            {
                API.SendNuiMessage(new
                {
                    type = "ECONOMY_ERROR_MESSAGE",
                    message = "An error occurred during this transaction, please ensure you have entered a valid amount, or try again later."
                }.Stringify());
                result("error");
            }
            else
            {
                var account = _bankAccounts.SingleOrDefault(b => b.BankAccountId == accountId);  

                // Checked against the cached balance. The server returns the actual new balance
                // afterwards.
                if (amount > account.Balance)
                {
                    API.SendNuiMessage(new
                    {
                        type = "ECONOMY_ERROR_MESSAGE",
                        message = "This account does not have enough cash right now to make this withdraw."
                    }.Stringify());
                    result("error");
                }
                else
                {
                    // The account is removed before its balance changes and added back afterwards,
                    // so the set never holds an entry whose state changed while it was inside.
                    void UpdateCharacterBankBalance(double? newBalance)
                    {
                        _bankAccounts.Remove(account);
                        account.Balance = newBalance.Value;
                        _bankAccounts.Add(account);
                        try
                        {
                            // Cash rises by the withdrawn amount only after the server has
                            // reported the lowered balance.
                            ModifyCharacterCash(amount);
                            OpenNUI();
                        }
                        catch
                        {
                            API.SendNuiMessage(new
                            {
                                type = "ECONOMY_ERROR_MESSAGE",
                                message = "An unidentified error occurred creating this transaction, you may have performed too many requests within a short period of time."
                            }.Stringify());
                        }
                    }

                    // The negative amount debits the account. Withdrawing 100 sends -100, and the
                    // reply is the account's new balance.
                    TriggerServerCallback("PD:CB:Server:ModifyBankAccountBalance", (Action<double?>)UpdateCharacterBankBalance,
                        accountId, -amount);

                    result("ok");
                }
            }
            return result;
        }

        CallbackDelegate NUICallback_DepositCash(IDictionary<string, dynamic> data, CallbackDelegate result)
        {
            var accountIdString = Utils.GetValue<string>(data, "id", "");
            var amountString = Utils.GetValue<string>(data, "amount", "");
            int.TryParse(accountIdString, out var accountId);
            double.TryParse(amountString, out var amount);

            if (string.IsNullOrWhiteSpace(accountIdString) || string.IsNullOrWhiteSpace(amountString) || accountId == 0 || amount <= 0)
            {
                API.SendNuiMessage(new
                {
                    type = "ECONOMY_ERROR_MESSAGE",
                    message = "An error occurred during this transaction, please ensure you have entered a valid amount, or try again later."
                }.Stringify());
                result("error");
            }
            else
            {
                var account = _bankAccounts.SingleOrDefault(b => b.BankAccountId == accountId);

                // Deposits are limited by cash on hand, not by anything about the account.
                if (amount > _currentCharacter.CashOnHand)
                {
                    API.SendNuiMessage(new
                    {
                        type = "ECONOMY_ERROR_MESSAGE",
                        message = "You do not have enough cash right now to make this deposit."
                    }.Stringify());
                    result("error");
                }
                else
                {
                    void UpdateCashAndBankBalance(double? newBalance)
                    {
                        _bankAccounts.Remove(account);
                        account.Balance = newBalance.Value;
                        _bankAccounts.Add(account);
                        try
                        {
                            ModifyCharacterCash(-amount);
                            OpenNUI();
                        }
                        catch
                        {
                            API.SendNuiMessage(new
                            {
                                type = "ECONOMY_ERROR_MESSAGE",
                                message = "An unidentified error occurred creating this transaction, you may have performed too many requests within a short period of time."
                            }.Stringify());
                        }
                    }

                    // The positive amount credits the account. Cash is lowered in the reply
                    // handler, not here.
                    TriggerServerCallback("PD:CB:Server:ModifyBankAccountBalance", (Action<double?>)UpdateCashAndBankBalance, accountId, amount);

                    result("ok");
                }
            }
            return result;
        }

        /// <summary>
        /// Handles the page's logout request: hides the page, returns focus and answers ok.
        /// </summary>
        CallbackDelegate NUICallback_CloseNUI(IDictionary<string, dynamic> data, CallbackDelegate result)
        {
            CloseNUI();
            result("ok");
            return result;
        }

        /// <summary>
        /// Sends a signed change to the server and applies whatever total comes back, so the client
        /// never computes the sum itself. With cash at 500 and a modifier of -200, the cash becomes
        /// 300 only when the server replies 300.
        /// </summary>
        internal void ModifyCharacterCash(double modifierAmount)
        {
            void UpdateLocalCash(double? newCashValue)
            {
                try
                {
                    // If the reply is null, .Value throws before any assignment; the catch logs it
                    // and the previous cash stays.
                    _currentCharacter.CashOnHand = newCashValue.Value;
                    ClientPed.State.Set("cash", newCashValue.Value, true);
                    // The int cast drops the fraction before the stat is set, so 12.75 is stored
                    // as 12.
                    API.StatSetFloat((uint)API.GetHashKey("MP0_WALLET_BALANCE"), (int)_currentCharacter.CashOnHand.Value, true);
                    API.SendNuiMessage(new
                    {
                        type = "UPDATE_CASH",
                        cashOnHand = _currentCharacter.CashOnHand,
                    }.Stringify());
                }
                catch (Exception ex)
                {
                    Debug.WriteLine("Error updating CashOnHand value: " + ex.Message);
                }
            }

            TriggerServerCallback("PD:Server:CB:UpdateCharacterCash", (Action<double?>)UpdateLocalCash, _currentCharacter.CharacterId, modifierAmount);
        }
    }
}
