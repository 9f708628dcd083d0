/*
 * Sends callback events for accounts and characters the CAD does not hold. Each response echoes
 * its request id, with null as the result, or an empty string for the bank account update.
 */
using Xunit;

namespace Solvario.Tests.Server
{
    public class EconomyServerTests : HostTest
    {
        [Fact]
        public void AnswersNull_ForAnAccountOrCharacterTheCadDoesNotHold()
        {
            Connect(Jordan);
            Send("1 sevent PD:CB:Server:ModifyBankAccountBalance [\"g1\",[9,10]]", "[1] event PD:Client:CB:Response [\"g1\",null]");
            Send("1 sevent PD:Server:CB:UpdateCharacterCash [\"g2\",[99,10]]", "[1] event PD:Client:CB:Response [\"g2\",null]");
            Send("1 sevent PD:Server:CB:UpdateBankAccount [\"g3\",[9,\"{}\"]]", "[1] event PD:Client:CB:Response [\"g3\",\"\"]");
        }
    }
}
