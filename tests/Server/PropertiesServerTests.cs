/*
 * Exercises the server side of knocking on a home. The constructor connects two players and has
 * player 2 enter ownership 1 as its owner, character 3. Each test then sends events as the clients
 * would and watches what the server sends back. A knock is addressed by the owner's character id,
 * and the owner's answer names the knocking player's server id.
 */
using Xunit;

namespace Solvario.Tests.Server
{
    public class PropertiesServerTests : HostTest
    {
        /// <summary>
        /// The ownership is a JSON string inside a JSON array, so its quotes are escaped twice; it
        /// carries the owner's character id and name.
        /// </summary>
        private const string Home = "[\"{\\\"CharacterPropertyId\\\":1,\\\"CharacterId\\\":3,\\\"Character\\\":{\\\"FirstName\\\":\\\"Lisa\\\",\\\"LastName\\\":\\\"Moreno\\\"}}\"]";

        public PropertiesServerTests()
        {
            Connect(Alex);
            Connect(Jordan);
            Send("2 sevent PD:Server:Properties:EnterProperty " + Home);
            // The 300 ms pause gives the server time to record the entry before any knock is sent.
            Send("wait 300");
        }

        [Fact]
        public void Knock_OwnerAccepts_VisitorIsLetIn()
        {
            // Player 1 knocks on character 3's door. It gets a positive request result, and the
            // owner receives the knock with player 1's id and name.
            Send("1 sevent PD:Server:Properties:RequestEntry [3]", "[1] event PD:Client:Properties:EntryRequestResult [true,");
            Host.WaitFor("[2] event PD:Client:Properties:KnockReceived [1,\"Alex\"]");
            // Accepting knock 1 sends the owner's name to the visitor, then an EnterProperty
            // carrying the ownership, and tells the owner a visitor entered.
            Send("2 sevent PD:Server:Properties:RespondToKnock [1, true]", "[1] event PD:Client:Properties:KnockResponse [true,\"Lisa Moreno\"]");
            Host.WaitFor("[1] event PD:Client:Properties:EnterProperty", "CharacterPropertyId");
            Host.WaitFor("[2] event PD:Client:Properties:VisitorEntered [\"Alex\"]");
        }

        [Fact]
        public void Knock_OwnerDenies_OrIsNotHome()
        {
            Send("1 sevent PD:Server:Properties:RequestEntry [3]", "[2] event PD:Client:Properties:KnockReceived");
            Send("2 sevent PD:Server:Properties:RespondToKnock [1, false]", "[1] event PD:Client:Properties:KnockResponse [false,\"Lisa Moreno\"]");
            // Character 1 is not inside any property, so a knock for it gives the not-home result.
            Send("1 sevent PD:Server:Properties:RequestEntry [1]", "[1] event PD:Client:Properties:EntryRequestResult [false,\"The owner is not home");
            Send("2 sevent PD:Server:Properties:ExitProperty");
            // After player 2 exits, a knock for character 3 fails. Sending the same entry payload
            // from player 1 does not make character 3 reachable either.
            Send("1 sevent PD:Server:Properties:RequestEntry [3]", "[1] event PD:Client:Properties:EntryRequestResult [false,");
            Send("1 sevent PD:Server:Properties:EnterProperty " + Home);
            Send("wait 300");
            Send("1 sevent PD:Server:Properties:RequestEntry [3]", "[1] event PD:Client:Properties:EntryRequestResult [false,\"The owner is not home");
        }

        [Fact]
        public void Answer_AfterOwnerLeftOrWithoutCharacter_IsAnError()
        {
            Send("1 sevent PD:Server:Properties:RequestEntry [3]", "[2] event PD:Client:Properties:KnockReceived");
            Send("2 sevent PD:Server:Properties:ExitProperty");
            // The owner left before answering, so accepting sends the visitor an error notice
            // instead of letting it in.
            Send("2 sevent PD:Server:Properties:RespondToKnock [1, true]", "[1] event PD:Client:Properties:KnockResponseError [\"The building elevator is down");
            // An entry payload without the character's name still lets knocks through, but
            // accepting then gives a different error.
            Send("2 sevent PD:Server:Properties:EnterProperty [\"{\\\"CharacterPropertyId\\\":1,\\\"CharacterId\\\":3}\"]");
            Send("wait 300");
            Send("1 sevent PD:Server:Properties:RequestEntry [3]", "[2] event PD:Client:Properties:KnockReceived");
            Send("2 sevent PD:Server:Properties:RespondToKnock [1, true]", "[1] event PD:Client:Properties:KnockResponseError [\"The property owner is currently sleeping");
            // Player 1 answers a knock for server id 2, which has no pending knock, and nothing
            // reaches player 2.
            Send("1 sevent PD:Server:Properties:RespondToKnock [2, true]");
            Assert.False(Host.Saw(300, "[2] event PD:Client:Properties:Knock"));
        }

        [Fact]
        public void Drop_ClearsTheOwnersInstance()
        {
            // Dropping the owner clears its instance, so the next knock finds nobody home.
            Send("drop 2", "[2] dropped");
            Send("1 sevent PD:Server:Properties:RequestEntry [3]", "[1] event PD:Client:Properties:EntryRequestResult [false,\"The owner is not home");
        }
    }
}
