/*
 * Server-side tests for three scripts: area of patrol, priority state and the ID relay. Each is
 * driven by commands and events sent as connected players. Priority state goes to all players as a
 * four-slot array whose first slot is the starter's name. The tests read that array, chat messages
 * and log lines rather than any internal state.
 */
using Xunit;

namespace Solvario.Tests.Server
{
    public class AopTests : HostTest
    {
        [Fact]
        public void FirstAnswer_IsBroadcastAndAskedFor()
        {
            // The area of patrol is set at startup, before any player connects, so it is broadcast
            // to all and logged.
            Host.WaitFor("[all] event chat:addMessage", "Area of patrol has been set to: ^3\\\"Los Santos\\\"");
            Host.WaitFor("[all] event PD:Client:Framework:SendAop", "Los Santos");
            Host.WaitFor("server info AreaOfPatrol: \"Los Santos\"");
            Connect(Alex);
            // Both /aop and UpdateClient answer player 1 alone with the current value.
            Send("1 /aop", "[1] event chat:addMessage", "Current area of patrol set to: ^3Los Santos^7.");
            Send("1 sevent PD:Server:Aop:UpdateClient", "[1] event PD:Client:Framework:SendAop", "Los Santos");
        }
    }

    public class PriorityTests : HostTest
    {
        /// <summary>
        /// Prefix of the broadcast that carries the priority state array.
        /// </summary>
        private const string State = "event PD:Client:Priority:OnStateUpdated";

        public PriorityTests()
        {
            // In these tests player 1 acts as staff and may end others' priorities and set holds,
            // while player 2 may not.
            Connect(Alex);
            Connect(Jordan);
        }

        [Fact]
        public void Start_ThenSecondStartRefused_EndByStaffStartsTimer()
        {
            Send("2 sevent PD:Server:Priority:OnClientStart", "PRIORITY: Jordan (2) started a priority.");
            Host.WaitFor("[all] " + State, "[\"Jordan\",null,null,null]");
            Send("1 sevent PD:Server:Priority:OnClientStart", "[1] event chat:addMessage", "already an ongoing priority");
            // Ending takes minutes from 0 to 60: 61 is refused, and 10 ends player 2's priority
            // and starts a timer that blocks new starts.
            Send("1 sevent PD:Server:Priority:OnClientEnd [61]", "[1] event chat:addMessage", "between 0 and 60 minutes");
            Send("1 sevent PD:Server:Priority:OnClientEnd [10]", "PRIORITY: Alex (1) ended the current priority.");
            Host.WaitFor("[all] " + State, "[null,");
            Send("2 sevent PD:Server:Priority:OnClientStart", "[2] event chat:addMessage", "active priority timer");
        }

        [Fact]
        public void End_OnlyByStarterOrStaff()
        {
            Send("1 sevent PD:Server:Priority:OnClientStart", "started a priority");
            Send("2 sevent PD:Server:Priority:OnClientEnd", "[2] event chat:addMessage", "Only the starter");
            // Passing 0 does not let a non-staff player end someone else's priority.
            Send("2 sevent PD:Server:Priority:OnClientEnd [0]", "[2] event chat:addMessage", "Only the starter");
            Send("1 sevent PD:Server:Priority:OnClientEnd", "ended the current priority");
        }

        [Fact]
        public void Hold_ByStaffOnly_WithinAnHour_ZeroClears()
        {
            Send("2 sevent PD:Server:Priority:OnClientHold [5]", "[2] event chat:addMessage", "do not have access");
            // A hold needs staff rights and a duration inside an hour, so 61 is refused and 5 is
            // accepted.
            Send("1 sevent PD:Server:Priority:OnClientHold [61]", "[1] event chat:addMessage", "hold duration must be between");
            Send("1 sevent PD:Server:Priority:OnClientHold [5]", "created a priority hold for 5 minute(s)");
            Send("2 sevent PD:Server:Priority:OnClientStart", "[2] event chat:addMessage", "active priority hold");
            // A hold of 0 clears it and broadcasts all four slots as null, after which a start
            // works again.
            Send("1 sevent PD:Server:Priority:OnClientHold [0]", "[all] " + State, "[null,null,null,null]");
            Send("2 sevent PD:Server:Priority:OnClientStart", "PRIORITY: Jordan (2) started a priority.");
        }

