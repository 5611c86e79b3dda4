/*
 * Parses the command-line options into HostOptions, builds the Host and then feeds it one line of
 * standard input at a time until the input ends or a line reads quit. A reader thread fills a
 * queue, so the main thread can keep calling Idle while no line is waiting.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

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
                // Next moves i past the value it returns, so the loop never reads that value as an
                // option.
                string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{a} needs a value");
                try
                {
                    switch (a)
                    {
                        case "--config": options.ConfigDir = Next(); break;
                        case "--seed": options.Seed = int.Parse(Next()); break;
                        case "--room": options.Room = Next(); break;
                        case "--port": options.Port = int.Parse(Next()); break;
                        case "--join": options.Join = true; break;
                        case "--mute": options.Mute = true; break;
                        case "--push-to-talk": options.PushToTalk = true; break;
                        default: throw new ArgumentException($"unknown option {a}");
                    }
                    // Checked only at the last argument, once every option is known: --port or
                    // --join needs both a room and a positive port, so '--room r --join' alone
                    // fails.
                    if (i == args.Length - 1 && (options.Port > 0 || options.Join) && (options.Room == null || options.Port <= 0))
                        throw new ArgumentException("--port and --join need --room NAME and --port P");
                }
                catch (Exception e) when (e is ArgumentException || e is FormatException)
                {
                    Console.Error.WriteLine($"error: {e.Message}");
                    Console.Error.WriteLine("usage: example [--config DIR] [--seed N] [--room NAME [--port P [--join]]] [--mute] [--push-to-talk]");
                    // Bad options exit with 2, a failed start with 1 and a normal end with 0.
                    return 2;
                }
            }
            Host host;
            try { host = new Host(options); }
            catch (Exception e) when (e is InvalidOperationException || e is System.IO.IOException || e is System.Net.Sockets.SocketException)
            {
                Console.Error.WriteLine($"error: {e.Message}");
                return 1;
            }
            // The lines are read aside, so that the game keeps up with the room's network meanwhile.
            var lines = new BlockingCollection<string>();
            // A background thread, so a ReadLine still blocked at exit does not keep the process
            // alive; at end of input CompleteAdding lets the loop finish.
            new Thread(() =>
            {
                string read;
                while ((read = Console.ReadLine()) != null) lines.Add(read);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();
            // IsCompleted turns true only once adding is complete and the queue is empty, so lines
            // read before end of input still run.
            while (!lines.IsCompleted)
            {
                // With no line waiting, Idle keeps the network and frames going.
                if (!lines.TryTake(out string line)) { host.Idle(); continue; }
                // quit, with any surrounding spaces, stops at once even with more lines queued.
                if (line.Trim() == "quit") break;
                host.Execute(line);
            }
            return 0;
        }
    }
}
