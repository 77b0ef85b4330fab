// The host's commands over the device stand-in; the tests drive the same commands in-process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Android.App;
using Android.Content;
using Android.StandIn;
using Android.Views;
using Android.Widget;

namespace AndroidHost
{
    public partial class Shell
    {
        readonly StringBuilder output = new StringBuilder();
        readonly Dictionary<string, Action<string[]>> commands = new Dictionary<string, Action<string[]>>();
        static Shell started;

        Shell()
        {
            commands["screen"] = a => Write(Screen.Print());
            commands["tap"] = a => OnMain(() =>
            {
                if (!DialogButton(a[1]) && !Target(a[1]).DispatchTap())
                {
                    Target(a[1]).PerformClick();
                }
            });
            commands["longtap"] = a => OnMain(() => Target(a[1]).PerformLongClick());
            commands["type"] = a => OnMain(() => ((TextView)Target(a[1])).Text = a.Length > 2 ? a[2] : "");
            commands["key"] = a => OnMain(() => ((TextView)Target(a[1])).PressEnter());
            commands["check"] = a => OnMain(() => Target(a[1]).PerformClick());
            commands["back"] = a => OnMain(() =>
            {
                // Another app in front (camera, gallery) takes the back key and answers Canceled.
                if (ExternalApps.Pending != null)
                {
                    ExternalApps.Answer(Result.Canceled, null);
                    return;
                }
                // An open dialog of the activity on top takes the back key first, as on the device.
                var act = Device.CurrentActivity;
                var dialog = Device.Dialogs.OfType<Dialog>().LastOrDefault(d => d.Context == act || !(d.Context is Activity));
                if (dialog != null)
                {
                    dialog.PressBack();
                    return;
                }
                act?.OnBackPressed();
            });
            commands["menu"] = a => OnMain(() => Menu(a[1]));
            commands["wait"] = a => Device.Advance((long)(double.Parse(a[1], System.Globalization.CultureInfo.InvariantCulture) * 1000));
            commands["net"] = a => Device.NetworkOn = a[1] == "on";
            RegisterLists();
            RegisterScanners();
            RegisterDevices();
            RegisterPager();
        }

        // Commands of the list, scanner and other device stand-ins, each in its own file.
        partial void RegisterLists();
        partial void RegisterScanners();
        partial void RegisterDevices();
        partial void RegisterPager();

        /// <summary>Starts the device with the app's launcher activity; one device a process.</summary>
        public static Shell Start(string dataDir = null)
        {
            if (started != null)
            {
                return started;
            }
            Device.DataDir = dataDir ?? Path.Combine(Path.GetTempPath(), "calvato-data");
            Directory.CreateDirectory(Device.DataDir);
            Environment.SetEnvironmentVariable("HOME", Device.DataDir);
            Directory.CreateDirectory(Path.Combine(Device.DataDir, "Documents"));
            Device.AppAssembly = typeof(CalvaTo.MainActivity).Assembly;
            Device.StartMainThread();
            HttpTracker.Install();
            started = new Shell();
            started.Launch();
            return started;
        }

        void Launch()
        {
            var launcher = Device.AppAssembly.GetTypes().First(t =>
                t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            Device.RunAndSettle(() => Activity.Launch(new Intent(Application.Context, launcher), null, -1));
        }

        /// <summary>Closes every activity and dialog and starts the launcher again, as after a reboot.</summary>
        public void Restart()
        {
            Device.RunAndSettle(() =>
            {
                foreach (var d in Device.Dialogs.OfType<Dialog>().ToList())
                {
                    d.Dismiss();
                }
                foreach (var a in Device.Activities.ToList())
                {
                    a.Finish();
                }
                ExternalApps.Pending = null;
            });
            Launch();
            TakeOutput();
        }

        /// <summary>Runs one command line; false on quit.</summary>
        public bool Run(string line)
        {
            var args = Split(line);
            if (args.Length == 0)
            {
                return true;
            }
            if (args[0] == "quit")
            {
                return false;
            }
            try
            {
                if (!commands.TryGetValue(args[0], out var cmd))
                {
                    throw new ArgumentException("unknown command: " + args[0]);
                }
                cmd(args);
            }
            catch (Exception ex)
            {
                Write("host: " + (ex is TargetInvocationException t ? t.InnerException : ex).Message);
            }
            Device.Settle();
            return true;
        }

        /// <summary>The lines the device emitted and the command printed since the last call.</summary>
        public string TakeOutput()
        {
            Device.Settle();
            var sb = new StringBuilder();
            foreach (var l in Device.TakeLines())
            {
                sb.AppendLine(l);
            }
            sb.Append(output);
            output.Clear();
            return sb.ToString().TrimEnd();
        }

        /// <summary>Runs a command line and returns what it printed.</summary>
        public string Do(string line)
        {
            Run(line);
            return TakeOutput();
        }

        void Write(string s) => output.AppendLine(s);

        static void OnMain(Action action)
        {
            Exception error = null;
            Device.RunAndSettle(() =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            });
            if (error != null)
            {
                throw error;
            }
        }

        static View Target(string target)
        {
            return Screen.Find(target) ?? throw new ArgumentException("no such view: " + target);
        }

        /// <summary>Clicks a button or item of the topmost alert dialog by its text in quotes.</summary>
        static bool DialogButton(string target)
        {
            var dialog = Device.Dialogs.OfType<AlertDialog>().LastOrDefault();
            if (dialog == null || !target.StartsWith("\""))
            {
                return false;
            }
            var text = target.Trim('"');
            var button = dialog.Buttons.FirstOrDefault(b => b.text == text);
            if (button.click != null)
            {
                button.click();
                return true;
            }
            int item = Array.IndexOf(dialog.Items ?? new string[0], text);
            if (item >= 0)
            {
                dialog.ClickItem(item);
                return true;
            }
            return false;
        }

        void Menu(string item)
        {
            var act = Device.CurrentActivity;
            var menu = act.OptionsMenu;
            var found = menu?.All().FirstOrDefault(i => Res.Name(i.ItemId) == item || i.Title == item);
            if (found == null)
            {
                throw new ArgumentException("no such menu item: " + item);
            }
            act.OnMenuItemSelected(0, found);
        }

        static string[] Split(string line)
        {
            var parts = new List<string>();
            var sb = new StringBuilder();
            bool quoted = false;
            foreach (char c in line.Trim())
            {
                if (c == '"')
                {
                    quoted = !quoted;
                    sb.Append(c);
                }
                else if (c == ' ' && !quoted)
                {
                    if (sb.Length > 0)
                    {
                        parts.Add(sb.ToString());
                        sb.Clear();
                    }
                }
                else
                {
                    sb.Append(c);
                }
            }
            if (sb.Length > 0)
            {
                parts.Add(sb.ToString());
            }
            if (parts.Count > 2 && parts[0] == "type")
            {
                var text = line.Trim().Substring(line.Trim().IndexOf(parts[1], StringComparison.Ordinal) + parts[1].Length).Trim();
                return new[] { parts[0], parts[1], text };
            }
            return parts.ToArray();
        }
    }
}