        [Fact]
        public void OwnerDrop_AllowsTransfer_ReconnectClearsForceEnd()
        {
            Send("2 sevent PD:Server:Priority:OnClientStart", "started a priority");
            // A transfer is refused while the starter is still connected.
            Send("1 sevent PD:Server:Priority:OnClientTransfer", "[1] event chat:addMessage", "must be disconnected");
            Send("drop 2", "[all] " + State, "[\"Jordan\",null,null,");
            // Once the starter drops, the broadcast keeps its name and the following state has its
            // last slot filled.
            Assert.DoesNotContain(",null]", Host.WaitFor("[all] " + State));
            // Reconnecting as server id 3 clears that last slot again. Dropping id 3 then lets
            // player 1 take the priority over.
            Connect(Jordan);
            Host.WaitFor("[all] " + State, "[\"Jordan\",null,null,null]");
            Send("drop 3", "[all] " + State);
            Send("1 sevent PD:Server:Priority:OnClientTransfer", "PRIORITY: Alex (1) transferred the ownership");
            Host.WaitFor("[all] " + State, "[\"Alex\",null,null,null]");
        }

        [Fact]
        public void Help_StateOnSelection_AndPlayerNamesInLogLines()
        {
            Send("1 sevent PD:Server:Priority:RequestHelp", "[1] event chat:addMessage", "Usage: /priority");
            // Selecting a character pushes the current state to that player alone.
            Send("2 sevent PD:Server:Priority:CharacterSelected", "[2] " + State);
            // A player list update replaces player 1's name in later log lines with the name it
            // carries.
            Send("event PD:Server:UpdatedPlayerList [\"{\\\"1\\\":\\\"Sgt. Mike Harris\\\"}\"]");
            Send("1 sevent PD:Server:Priority:OnClientStart", "PRIORITY: Sgt. Mike Harris (1) started a priority.");
        }
    }

    public class ShowIdServerTests : HostTest
    {
        public ShowIdServerTests()
        {
            Connect(Alex);
            Connect(Jordan);
        }

        [Fact]
        public void Commands_AskTheClientWithTargetOrZero()
        {
            // A target that is not connected, or no target at all, becomes 0, and the client then
            // picks the nearest player.
            Send("1 /showid 2", "[1] event PD:Client:ShowId:Display [2]");
            Send("1 /showid 9", "[1] event PD:Client:ShowId:Display [0]");
            Send("1 /showfakeid", "[1] event PD:Client:ShowId:DisplayFake [0]");
            Send("1 /showbadge 2", "[1] event PD:Client:ShowId:DisplayBadge [2]");
        }

        [Fact]
        public void Display_IsRelayedToTheTargetAndLogged()
        {
            // The relay passes the card JSON and the fake flag to the target and appends the
            // sender's id as a string. The log line says fake because the flag is true.
            Send("1 sevent PD:Server:ShowId:Display [2, \"{}\", true]", "[2] event PD:Client:ShowId:DisplayId [\"{}\",true,\"1\"]");
            Host.WaitFor("SHOWID: Alex (1) has showed a fake driver's license to Jordan (2)");
            // For badges the sender's id comes first, before the card JSON.
            Send("2 sevent PD:Server:ShowId:DisplayBadge [1, \"{}\"]", "[1] event PD:Client:ShowId:ShowBadge [\"2\",\"{}\"]");
            Host.WaitFor("SHOWID: Jordan (2) has showed their badge to Alex (1)");
        }
    }
}
