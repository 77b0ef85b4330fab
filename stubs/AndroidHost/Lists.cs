// The host's commands for the list, container and system-UI stand-ins: `select`, `pick`, rows and
// snackbar actions for `tap`, the drawer's menu and the home button for `menu`.
using System;
using System.Globalization;
using System.Linq;
using Android.App;
using Android.Content;
using Android.StandIn;
using Android.Views;
using Android.Widget;
using Google.Android.Material.Navigation;
using Google.Android.Material.Snackbar;

namespace AndroidHost
{
    public partial class Shell
    {
        partial void RegisterLists()
        {
            SystemServices.Factories[Context.LayoutInflaterService] = () => LayoutInflater.From(Application.Context);
            SystemServices.Factories[Context.NotificationService] = () => new NotificationManager();

            var tap = commands["tap"];
            commands["tap"] = a =>
            {
                var hash = a[1].LastIndexOf('#');
                if (hash > 0 && int.TryParse(a[1].Substring(hash + 1), out int row))
                {
                    OnMain(() => ((Target(a[1].Substring(0, hash)) as IRows) ?? throw new ArgumentException("not a list: " + a[1])).ClickRow(row));
                    return;
                }
                try
                {
                    tap(a);
                }
                catch (ArgumentException) when (Snackbar.Current?.ActionText != null && a[1] == "\"" + Snackbar.Current.ActionText + "\"")
                {
                    OnMain(() => Snackbar.Current.PerformAction());
                }
            };

            commands["select"] = a => OnMain(() =>
            {
                var view = Target(a[1]);
                int index = int.Parse(a[2]);
                if (view is AutoCompleteTextView auto)
                {
                    // Only the text is set; tapping a dropdown row of a real AutoCompleteTextView
                    // also reports the chosen item to its item click listener.
                    auto.Text = auto.Adapter.GetItem(index).ToString();
                }
                else
                {
                    ((view as AdapterView) ?? throw new ArgumentException("not an adapter view: " + a[1])).ClickRow(index);
                }
            });

            commands["pick"] = a => OnMain(() =>
            {
                var dialog = Device.Dialogs.LastOrDefault(d => d is DatePickerDialog || d is TimePickerDialog)
                    ?? throw new ArgumentException("no date or time picker open");
                if (dialog is TimePickerDialog time)
                {
                    var t = TimeSpan.ParseExact(a[1], "h\\:mm", CultureInfo.InvariantCulture);
                    time.Pick(t.Hours, t.Minutes);
                }
                else
                {
                    ((DatePickerDialog)dialog).Pick(DateTime.ParseExact(a[1], "yyyy-MM-dd", CultureInfo.InvariantCulture));
                }
            });

            // Options menu first, then the items of a drawer's menu; `home` is the action bar's home button.
            commands["menu"] = a => OnMain(() =>
            {
                var item = a[1].Trim('"');
                var act = Device.CurrentActivity;
                if (act.OptionsMenu?.All().Any(i => Res.Name(i.ItemId) == item || i.Title == item) == true)
                {
                    Menu(item);
                    return;
                }
                if (item == "home")
                {
                    act.OnOptionsItemSelected(new MenuItem { ItemId = global::Android.Resource.Id.Home, Title = "home" });
                    return;
                }
                var nav = Screen.Roots().SelectMany(Screen.Visible).OfType<NavigationView>()
                    .Select(n => (view: n, item: n.FindVisible(item))).FirstOrDefault(n => n.item != null);
                if (nav.view == null)
                {
                    Menu(item);
                    return;
                }
                nav.view.Select(nav.item);
            });
        }
    }
}
