/*
 * Drives two clients through the property script. The constructor spawns both players at the
 * address and waits until each gets the interact prompt. Each test then presses keys and picks
 * menu items, and waits for the ped, blip, marker, notification and visibility lines that follow.
 * Menu and LisaGoesHome chain the common steps, and the buying test also checks the CAD server's
 * data directly. Every test starts with both players on the street and no one inside a property.
 */
using System.Linq;
using CadApi;
using Xunit;

namespace Solvario.Tests.Client
{
    /// <summary>
    /// Alex plays Mike Harris and Jordan plays Lisa Moreno, who owns Apt 28 (ownership 1) at 4 Integrity Way
    /// (address 1); both stand at that address.
    /// </summary>
    public class PropertiesClientTests : HostTest
    {
        /// <summary>
        /// These are coordinates as the host prints them, matched as text inside ped, blip and
        /// marker lines; the spawn positions below are given as floats and sit slightly off
        /// Address1.
        /// </summary>
        private const string Address1 = "-47.3 -585.9 37.9";
        private const string Apt28 = "-31.35 -595.04 80.03";
        private const string Help = "help: Press ~INPUT_CONTEXT~ to interact with this property";

        public PropertiesClientTests()
        {
            Join(Alex);
            Join(Jordan);
            // Player 1 plays character 1 and player 2 plays character 3, the owner of ownership 1.
            // Each Play waits for its own help line, so the tests begin only after both clients
            // have found the address in range.
            Play(1, 1, -47.0f, -585.9f, 37.9f);
            Host.WaitFor("[1] " + Help);
            Play(2, 3, -47.3f, -585.6f, 37.9f);
            Host.WaitFor("[2] " + Help);
        }

        /// <summary>E at the address, once the half-second check has found it, opens the menu with these items.</summary>
        private void Menu(int player, params string[] items)
        {
            // The 600 ms pause outlasts the half-second proximity check, so the E press comes
            // after the script has registered the player at the address.
            Send("wait 600");
            // The menu title is awaited first, then each listed item in turn. An item is matched
            // by its index prefix and text, so passing one item checks only that entry.
            Send($"{player} key E", $"[{player}] menu Property: Address");
            foreach (var item in items) Host.WaitFor($"[{player}] menu {item}");
        }

        private void LisaGoesHome()
        {
            // Item 0 enters the owner's apartment. Player 1 then sees player 2 concealed because
            // they now stand in different instances.
            Menu(2, "0: Enter 4 Integrity Way, Apt 28");
            Send("2 menu 0", "[2] ped at " + Apt28);
            Host.WaitFor("[1] player 2 concealed");
        }

        [Fact]
        public void Blips_ForEveryAddress_TheOwnedOneMarked_AndMarkersNear()
        {
            // Player 2 owns a property at Address1, so that address gets the owned blip style.
            Host.WaitFor("[2] blip Owned Property (Blue, Safehouse) at " + Address1);
            Host.WaitForSinceStart("[2] blip Property (White, 350) at -773.9 311.9 85.7");
            // Player 2 gets a green marker at its own address. When player 1 moves to the other
            // address it gets a blue marker there, and the Saw check expects no blue marker at
            // Address1 for player 1.
            Host.WaitFor("[2] marker VerticalCylinder (0,255,0) at " + Address1);
            Send("1 goto -773.9 311.9 80", "[1] marker VerticalCylinder (0,100,255) at -773.9 311.9 85.7");
            Assert.False(Host.Saw(300, "[1] marker VerticalCylinder (0,100,255) at " + Address1));
        }

        [Fact]
        public void EnterOwned_MovesThePedInAndTellsTheServer_ExitMarkerLeaves()
        {
            LisaGoesHome();
            // Once inside, the prompt becomes an exit prompt and a red marker appears at the
            // apartment point.
            Host.WaitFor("[2] help: Press ~INPUT_CONTEXT~ to exit the property");
            Host.WaitFor("[2] marker VerticalCylinder (255,0,0) at " + Apt28);
            Menu(1, "4: Knock at 4 Integrity Way, Apt 28 (Lisa Moreno)");
            // Player 1's knock comes while player 2 is inside, so the door notice appears on
            // player 2's screen.
            Send("1 menu 4", "[2] notification: ~y~Alex~s~ is at your door!");
            // E inside returns player 2 to the street, after which player 1 sees player 2 again.
            Send("2 key E", "[2] ped at " + Address1);
            Host.WaitFor("[1] player 2 visible");
        }

        [Fact]
        public void Preview_GoesInAsAPreviewer_AndLeavesToWhereThePedStood()
        {
            // Prints every client-to-server event, so the last assertion can check that a preview
            // sends no properties event.
            ShowEventsToServer();
            Send("1 goto -773.6 311.9 85.7", "[1] marker VerticalCylinder (0,100,255) at -773.9 311.9 85.7");
            Menu(1, "0: Preview Eclipse Towers, Apt 31", "1: Buy Eclipse Towers, Apt 31");
            // Previewing loads the interior's IPL before moving the ped. E later removes the IPL
            // and puts the ped back where it stood before the preview, not at the address.
            Send("1 menu 0", "[1] ipl loaded apa_v_mp_h_01_a");
            Host.WaitFor("[1] ped at -786.87 315.76 217.64");
            Host.WaitFor("[1] notification: ~y~Previewing Eclipse Towers, Apt 31~s~");
            Host.WaitFor("[1] help: ~y~PROPERTY PREVIEW~s~ - Viewing property");
            Send("1 key E", "[1] ped at -773.6 311.9 85.7");
            Host.WaitFor("[1] ipl removed apa_v_mp_h_01_a");
            // No line naming a PD:Server:Properties event appears within a second, so the preview
            // stays on the client.
            Assert.False(Host.Saw(1000, "to server PD:Server:Properties"));
        }

