using System;

namespace Example
{
    // Starts the example host and reads the players' commands from standard input, one a line.
    public static class Program
    {
        public static int Main(string[] args)
        {
            var options = new HostOptions();
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{a} needs a value");
                try
                {
                    switch (a)
                    {
                        case "--config": options.ConfigDir = Next(); break;
                        case "--seed": options.Seed = int.Parse(Next()); break;
                        case "--room": options.Room = Next(); break;
                        case "--mute": options.Mute = true; break;
                        case "--push-to-talk": options.PushToTalk = true; break;
                        default: throw new ArgumentException($"unknown option {a}");
                    }
                }
                catch (Exception e) when (e is ArgumentException || e is FormatException)
                {
                    Console.Error.WriteLine($"error: {e.Message}");
                    Console.Error.WriteLine("usage: example [--config DIR] [--seed N] [--room NAME] [--mute] [--push-to-talk]");
                    return 2;
                }
            }
            var host = new Host(options);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim() == "quit") break;
                host.Execute(line);
            }
            return 0;
        }
    }
}
