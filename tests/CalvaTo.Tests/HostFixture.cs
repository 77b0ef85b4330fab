using System;
using System.IO;
using System.Linq;
using AndroidHost;
using Microsoft.AspNetCore.Builder;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalvaTo.Tests
{
    /// <summary>
    /// One backend replacement on a free loopback port and one host for the whole run; each test
    /// starts again from the login screen.
    /// </summary>
    public class HostFixture : IDisposable
    {
        public WebApplication Backend { get; }
        public Shell Shell { get; }

        public HostFixture()
        {
            var data = Path.Combine(AppContext.BaseDirectory, "data.json");
            Backend = global::Backend.Server.Start("http://127.0.0.1:0", data);
            Environment.SetEnvironmentVariable("CALVATO_BACKEND", Backend.Urls.First().TrimEnd('/') + "/mob/");
            var dir = Path.Combine(Path.GetTempPath(), "calvato-tests-" + Guid.NewGuid().ToString("N"));
            Shell = Shell.Start(dir);
        }

        public Backend.State State => global::Backend.Server.GetState(Backend);

        /// <summary>A driver of the test's own, so the data file's routes stay as they are; the
        /// host starts again from the login screen with the network on.</summary>
        public string NewDriver(string prefix)
        {
            var driver = prefix + Guid.NewGuid().ToString("N").Substring(0, 6);
            lock (State)
            {
                State.Users.Add(new global::Backend.User { Ident = driver, Password = "pw", IsDriver = true });
            }
            Shell.Do("net on");
            Shell.Restart();
            return driver;
        }

        public string Login(string user)
        {
            Shell.Do("type login_username " + user);
            Shell.Do("type login_password pw");
            return Shell.Do("tap login_button");
        }

        /// <summary>
        /// The row of the list that shows the text; routes stored by earlier tests may be listed too.
        /// </summary>
        public int RowIndex(string list, string text)
        {
            int row = FindRow(list, text);
            return row >= 0 ? row : throw new InvalidOperationException($"no row \"{text}\" in {list}");
        }

        /// <summary>The row of the list that shows the text, or -1.</summary>
        public int FindRow(string list, string text)
        {
            int row = -1;
            bool inList = false;
            foreach (var line in Shell.Do("screen").Split('\n'))
            {
                var t = line.Trim();
                if (t.StartsWith(list + " RecyclerView"))
                {
                    inList = true;
                }
                else if (inList && t.StartsWith("#") && t.EndsWith(":"))
                {
                    row = int.Parse(t.Substring(1, t.Length - 2));
                }
                else if (inList && row >= 0 && t.Contains(text))
                {
                    return row;
                }
            }
            return -1;
        }

        public void Dispose()
        {
            Backend.StopAsync().Wait();
        }
    }

    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<HostFixture>
    {
    }
}
