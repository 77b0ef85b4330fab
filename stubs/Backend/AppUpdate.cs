// Backend replacement: the app update of the stand-in for CalvaTo's backend: the APK file that the
// version document (/mob/app/version) names, made by the server for that version.
using System;
using System.IO;
using System.IO.Compression;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using static Backend.Server;

namespace Backend
{
    public static class AppUpdate
    {
        /// <summary>
        /// CALVATO_APP_VERSION (e.g. 1.0.1.0), when set, is the version published instead of the
        /// data file's.
        /// </summary>
        public static void Map(WebApplication app, State s)
        {
            string published = Environment.GetEnvironmentVariable("CALVATO_APP_VERSION");
            if (!string.IsNullOrEmpty(published))
            {
                Publish(s, published);
            }
            app.MapGet("/mob/app/{file}", (string file) => { lock (s) { return Apk(s, file); } });
        }

        /// <summary>
        /// Makes version (e.g. 1.0.1.0) the preferred one, with its own APK name.
        /// </summary>
        public static void Publish(State s, string version)
        {
            s.AppVersion = new JsonObject
            {
                ["preferredVersion"] = new JsonObject
                {
                    ["version"] = "fi.calvato/" + version,
                    ["download"] = "calvato-" + version + ".apk"
                }
            };
        }

        /// <summary>
        /// The preferred version's APK: a zip whose manifest names the package and the version.
        /// </summary>
        private static IResult Apk(State s, string file)
        {
            var preferred = s.AppVersion["preferredVersion"];
            if ((string)preferred["download"] != file)
            {
                return Problem(404, "not-found", "Tuntematon tiedosto", $"Tiedostoa \"{file}\" ei ole");
            }
            var name = ((string)preferred["version"]).Split('/');
            using (var apk = new MemoryStream())
            {
                using (var zip = new ZipArchive(apk, ZipArchiveMode.Create, true))
                using (var w = new StreamWriter(zip.CreateEntry("AndroidManifest.xml").Open()))
                {
                    w.Write($"<manifest package=\"{name[0]}\" versionName=\"{name[1]}\"/>");
                }
                return Results.File(apk.ToArray(), "application/vnd.android.package-archive", file);
            }
        }
    }
}
