// Stand-in for Microsoft SQL Server: a TCP server on 127.0.0.1 that speaks the SQL Server wire
// protocol (TDS 7.4) far enough for Mono's SqlClient - pre-login (encryption not supported),
// login, SQL batches, RPC (sp_executesql with typed parameters, stored procedures), transaction
// requests, result sets, row counts and errors - and runs every statement on an SQLite database.
// The login's catalog names the file <data folder>/<catalog>.db.
//
// Usage: mono SqlServerStandIn.exe <port> <data folder> <user> <password>
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("usage: SqlServerStandIn <port> <data folder> <user> <password>");
                return 2;
            }
            Listen(int.Parse(args[0]), args[1], args[2], args[3]);
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + args[0] + ", databases in " + Path.GetFullPath(args[1]));
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        /// <summary>Starts accepting connections in the background; each gets its own session thread.</summary>
        public static TcpListener Listen(int port, string dataFolder, string user, string password)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            var folder = Path.GetFullPath(dataFolder);
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = listener.AcceptTcpClient(); }
                    catch (SocketException) { return; }
                    catch (ObjectDisposedException) { return; }
                    new Thread(new TdsSession(client, folder, user, password).Run) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return listener;
        }
    }
}
