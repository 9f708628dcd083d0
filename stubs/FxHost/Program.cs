// Stand-in FiveM host: reads commands, one a line, from standard input (see the README).
using System;
using System.Threading;

using var host = new FxHost.Host(Console.WriteLine);
string line;
while ((line = Console.ReadLine()) != null)
{
    host.Send(line);
    while (!host.Idle) Thread.Sleep(10);
}
Thread.Sleep(1000);
