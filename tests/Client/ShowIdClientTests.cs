/*
 * Checks the ID commands end to end on the clients. Player 1 shows a license, fake ID or badge,
 * and the test waits for the texts and sprites drawn on player 2's screen and for the server log
 * line. Both players spawn at the default spot with player 2 slightly apart, so each is the
 * other's nearest player.
 */
using Xunit;

namespace Solvario.Tests.Client
{
    /// <summary>Alex plays Mike Harris (police, with a license) and Jordan plays Lisa Moreno, side by side.</summary>
    public class ShowIdClientTests : HostTest
    {
        public ShowIdClientTests()
        {
            Join(Alex);
            Join(Jordan);
            Play(1, 1);
            Play(2, 3, 196f);
        }

        [Fact]
        public void ShowId_DrawsTheLicenseOnTheNearestPlayersScreen()
        {
            Send("1 /showid", "[1] notification: ~o~Drivers License\nName: Mike Harris");
            Host.WaitFor("[2] text DRIVERS LICENSE");
            Host.WaitFor("[2] text Mike Harris");
            Host.WaitFor("[2] text EXP: 06/01/2027");
            Host.WaitFor("[2] sprite headshot of Alex");
            Host.WaitFor("[2] text DOB: 04/12/1988");
            Host.WaitFor("[2] text CLASS: C");
            Host.WaitFor("[2] text ISS: 06/01/2019");
            Host.WaitFor("SHOWID: Alex (1) has showed a driver's license to Jordan (2)");
        }

        [Fact]
        public void ShowId_NoticesWithoutSomeoneNearACharacterOrALicense()
        {
            // Away from everyone, /showid without a target fails, but naming player 2 still draws
            // the card on player 2's screen.
            Send("1 goto 0 0 70", "[1] at 0 0 70");
            Send("1 /showid", "[1] notification: ~r~No one found to show your license to.");
            Send("1 /showid 2", "[2] text Mike Harris");
            // A third player who joined but never spawned a character gets the missing-character
            // notice.
            Join("Casey steam:11000010a0b0c02 license:casey");
            Send("3 goto 196 -933.77 30.69", "[3] at");
            Send("3 /showid", "[3] notification: ~r~Unable to find your character.");
            // Character 4 holds no license, so /showid gives the no-license notice.
            Play(2, 4, 0, 0, 70);
            Send("2 /showid", "[2] notification: ~r~You do not have a Drivers License.");
        }

        [Fact]
        public void ShowFakeId_KeepsOnlyTheBirthYear()
        {
            Send("1 /showfakeid", "[1] notification: ~o~Fake ID");
            Host.WaitFor("[2] text EXP: ");
            // The birth date is matched only on its year, the part the fake ID keeps.
            Host.WaitFor("[2] text DOB: ", "/1988");
            Host.WaitFor("SHOWID: Alex (1) has showed a fake driver's license");
        }

        [Fact]
        public void ShowBadge_ForPoliceOnly()
        {
            Send("1 /showbadge", "[1] notification: ~o~Badge: Sergeant Mike Harris");
            Host.WaitFor("[2] text SERGEANT");
            Host.WaitFor("[2] text 1A-12");
            Host.WaitFor("[2] text 1 at");
            Host.WaitFor("[2] sprite cw3_pdm/badges");
            Host.WaitFor("[2] sprite headshot of Alex");
            // Player 2's character is not police, so the badge command is refused.
            Send("2 /showbadge", "[2] notification: ~r~You do not have a Badge.");
        }

        [Fact]
        public void ViewLastId_AndId()
        {
            Send("1 /showid", "[2] text Mike Harris");
            Send("wait 9000");
            // /viewlastid redraws the license player 2 was last shown, and the wait for its text
            // is raised to 15 seconds.
            Host.Send("2 /viewlastid");
            Host.WaitFor(15000, "[2] text Mike Harris");
            // /id shows the player's own card as a notification on that player's screen.
            Send("2 /id", "[2] notification: ~o~Name: Lisa Moreno\nDOB: 02/17/1995");
        }
    }
}
