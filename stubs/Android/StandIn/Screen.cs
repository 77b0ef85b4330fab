// Stand-in for the device's display: what the host prints for `screen`, and finding a view by
// id name or visible text.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Android.App;
using Android.Views;

namespace Android.StandIn
{
    public static partial class Screen
    {
        /// <summary>The view trees a user sees now: the current activity's, then each open dialog's.</summary>
        public static List<View> Roots()
        {
            var roots = new List<View>();
            if (Device.CurrentActivity?.ContentView != null)
            {
                roots.Add(Device.CurrentActivity.ContentView);
            }
            roots.AddRange(Device.Dialogs.OfType<Dialog>().Where(d => d.ContentView != null).Select(d => d.ContentView));
            return roots;
        }

        public static IEnumerable<View> Visible(View v)
        {
            if (v.Visibility != ViewStates.Visible)
            {
                yield break;
            }
            yield return v;
            if (v is ViewGroup g)
            {
                foreach (var c in g.Children.ToList())
                {
                    foreach (var d in Visible(c))
                    {
                        yield return d;
                    }
                }
            }
        }

        public static string Print()
        {
            var sb = new StringBuilder();
            var act = Device.CurrentActivity;
            sb.AppendLine("== " + (act == null ? "(no activity)" : act.GetType().Name + (string.IsNullOrEmpty(act.Title) ? "" : " — " + Title(act))));
            if (act?.ContentView != null)
            {
                Tree(sb, act.ContentView, 1);
            }
            var items = act?.OptionsMenu?.All().Where(i => i.Visible).ToList();
            if (items?.Count > 0)
            {
                // The options menu, with the text an item's action view shows (a badge).
                sb.AppendLine("  menu: " + string.Join(" | ", items.Select(i => i.Title
                    + (i.ActionView == null ? "" : string.Concat(Visible(i.ActionView).OfType<Android.Widget.TextView>().Where(t => t.Text != "").Select(t => " (" + t.Text + ")"))))));
            }
            foreach (var d in Device.Dialogs.OfType<Dialog>())
            {
                sb.AppendLine("== dialog" + (d is AlertDialog ? "" : " " + d.GetType().Name) + ": " + DialogText(d));
                if (d.ContentView != null)
                {
                    Tree(sb, d.ContentView, 1);
                }
            }
            return sb.ToString().TrimEnd();
        }

        static string Title(Activity act)
        {
            var bar = act.GetType().GetProperty("SupportActionBar")?.GetValue(act) as AndroidX.AppCompat.App.ActionBar;
            return bar == null ? act.Title : bar.Title + (string.IsNullOrEmpty(bar.Subtitle) ? "" : " — " + bar.Subtitle);
        }

        static string DialogText(Dialog d)
        {
            if (d is AlertDialog a)
            {
                return string.Join(" / ", new[] { a.Title, a.Message }.Where(s => !string.IsNullOrEmpty(s)))
                    + (a.Items != null ? " {" + string.Join(" | ", a.Items) + "}" : "")
                    + string.Concat(a.Buttons.Select(b => " [" + b.text + "]"));
            }
            return d.Title ?? "";
        }

        public static void Tree(StringBuilder sb, View v, int depth)
        {
            if (v.Visibility != ViewStates.Visible)
            {
                return;
            }
            string line = Line(v);
            if (line != null)
            {
                sb.Append(new string(' ', depth * 2)).AppendLine(line);
            }
            if (v is IRows rows)
            {
                int n = 0;
                foreach (var row in rows.Rows())
                {
                    sb.Append(new string(' ', depth * 2 + 2)).AppendLine("#" + n++ + ":");
                    Tree(sb, row, depth + 2);
                }
                return;
            }
            if (v is ViewGroup g)
            {
                foreach (var c in g.Children.ToList())
                {
                    Tree(sb, c, line != null ? depth + 1 : depth);
                }
            }
        }

        static string Line(View v)
        {
            string name = Res.Name(v.Id);
            string text = v.Describe();
            if (name == null && string.IsNullOrEmpty(text))
            {
                return null;
            }
            var state = new List<string>();
            if (!v.Enabled)
            {
                state.Add("disabled");
            }
            return (name ?? "-") + " " + v.GetType().Name + (string.IsNullOrEmpty(text) ? "" : " \"" + text.Replace("\n", "\\n") + "\"")
                + (state.Count > 0 ? " (" + string.Join(", ", state) + ")" : "");
        }

        /// <summary>
        /// Finds a view: an id name, a visible text in quotes, or list#N / list#N/id for a row of a list.
        /// Dialogs are searched first, topmost last opened.
        /// </summary>
        public static View Find(string target)
        {
            var roots = Roots();
            roots.Reverse();
            var all = roots.SelectMany(r => Visible(r)).ToList();
            if (target.StartsWith("\"") && target.EndsWith("\"") && target.Length >= 2)
            {
                var text = target.Substring(1, target.Length - 2);
                return all.FirstOrDefault(v => v is Android.Widget.TextView t && t.Text == text)
                    ?? all.FirstOrDefault(v => v.Describe() == text);
            }
            var hash = target.IndexOf('#');
            if (hash > 0)
            {
                var list = Find(target.Substring(0, hash));
                var rest = target.Substring(hash + 1);
                var slash = rest.IndexOf('/');
                int index = int.Parse(slash < 0 ? rest : rest.Substring(0, slash));
                var row = (list as IRows)?.Rows().ElementAtOrDefault(index);
                if (row == null || slash < 0)
                {
                    return row;
                }
                var id = rest.Substring(slash + 1);
                return Visible(row).FirstOrDefault(v => Res.Name(v.Id) == id);
            }
            return all.FirstOrDefault(v => Res.Name(v.Id) == target);
        }
    }

    /// <summary>A list view whose rows the host prints and taps.</summary>
    public interface IRows
    {
        IEnumerable<View> Rows();
        void ClickRow(int index);
    }
}
