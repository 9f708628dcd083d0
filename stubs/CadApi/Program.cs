// Stand-in for the CAD web service (not the real one): `dotnet run --project stubs/CadApi` serves it on
// http://localhost:5000 with the data of seed.json, kept in memory.
Microsoft.Extensions.Hosting.HostingAbstractionsHostExtensions.WaitForShutdown(CadApi.CadServer.Start(args.Length > 0 ? args[0] : "http://localhost:5000"));
