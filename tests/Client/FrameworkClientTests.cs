using System;
using System.Linq;
using CadApi;
using Xunit;

namespace Solvario.Tests.Client
{
    public class FrameworkClientTests : HostTest
    {
        [Fact]
        public void Start_SendsCharactersPrimaryDepartmentFirst()
        {
            Connect(Alex);
            var page = Host.WaitFor("[1] nui {\"type\":\"CORE_SEND_CHARACTERS_AND_DATA\"");
            // Mike must come before Tom in the page data, the character in the primary department
            // first.
            Assert.True(page.IndexOf("\"Mike\"") < page.IndexOf("\"Tom\""));
            Assert.Contains("\"Name\":\"Legion Square\"", page);
            Assert.Contains("\"IsCloudSpawningEnabled\":true", page);
            Host.WaitFor("[1] nui focus True True");
            Host.WaitFor("[1] loading screen closed");
            Host.WaitFor("[1] nui {\"type\":\"AOP_UPDATE\",\"aop\":\"Los Santos\"}");
            Connect("Riley steam:11000010a0b0c05 license:riley5");
            // Riley's identifiers belong to no seeded user, so the page must be told there is no
            // user.
            Host.WaitFor("[2] nui {\"type\":\"CORE_NO_USER\"");
        }

        [Fact]
        public void SpawnAsAt_PlaysTheCharacter()
        {
            Join(Jordan);
            // Saving settings must report the user as changed and hide the page before any
            // character is chosen.
            Send("1 nui saveSettings {\"cloud\":\"false\",\"dark\":\"true\"}", "[1] local event PD:Framework:UserChanged", "Jordan Reyes");
            Host.WaitFor("[1] nui {\"type\":\"CORE_HIDE_UI\"}");
            Send(SpawnAs(1, 3), "[1] local event PD:Framework:CharacterChanged", "Lisa");
            Host.WaitFor("[1] state CharacterName: \"Lisa Moreno\"");
            Host.WaitFor("[1] chat: (FrameworkChatMsgGrey) PD You are now playing as Lisa Moreno (CIV)");
            // Lisa's ped must be placed at 195.17 -933.77 30.69, and the page must hide after the
            // spawn.
            Host.WaitFor("[1] ped at 195.17 -933.77 30.69");
            Host.WaitFor("[1] nui {\"type\":\"CORE_HIDE_UI\"}");
            Send("1 /framework", "CORE_SEND_CHARACTERS_AND_DATA");
            // With the extra "1" argument, the spawn must enter Lisa's property at 4 Integrity
            // Way, Apt 28.
            Send(SpawnAs(1, 3, "1"), "[1] local event PD:Client:Properties:EnterProperty", "4 Integrity Way, Apt 28");
        }

        [Fact]
        public void SpawnAsAt_CloudSwitch_AndBadJsonKeepsThePageOpen()
        {
            Join(Jordan);
            // A json field that is not a character still gets an ok result, but the page must stay
            // open, with no CORE_HIDE_UI within 200 ms.
            Send("1 nui spawnAsAt {\"json\":\"not a character\",\"xPos\":\"1\",\"yPos\":\"1\",\"zPos\":\"1\"}", "[1] nui result spawnAsAt: ok");
            Assert.False(Host.Saw(200, "CORE_HIDE_UI"));
            Send(SpawnAs(1, 3), "[1] camera switched out to the clouds");
            // The cloud switch delays the spawn, so the ped is waited for up to 6 seconds before
            // the camera comes back in.
            Host.WaitFor(6000, "[1] ped at 195.17 -933.77 30.69");
            Host.WaitFor("[1] camera switched back in");
        }

