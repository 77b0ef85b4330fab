/*
 * Shows the last lines of the newest log file in the app's documents folder in a text view, with
 * the file's name as the screen title.
 */
using System;
using System.IO;
using System.Linq;
using Android.App;
using Android.OS;
using Android.Widget;
using CalvaTo.NLog;

namespace CalvaTo
{
    /// <summary>
    /// The app's log from the drawer footer: the last lines of the newest day's log file.
    /// </summary>
    [Activity(Label = "Loki")]
    public class LogsActivity : AppCompatLogger
    {
        const int ShownLines = 100;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.activity_logs);
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            // Matching files are ordered by their path strings, and the last one is taken; a
            // missing folder or no matching file gives null.
            var newest = Directory.Exists(folder) ? Directory.GetFiles(folder, "Log_*.log").OrderBy(f => f).LastOrDefault() : null;
            var text = FindViewById<TextView>(Resource.Id.logs_text);
            if (newest == null)
            {
                text.Text = "Lokia ei ole.";
                return;
            }
            SupportActionBar.Title = Path.GetFileName(newest);
            var lines = File.ReadAllLines(newest);
            // Skips all but the last ShownLines lines. Math.Max keeps the skip at zero for short
            // files: 40 lines shows all 40, while 250 lines skips 150.
            text.Text = string.Join("\n", lines.Skip(Math.Max(0, lines.Length - ShownLines)));
        }
    }
}
