/*
 * Entry point of the stand-in host: dotnet run --project stubs/Host -- [--config DIR] [--world FILE] [--vanilla]
 * Reads commands from standard input, one a line, and prints what happens.
 */
using System;

namespace ArmorGalleryHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string config = "config";
            string world = null;
            bool vanilla = false;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--config": config = args[++i]; break;
                    case "--world": world = args[++i]; break;
                    case "--vanilla": vanilla = true; break;
                    default:
                        Console.Error.WriteLine("usage: Host [--config DIR] [--world FILE] [--vanilla]");
                        return 2;
                }
            }
            Host host = Host.Start(config, world, vanilla, Console.WriteLine);
            string line;
            while (host.Running && (line = Console.ReadLine()) != null)
            {
                host.Run(line);
            }
            return 0;
        }
    }
}