        [Fact]
        public void CreateEditDelete_GoThroughTheCad()
        {
            Join(Jordan);
            // A player ahead of UTC keeps the date of birth typed on the page.
            var tz = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
            // ClearCachedData drops the cached local zone so the new TZ is read; the finally block
            // restores both, so later code runs in the machine's own zone.
            TimeZoneInfo.ClearCachedData();
            Character nina;
            try
            {
                Send("1 nui createNewCharacter {\"firstName\":\"Nina\",\"lastName\":\"Park\",\"gender\":\"F\",\"money\":\"2000\",\"deptId\":\"4\",\"dob\":\"1990-05-06\"}",
                    "FRAMEWORK_SUCCESS_MESSAGE", "Character successfully saved");
                nina = CadServer.Data.Characters.Single(c => c.FirstName == "Nina");
                Assert.Equal(2000, nina.CashOnHand);
                // Tokyo is UTC+9, so midnight on 6 May there is 15:00 on 5 May in UTC; the CAD
                // must still hold 6 May.
                Assert.Equal(new DateTime(1990, 5, 6), nina.DateOfBirth);
                Send($"1 nui editExistingChar {{\"firstName\":\"Nina\",\"lastName\":\"Parker\",\"gender\":\"F\",\"deptId\":\"4\",\"dob\":\"1990-05-07\",\"charid\":\"{nina.CharacterId}\"}}",
                    "CORE_SEND_CHARACTERS_AND_DATA", "Parker");
                Assert.Equal(new DateTime(1990, 5, 7), nina.DateOfBirth);
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", tz);
                TimeZoneInfo.ClearCachedData();
            }
            // The last name is checked on the object fetched before the edit, so the edit must
            // have changed that CAD record rather than added another.
            Assert.Equal("Parker", nina.LastName);
            Send($"1 nui deleteCharacter {{\"charid\":\"{nina.CharacterId}\"}}", "Character successfully deleted");
            // WaitUntil tests its predicate once per printed line, so here it rechecks the CAD's
            // characters whenever a new line appears, until Nina is gone or 3 seconds pass.
            Host.WaitUntil(_ => CadServer.Data.Characters.All(c => c.FirstName != "Nina"), 3000, "deleted");
            // A create with only a first name and a delete without a charid must both give an
            // error message.
            Send("1 nui createNewCharacter {\"firstName\":\"Nina\"}", "FRAMEWORK_ERROR_MESSAGE");
            Send("1 nui deleteCharacter {}", "FRAMEWORK_ERROR_MESSAGE");
        }

        [Fact]
        public void Ownerships_AndSettings()
        {
            Join(Jordan);
            Send("1 nui getOwnershipsFor {\"charid\":\"3\"}", "[1] nui {\"type\":\"CORE_SENT_OWNERSHIPS\"", "4 Integrity Way, Apt 28");
            Send("1 nui saveSettings {\"cloud\":\"false\",\"dark\":\"false\"}", "CORE_HIDE_UI");
            // The page data must show both settings off after they were saved as false.
            Send("1 /framework", "CORE_SEND_CHARACTERS_AND_DATA", "\"IsCloudSpawningEnabled\":false,\"IsDarkModeEnabled\":false");
            Send("1 nui saveSettings {\"cloud\":\"true\"}", "CORE_HIDE_UI");
            // A save with cloud true but no dark field leaves cloud spawning off, as the next page
            // data shows.
            Send("1 /framework", "CORE_SEND_CHARACTERS_AND_DATA", "\"IsCloudSpawningEnabled\":false");
            Send("1 nui exitUI", "[1] nui focus False False");
            Send("1 nui forceQuit", "[1] game quit");
        }

        [Fact]
        public void Commands_MessagesAndExport()
        {
            Join(Jordan);
            Send("1 /changecharacter", "[1] nui {\"type\":\"CORE_HIDE_UI\"}");
            Send("1 /selectcharacter", "CORE_SEND_CHARACTERS_AND_DATA");
            // /dob needs a played character, so it refuses here and, once Lisa is spawned, prints
            // her date of birth.
            Send("1 /dob", "[1] chat: [^1PD^7]: You must select a character");
            // With no character played, /cash must raise the local PeekHUD event.
            Send("1 /cash", "[1] local event PD:Client:Economy:PeekHUD");
            Send("1 event PD:Client:Framework:sendFrameworkMessageTemplate [3, \"Stop\"]", "[1] chat: (FrameworkChatMsgRed) PD Stop");
            Send(SpawnAs(1, 3), "You are now playing as");
            Send("1 /dob", "[1] chat: [^1PD^7]: Lisa Moreno's date of birth is: 02/17/1995");
            // The export must return Lisa as the current character.
            Send("1 export 003_CoreFrameworkClient GetCurrentCharacter", "[1] export", "\"FirstName\":\"Lisa\"");
        }
    }
}
