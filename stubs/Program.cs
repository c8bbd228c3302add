// Stand-in for Microsoft SQL Server: starts the TDS listener of TdsServer.cs on 127.0.0.1:<port>,
// keeping its data in the SQLite file <database-file>.
// dotnet run --project stubs -- <port> <database-file>
using System;
using System.Threading;

int port = new TdsServer(args[1]).Start(int.Parse(args[0]));
Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port);
Thread.Sleep(Timeout.Infinite);
