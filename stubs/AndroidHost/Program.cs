// The Android host stand-in: loads the app, starts its launcher activity, runs the main looper
// and reads one command a line from stdin or from a script file.
using System;
using System.IO;

namespace AndroidHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
            // The app waits in real time (half a second before a confirm dialog, 1.5 s before a
            // scanner screen closes), so a run gives it that long after each command.
            Android.StandIn.Device.QuietMs = 1600;
            var shell = Shell.Start(Environment.GetEnvironmentVariable("CALVATO_DATA"));
            Console.WriteLine(shell.TakeOutput());
            string line;
            while ((line = input.ReadLine()) != null)
            {
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("//"))
                {
                    continue;
                }
                Console.WriteLine("> " + line);
                if (!shell.Run(line))
                {
                    break;
                }
                var output = shell.TakeOutput();
                if (output.Length > 0)
                {
                    Console.WriteLine(output);
                }
            }
            return 0;
        }
    }
}
