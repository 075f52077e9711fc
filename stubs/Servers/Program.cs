// Starts one stand-in server on 127.0.0.1 and keeps it running until the process is stopped.
using System;
using System.Threading;

namespace StandInServers
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            IDisposable server;
            if (args.Length == 5 && args[0] == "ews")
                server = new EwsServer(int.Parse(args[1]), args[2], args[3], args[4]);
            else if (args.Length == 3 && args[0] == "google")
                server = new GoogleCalendarServer(int.Parse(args[1]), args[2]);
            else if (args.Length == 3 && args[0] == "tags")
                server = new TagServer(int.Parse(args[1]), args[2]);
            else
            {
                Console.WriteLine("Usage: StandInServers ews <port> <items.xml> <username> <password>");
                Console.WriteLine("       StandInServers google <port> <calendars.json>");
                Console.WriteLine("       StandInServers tags <port> <combinations.txt>");
                return 1;
            }
            Console.WriteLine("Listening on 127.0.0.1:{0}", args[1]);
            using (server)
                Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
