// Stand-in for Microsoft SQL Server: starts TdsServer on 127.0.0.1.
using System;
using System.Threading;

namespace SqlServerStub
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("usage: SqlServerStub.exe <port> <folder of databases> <login> <password>");
                return 2;
            }
            // Only this one login is accepted; SQL Server can hold many logins.
            TdsServer server = new TdsServer(int.Parse(args[0]), args[1], args[2], args[3]);
            server.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:{0}, databases in {1}", server.Port, args[1]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
