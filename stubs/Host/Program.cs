// Stand-in start program: plays the game's part for the plug-in (see README, "Stand-ins").
using System;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Console.WriteLine("Host: started");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim() == "!quit")
                    break;
            }
            Console.WriteLine("Host: stopped");
            return 0;
        }
    }
}
