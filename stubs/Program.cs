// Starts one stand-in on 127.0.0.1 until it is stopped: "http <port> <file>" for the Http logger's
// collector, "sql <port> <SQLite file>" for SQL Server.
using System;
using System.Threading;
using Platform.Logging.Stubs;

int port = int.Parse(args[1]);
using IDisposable standIn = args[0] == "sql" ? new TdsServer(port, args[2]) : new HttpCollector(port, args[2]);
Console.WriteLine("{0} stand-in listening on 127.0.0.1:{1}", args[0], port);
Thread.Sleep(Timeout.Infinite);
