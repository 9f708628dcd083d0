using System.Linq;
using CadApi;
using Xunit;

namespace Solvario.Tests.Client
{
    /// <summary>Jordan plays Lisa Moreno: cash 800, Checking (1) with 2500 and Credit line (2) at -150.</summary>
    public class EconomyClientTests : HostTest
    {
        /// <summary>
        /// The help prompt is waited for before E is pressed, so the key press comes once the ped
        /// stands at the ATM.
        /// </summary>
        private const string AtmHelp = "[1] help: Press ~y~E ~w~to access this ATM.";

        /// <summary>Lisa at the Legion Square Fleeca ATM, its page open.</summary>
        private void OpenAtm()
        {
            Join(Jordan);
            // These coordinates are the Fleeca ATM's, the same as its blip in the blip test below.
            Play(1, 3, 147.4f, -1035.8f, 29.3f);
            Host.WaitFor(AtmHelp);
            Send("1 key E", "[1] nui {\"type\":\"ECONOMY_ENABLE_MAIN_UI\"", "\"Checking\"", "\"Credit line\"", "\"LocationId\":1");
        }

        private static double Cash(int characterId) => CadServer.Data.Characters.Single(c => c.CharacterId == characterId).CashOnHand;

        private static BankAccount Account(int id) => CadServer.Data.BankAccounts.SingleOrDefault(a => a.BankAccountId == id);

        /// <summary>
        /// The amount is formatted with one decimal, so 500 is expected as 500.0 in the page line.
        /// </summary>
        private static string CashShown(double cash) => $"[1] nui {{\"type\":\"UPDATE_CASH\",\"cashOnHand\":{cash:0.0}}}";

        [Fact]
        public void Atm_EOpensThePageWithTheAccounts_AndCloseUiClosesIt()
        {
            OpenAtm();
            Host.WaitFor("[1] nui focus True True");
            // Closing the page must release focus; moving on to 149.4 -1040.5 29.4 must bring up
            // the Bank Teller prompt instead.
            Send("1 nui closeUI {}", "[1] nui {\"type\":\"ECONOMY_DISABLE_UI\"}");
            Host.WaitFor("[1] nui focus False False");
            Send("1 goto 149.4 -1040.5 29.4", "[1] help: Press ~y~E ~w~to speak to this Bank Teller.");
        }

        [Fact]
        public void CreateAccount_OpensItAtTheLocationsBankWithTheDeposit()
        {
            OpenAtm();
            // The 300 deposit leaves 800 - 300 = 500 cash, and closestLoc 3 gives the account to
            // that location's bank, MAZE, not to the Fleeca ATM where the page was opened; the new
            // account is id 3, after the two seeded ones.
            Send("1 nui CreateAccount {\"name\":\"Savings\",\"initDeposit\":\"300\",\"closestLoc\":\"3\"}", CashShown(500));
            Host.WaitFor("ECONOMY_ENABLE_MAIN_UI", "\"Savings\"");
            var account = Account(3);
            Assert.Equal(("Savings", "MAZE", 300.0, 3), (account.AccountName, account.Bank, account.Balance, account.CharacterId));
            Assert.Equal(500, Cash(3));
        }

        [Fact]
        public void CreateAccount_RefusesEmptyFieldsTooMuchCashAndLongNames()
        {
            OpenAtm();
            // Three refusals in turn: an empty name, a 900 deposit against 800 cash, and a 33
            // character name, one over the 32 limit. None of them may add an account or take any
            // cash.
            Send("1 nui CreateAccount {\"name\":\"\",\"initDeposit\":\"300\",\"closestLoc\":\"1\"}", "ECONOMY_ERROR_MESSAGE", "error creating your bank account");
            Host.WaitFor("[1] nui result CreateAccount: error");
            Send("1 nui CreateAccount {\"name\":\"Savings\",\"initDeposit\":\"900\",\"closestLoc\":\"1\"}", "ECONOMY_ERROR_MESSAGE", "not have enough cash right now to make this deposit");
            Send($"1 nui CreateAccount {{\"name\":\"{new string('a', 33)}\",\"initDeposit\":\"10\",\"closestLoc\":\"1\"}}", "ECONOMY_ERROR_MESSAGE", "32 characters or less");
            Assert.Equal(2, CadServer.Data.BankAccounts.Count);
            Assert.Equal(800, Cash(3));
            // With Lisa removed from the CAD data, a valid request still gets an ok result for the
            // page callback, but the creation fails and the page gets the generic error.
            CadServer.Data.Characters.RemoveAll(c => c.CharacterId == 3);
            Send("1 nui CreateAccount {\"name\":\"Savings\",\"initDeposit\":\"10\",\"closestLoc\":\"1\"}", "[1] nui result CreateAccount: ok");
            Host.WaitFor("ECONOMY_ERROR_MESSAGE", "error creating your bank account");
        }