        [Fact]
        public void BuyAndSell_RecordInTheCad_AndChangeTheBlip()
        {
            Menu(1, "3: Buy 4 Integrity Way, Apt 30");
            Send("1 menu 3", "[1] notification: ~g~You bought 4 Integrity Way, Apt 30~s~");
            Host.WaitFor("[1] blip Owned Property (Blue, Safehouse) at " + Address1);
            // The CAD data holds exactly one ownership for character 1 after the purchase, and it
            // points at property 2.
            var bought = CadServer.Data.Ownerships.Single(o => o.CharacterId == 1);
            Assert.Equal(2, bought.PropertyId);
            // Once bought, item 0 enters the apartment and item 4 sells it. Selling removes the
            // ownership and turns the blip back to the unowned style.
            Menu(1, "0: Enter 4 Integrity Way, Apt 30", "4: Sell 4 Integrity Way, Apt 30");
            Send("1 menu 4", "[1] notification: ~g~You sold 4 Integrity Way, Apt 30~s~");
            Host.WaitFor("[1] blip Property (White, 350) at " + Address1);
            Assert.DoesNotContain(CadServer.Data.Ownerships, o => o.CharacterId == 1);
            // Removing character 1 from the CAD data makes the next purchase fail, and the client
            // shows the generic retry notice.
            CadServer.Data.Characters.RemoveAll(c => c.CharacterId == 1);
            Menu(1, "3: Buy 4 Integrity Way, Apt 30");
            Send("1 menu 3", "[1] notification: ~r~That did not work, try again later~s~");
        }

        [Fact]
        public void Instancing_HidesPlayersInOtherInstances_AndPreviewersFromHomes()
        {
            Menu(1, "1: Preview 4 Integrity Way, Apt 30");
            Send("1 menu 1", "[1] ped at -18.3 -591.5 90.1");
            // A previewer alone is not hidden: no concealed line appears while player 2 is still
            // on the street.
            Assert.False(Host.Saw(1500, "concealed"));
            LisaGoesHome();
            // With player 2 in its home and player 1 in a preview, each sees the other concealed.
            Host.WaitFor("[2] player 1 concealed");
            Send("1 key E", "[1] ped at -47 -585.9 37.9");
            // Leaving the preview puts player 1 on the street, but player 2 is still inside, so no
            // visible line appears.
            Assert.False(Host.Saw(1500, "visible"));
            // Moving player 2 back to the street by position alone is enough for both players to
            // see each other again.
            Send("2 goto -47.3 -585.6 37.9", "[1] player 2 visible");
            Host.WaitFor("[2] player 1 visible");
        }

        [Fact]
        public void Knock_OwnerAcceptsWithY_TheVisitorJoinsTheInstance()
        {
            LisaGoesHome();
            Menu(1, "4: Knock at 4 Integrity Way, Apt 28 (Lisa Moreno)");
            Send("1 menu 4", "[1] notification: ~g~You knocked at the door! Waiting for a response from the owner...~s~");
            // The owner hears the buzzer and gets a Y/N prompt naming the visitor.
            Host.WaitFor("[2] sound MP_PLAYER_APARTMENT/DOOR_BUZZ");
            Host.WaitFor("[2] help: ~y~Alex~s~ is at the door! Press ~g~Y~s~ to accept, or ~r~N~s~ to deny.");
            Send("2 key Y", "[1] notification: ~g~Lisa Moreno granted you access to their home!~s~");
            Host.WaitFor("[2] notification: ~g~You granted Alex access to your property~s~");
            Host.WaitFor("[2] notification: ~g~Alex has entered your property~s~");
            // Accepting places player 1's ped at the apartment, and the two now share an instance,
            // so each sees the other.
            Host.WaitFor("[1] ped at " + Apt28);
            Host.WaitFor("[1] player 2 visible");
            Host.WaitFor("[2] player 1 visible");
            // Sends EnterProperty straight to player 1 with only the ownership and property ids,
            // and expects the screen to fade in.
            Send("1 event PD:Client:Properties:EnterProperty [\"{\\\"CharacterPropertyId\\\":1,\\\"Property\\\":{\\\"PropertyId\\\":1}}\"]", "[1] screen fading in");
        }

        [Fact]
        public void Knock_DeniedWithN_OrNobodyHome()
        {
            Menu(1, "4: Knock at 4 Integrity Way, Apt 28 (Lisa Moreno)");
            // A knock made before the owner is inside is answered with the not-home notice.
            Send("1 menu 4", "[1] notification: ~r~The owner is not home at the moment, come back later.~s~");
            LisaGoesHome();
            Menu(1, "4: Knock at");
            Send("1 menu 4", "[2] help: ~y~Alex~s~ is at the door!");
            // N sends a denial to the visitor and a notice to the owner. The Saw check expects
            // player 1's ped not to move.
            Send("2 key N", "[1] notification: ~r~Lisa Moreno denied you access to their home~s~");
            Host.WaitFor("[2] notification: ~o~knock from Alex denied~s~");
            Assert.False(Host.Saw(500, "[1] ped at"));
        }

        [Fact]
        public void SpawnWithAnOwnership_LandsInsideTheProperty()
        {
            // Reopens the character screen for player 2, then spawns with ownership id 1. The ped
            // lands at the apartment instead of SpawnAs's default street position.
            Send("2 /framework", "CORE_SEND_CHARACTERS_AND_DATA");
            Send(SpawnAs(2, 3, "1"), "[2] ped at " + Apt28);
        }
    }
}
