// Backend replacement: the command-line start of the stand-in for CalvaTo's backend server.
using System;
using System.IO;
using Microsoft.Extensions.Hosting;

namespace Backend
{
    public class Program
    {
        /// <summary>
        /// Arguments: "--urls http://127.0.0.1:5099" or the address alone; default http://127.0.0.1:5080.
        /// </summary>
        public static void Main(string[] args)
        {
            string url = "http://127.0.0.1:5080";
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--urls" && i + 1 < args.Length)
                {
                    url = args[++i];
                }
                else if (args[i].StartsWith("--urls="))
                {
                    url = args[i].Substring("--urls=".Length);
                }
                else if (!args[i].StartsWith("--"))
                {
                    url = args[i];
                }
            }
            var app = Server.Start(url, Path.Combine(AppContext.BaseDirectory, "data.json"));
            Console.WriteLine("Backend listening on " + string.Join(", ", app.Urls) + "/mob/");
            app.WaitForShutdown();
        }
    }
}
