// SQL Server stand-in: the server program that takes SQL Server's place for this project. It listens on
// 127.0.0.1 for System.Data.SqlClient (TDS) and runs each statement on PostgreSQL, one PostgreSQL
// database per login database (its name lowercased, created when missing).
//   dotnet SqlServerStandIn.dll [--port 14330] [--pg "Host=127.0.0.1;Port=54329;Username=postgres"] [--verbose]
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Npgsql;

namespace SqlServerStandIn
{
    static class Program
    {
        static readonly HashSet<string> ready = new HashSet<string>();

        static void Main(string[] args)
        {
            var port = 14330;
            var pg = "Host=127.0.0.1;Port=54329;Username=postgres";
            var verbose = false;
            for (var i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port") port = int.Parse(args[++i]);
                else if (args[i] == "--pg") pg = args[++i];
                else if (args[i] == "--verbose") verbose = true;
                else { Console.Error.WriteLine("usage: SqlServerStandIn [--port N] [--pg CONNECTIONSTRING] [--verbose]"); Environment.Exit(2); }
            }
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port + ", PostgreSQL: " + pg);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                client.NoDelay = true;
                new Thread(() => new Session(client, pg, verbose).Run()) { IsBackground = true }.Start();
            }
        }

        public static string ConnectionString(string pg, string database)
        {
            return new NpgsqlConnectionStringBuilder(pg) { Database = database, Timezone = "UTC", IncludeErrorDetail = true }.ConnectionString;
        }

        /// <summary>Creates the database when missing. In it, integers convert to boolean implicitly, so
        /// that bit columns compare with and take 0 and 1 as in SQL Server.</summary>
        public static void EnsureDatabase(string pg, string database)
        {
            lock (ready)
            {
                if (ready.Contains(database)) return;
                using (var conn = new NpgsqlConnection(ConnectionString(pg, "postgres")))
                {
                    conn.Open();
                    using (var cmd = new NpgsqlCommand("SELECT 1 FROM pg_database WHERE datname = $1", conn))
                    {
                        cmd.Parameters.Add(new NpgsqlParameter { Value = database });
                        if (cmd.ExecuteScalar() == null)
                        {
                            Console.WriteLine("creating PostgreSQL database " + database);
                            try { new NpgsqlCommand("CREATE DATABASE " + Translator.Quote(database), conn).ExecuteNonQuery(); }
                            catch (PostgresException e) when (e.SqlState == "42P04") { }
                        }
                    }
                }
                using (var conn = new NpgsqlConnection(ConnectionString(pg, database)))
                {
                    conn.Open();
                    try
                    {
                        new NpgsqlCommand("UPDATE pg_cast SET castcontext = 'i' WHERE castsource = 'int4'::regtype AND casttarget = 'bool'::regtype", conn).ExecuteNonQuery();
                    }
                    catch (PostgresException e) { Console.WriteLine("bit columns will not take 0 and 1: " + e.MessageText); }
                }
                ready.Add(database);
            }
        }
    }
}
