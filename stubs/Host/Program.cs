// Stand-in start program: plays the game's part for the plug-in (see README, "Stand-ins").
using System;

namespace Host
{
    public static class Program
    {
        /// <summary>Starts a session, then runs one input line at a time until !quit or the end of the input.</summary>
        public static int Main(string[] args)
        {
            SessionOptions options;
            try
            {
                options = SessionOptions.Parse(args);
            }
            catch (Exception e)
            {
                System.Console.Error.WriteLine("Host: " + e.Message);
                System.Console.Error.WriteLine("usage: Host [world name] [--data DIR] [--server PORT] [--connect 127.0.0.1:PORT] [--plugin PATH] [--no-plugin] [--seed SEED] [--new-world-pick LABEL=OPTION]");
                return 2;
            }
            Session session = Session.Start(options, System.Console.WriteLine);
            System.Console.WriteLine("Host: ready");
            string line;
            while (!session.Ended && (line = System.Console.ReadLine()) != null)
            {
                foreach (string output in session.Execute(line)) System.Console.WriteLine(output);
            }
            session.Quit();
            UnityEngine.StandIn.EngineLoop.Shutdown();
            System.Console.WriteLine("Host: stopped");
            return 0;
        }
    }
}
