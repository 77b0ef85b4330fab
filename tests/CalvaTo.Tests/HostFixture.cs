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
