// Stand-in for SQL Server: serves the databases of a data folder over TDS on 127.0.0.1 (see TdsServer.cs).
// Usage: dotnet run --project stubs/SqlServer -- <port, 0 for any free one> <data folder>
using System;
using System.IO;
using System.Threading;
using SqlServerStandIn;

var server = new TdsServer(args[1], int.Parse(args[0]));
server.Start();
Console.WriteLine("SQL Server stand-in listening on 127.0.0.1,{0}, data folder {1}", server.Port, Path.GetFullPath(args[1]));
Thread.Sleep(Timeout.Infinite);
