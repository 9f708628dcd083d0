using System;
using CadApi;
using FxHost;
using Microsoft.AspNetCore.Builder;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Solvario.Tests
{
    /// <summary>
    /// A fresh host per test, against the CAD stand-in on localhost:5000 with its seed data.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        public const string Alex = "Alex steam:11000010a0b0c01 discord:300000000000000001 license:alex1 ip:127.0.0.1";
        public const string Jordan = "Jordan steam:11000010a0b0c02 discord:300000000000000002 license:jordan2";
        public const string Dana = "Dana steam:11000010a0b0c03 license:dana3";
        public const string Sam = "Sam steam:11000010a0b0c04 license:sam4";

        private static WebApplication _cad;

        protected readonly Host Host;

        protected HostTest(params string[] config)
        {
            StartCad();
            CadServer.Reset();
            Host = new Host(null, config);
        }

        protected static void StartCad() => _cad ??= CadServer.Start("http://localhost:5000");

        protected static void StopCad()
        {
            _cad?.StopAsync().Wait();
            _cad = null;
        }

        public void Dispose() => Host.Dispose();

        /// <summary>Connects a player ("NAME IDENTIFIER...") and waits for the connect queue's answer.</summary>
        protected string Connect(string player)
        {
            Host.Send("connect " + player);
            return Host.WaitUntil(l => l.EndsWith("] admitted") || l.Contains("] refused:"), 8000, "admitted or refused");
        }

        protected string Send(string line, params string[] expected)
        {
            Host.Send(line);
            return expected.Length == 0 ? null : Host.WaitFor(expected);
        }
    }
}
