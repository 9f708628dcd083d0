/*
 * Xunit tests drive a game server host by sending connect commands and checking whether each
 * player is admitted or refused with a numbered error code. The base class supplies the shared
 * host and the players, and derived constructors pass convar lines that change the whitelist setup
 * before any connection.
 */
using Xunit;

namespace Solvario.Tests.Server
{
    public class WhitelistTests : HostTest
    {
        [Fact]
        public void Whitelisted_IsAdmittedWithItsDepartmentAndRoleGroups()
        {
            Assert.Equal("[1] admitted", Connect(Alex));
            // Admission alone is not enough, because each group grant must also appear as an
            // add_principal command for the same license.
            Host.WaitFor("command: add_principal identifier.license:alex1 group.lspd");
            Host.WaitFor("command: add_principal identifier.license:alex1 group.civ");
            Host.WaitFor("command: add_principal identifier.license:alex1 group.staff");
        }

        [Fact]
        public void Refusals_CarryTheirCodes()
        {
            // A connect line that carries only a license identifier and no steam one is refused
            // with code 3.
            Assert.EndsWith("Error Code: 3", Connect("Nosteam license:x1"));
            Assert.EndsWith("Error Code: 4", Connect(Sam));
            Assert.EndsWith("Error Code: 4", Connect(Dana));
            Assert.EndsWith("Error Code: 5", Connect("Stranger steam:1100001ffffffff license:x2"));
        }

        [Fact]
        public void ServiceErrors_AreCodesSixAndSeven()
        {
            // The fixture's host is disposed first, so this test can run its own hosts with
            // different settings.
            Host.Dispose();
            using (var wrongKey = new FxHost.Host(null, "set phoenixcad_api_key wrong"))
            {
                wrongKey.Send("connect " + Alex);
                Assert.EndsWith("Error Code: 6", wrongKey.WaitFor("] refused:"));
            }
            StopCad();
            try
            {
                using var noCad = new FxHost.Host();
                noCad.Send("connect " + Alex);
                Assert.EndsWith("Error Code: 7", noCad.WaitFor("] refused:"));
            }
            finally
            {
                // Restarting in finally keeps the service running for later tests even when an
                // assertion above fails.
                StartCad();
            }
        }
    }

    public class WhitelistWithoutKeyTests : HostTest
    {
        public WhitelistWithoutKeyTests() : base("set phoenixcad_api_key \"\"") { }

        [Fact]
        public void NoKey_IsCodeOne() => Assert.EndsWith("Error Code: 1", Connect(Alex));
    }

    public class DevWhitelistTests : HostTest
    {
        public DevWhitelistTests() : base("set phoenixcad_dev_whitelist true") { }

        [Fact]
        public void DevConvar_AdmitsDevWhitelistOnly()
        {
            // With the dev convar on, Dana is admitted, while Alex, who is admitted in the default
            // setup, gets code 4.
            Assert.EndsWith("admitted", Connect(Dana));
            Assert.EndsWith("Error Code: 4", Connect(Alex));
        }
    }
}