        [Fact]
        public void EditAndDeleteAccount_RenameAndCloseIntoCash()
        {
            OpenAtm();
            Send("1 nui EditAccount {\"name\":\"Rainy day\",\"id\":\"1\"}", "ECONOMY_ENABLE_MAIN_UI", "\"Rainy day\"");
            Assert.Equal("Rainy day", Account(1).AccountName);
            // Closing Checking pays its balance into cash: 800 + 2500 = 3300.
            Send("1 nui DeleteAccount {\"id\":\"1\"}", CashShown(3300));
            Assert.Null(Account(1));
            Assert.Equal(3300, Cash(3));
        }

        [Fact]
        public void EditAndDeleteAccount_RefuseBadNamesOverdrawnAndUnknownAccounts()
        {
            OpenAtm();
            Send("1 nui EditAccount {\"name\":\" \",\"id\":\"1\"}", "ECONOMY_ERROR_MESSAGE", "error occurred renaming your account");
            Send($"1 nui EditAccount {{\"name\":\"{new string('a', 33)}\",\"id\":\"1\"}}", "ECONOMY_ERROR_MESSAGE", "32 characters or less");
            // The credit line stands at -150, so it is overdrawn and cannot be closed; account 9
            // does not exist at all.
            Send("1 nui DeleteAccount {\"id\":\"2\"}", "ECONOMY_ERROR_MESSAGE", "You cannot close your account whilest you are overdraft.");
            Send("1 nui DeleteAccount {\"id\":\"9\"}", "ECONOMY_ERROR_MESSAGE", "error occurred closing this account");
            // After the four refusals, Checking keeps its name and both seeded accounts remain.
            Assert.Equal(("Checking", 2), (Account(1).AccountName, CadServer.Data.BankAccounts.Count));
        }

        [Fact]
        public void DepositAndWithdraw_MoveMoneyBetweenCashAndTheAccount()
        {
            OpenAtm();
            // Depositing 100 takes cash from 800 to 700 and Checking from 2500 to 2600;
            // withdrawing 600 then leaves Checking at 2000 and cash at 1300.
            Send("1 nui DepositCash {\"id\":\"1\",\"amount\":\"100\"}", CashShown(700));
            Assert.Equal(2600, Account(1).Balance);
            Send("1 nui WithdrawCash {\"id\":\"1\",\"amount\":\"600\"}", CashShown(1300));
            Assert.Equal((2000, 1300), (Account(1).Balance, Cash(3)));
        }

        [Fact]
        public void DepositAndWithdraw_RefuseMoreThanTheCashOrBalanceAndInvalidAmounts()
        {
            OpenAtm();
            // 900 is more than the 800 cash, and 3000 is more than the 2500 balance. A non-number
            // and a negative amount are both refused as invalid, and neither balance nor cash may
            // move.
            Send("1 nui DepositCash {\"id\":\"1\",\"amount\":\"900\"}", "ECONOMY_ERROR_MESSAGE", "not have enough cash right now to make this deposit");
            Send("1 nui WithdrawCash {\"id\":\"1\",\"amount\":\"3000\"}", "ECONOMY_ERROR_MESSAGE", "This account does not have enough cash right now to make this withdraw.");
            Send("1 nui DepositCash {\"id\":\"1\",\"amount\":\"abc\"}", "ECONOMY_ERROR_MESSAGE", "please ensure you have entered a valid amount");
            Send("1 nui WithdrawCash {\"id\":\"1\",\"amount\":\"-5\"}", "ECONOMY_ERROR_MESSAGE", "please ensure you have entered a valid amount");
            Assert.Equal((2500, 800), (Account(1).Balance, Cash(3)));
        }

