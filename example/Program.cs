using System;
using System.IO;

namespace Example
{
    // Plays the game's part for the plug-in: dotnet run --project example -- example/session.txt
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: Example SESSION.txt");
                return 2;
            }
            string session = Path.GetFullPath(args[0]);
            new Session(Path.GetDirectoryName(session), Console.Out).Run(File.ReadAllLines(session));
            return 0;
        }
    }
}
