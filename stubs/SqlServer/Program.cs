// Console start of the SQL Server stand-in (TdsServer.cs), for the example and for manual use.
using System;
using System.Linq;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        /// <summary>
        /// --port N file.sql [more.sql …]: runs the files in order, then serves until stopped.
        /// </summary>
        public static void Main(string[] args)
        {
            int at = Array.IndexOf(args, "--port");
            int port = at >= 0 ? int.Parse(args[at + 1]) : 14330;
            var files = args.Where((a, i) => i != at && i != at + 1).ToArray();
            var server = new TdsServer(port, files);
            Console.WriteLine("SQL Server stand-in listening: " + server.ConnectionString);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