        [Fact]
        public void CashHud_ShownOnCharacterChange_ToggledAndPeeked()
        {
            Join(Jordan);
            Play(1, 3);
            // Changing to Lisa must send her 800 cash both to the page and to the player's state.
            Host.WaitFor(CashShown(800));
            Host.WaitFor("[1] state cash: 800.0");
            Send("1 /cash");
            // While the HUD is shown, /cash sends no TOGGLE_HUD within 300 ms. Once the event has
            // hidden it, /cash shows it again, and it must hide itself again within 5 seconds.
            Assert.False(Host.Saw(300, "TOGGLE_HUD"));
            Send("1 event PD:Client:Economy:ToggleHUD [false]", "[1] nui {\"type\":\"TOGGLE_HUD\",\"isEnabled\":false}");
            Send("1 /cash", "[1] nui {\"type\":\"TOGGLE_HUD\",\"isEnabled\":true}");
            Host.WaitFor(5000, "[1] nui {\"type\":\"TOGGLE_HUD\",\"isEnabled\":false}");
        }

        [Fact]
        public void SalaryPaymentsAndCashEvents_GoThroughTheCad_AndTheServerGetsTheCash()
        {
            Join(Alex);
            Join(Jordan);
            Play(1, 1);
            Play(2, 3);
            // Character 1 starts at 500: the $120 salary gives 620, paying 20 gives 600 and
            // ModifyCash 50 gives 650.
            Send("1 event PD:Client:GiveSalary", "[1] chat: (FrameworkChatMsgGreen) PD You received your hourly salary of $120 for your job as: Sergeant");
            Host.WaitFor(CashShown(620));
            // Lisa gets the 25 unemployment payment rather than a job salary, so her cash becomes
            // 800 + 25 = 825.
            Send("2 event PD:Client:GiveSalary", "[2] chat: (FrameworkChatMsgGreen) PD You received your hourly salary of $25 in unemployment checks");
            Send("1 event PD:Client:Economy:PayService [20]", "[1] chat: (FrameworkChatMsgRed) PD You paid - $20");
            Host.WaitFor(CashShown(600));
            Send("1 event PD:Client:ModifyCash [50]", CashShown(650));
            // ForceCashDisplayUpdate changes only what the page shows: the page gets 75 while the
            // CAD keeps 650 for character 1.
            Send("1 event PD:Client:ForceCashDisplayUpdate [75]", CashShown(75));
            Assert.Equal((650, 825), (Cash(1), Cash(3)));

            ShowEventsToServer();
            // The cash callback answers with 75.0, the value last displayed, not the 650 stored in
            // the CAD.
            Send("1 event PD:Client:CB:ReturnCurrentCash [\"g1\",[]]", "[1] to server PD:Server:CB:Response [\"g1\",75.0]");
        }

        [Fact]
        public void Blips_ForTheLocationsThatShowOne_ToggledOffAndOn()
        {
            Connect(Jordan);
            // No character is played in this test, so these blips are expected straight after
            // connecting.
            Host.WaitFor("[1] blip Fleeca ATM (Green, 431) at 147.4 -1035.8 29.3");
            Host.WaitFor("[1] blip Fleeca Bank Teller (Green, 434) at 149.4 -1040.5 29.4");
            Host.WaitFor("[1] blip Maze Bank ATM (Red, 431) at -1305.4 -706.4 25.3");
            Host.WaitFor("[1] blip Bank Teller (White, 434) at 243.2 224.6 106.3");
            // The location at 89.8 2.4 68.3 must not get a blip.
            Assert.False(Host.Saw(100, "at 89.8 2.4 68.3"));
            Send("1 event PD:Client:Economy:toggleBlips [false]", "[1] blip removed: Maze Bank ATM");
            Send("1 event PD:Client:Economy:toggleBlips [true]", "[1] blip Maze Bank ATM (Red, 431)");
        }
    }
}
