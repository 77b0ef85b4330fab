/*
 * Edits the platform counts for one load visit and unload visit pair. The static properties must
 * be set before the fragment is shown. ShowTypes fetches the package types and makes one number
 * field for each, filled from the unload visit's current units for this load visit. Save reads the
 * fields back through the counts map, updates UnloadVisit.MagazineUnits in place, posts a database
 * save and closes the fragment.
 */
using System.Collections.Generic;
using System.Linq;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;
using CalvaTo.Managers;

namespace CalvaTo
{
    /// <summary>
    /// The platforms (magazine units) picked up at the load visit for the drop visit: a count for
    /// each package type, stored on the drop visit.
    /// </summary>
    public class MagazineUnitsFragment : AndroidX.Fragment.App.Fragment
    {
        /// <summary>
        /// Static, so every instance shares these values, and a caller that shows the fragment
        /// again must set them again.
        /// </summary>
        public static JsonRoute JsonRoute { get; set; }
        public static JsonVisit JsonVisit { get; set; }
        public static JsonVisit LoadVisit { get; set; }
        public static JsonVisit UnloadVisit { get; set; }

        /// <summary>
        /// Maps a package type code to its number field; Save relies on it to find what the user
        /// typed.
        /// </summary>
        private readonly Dictionary<string, EditText> counts = new Dictionary<string, EditText>();

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.fragment_magazine_units, container, false);
            var list = view.FindViewById<LinearLayout>(Resource.Id.magazineUnitsList);
            view.FindViewById<Button>(Resource.Id.magazineUnitsSave).Click += (s, e) => Save();
            ShowTypes(list);
            return view;
        }

        private async void ShowTypes(LinearLayout list)
        {
            // The rows are built only after this await, so the fragment shows an empty list until
            // the package types have been fetched.
            await TrmUnitLoadMngr.Instance.FetchPackageTypesAsync(null, false);
            var units = UnloadVisit?.MagazineUnits ?? new List<JsonMagazineUnit>();
            foreach (var type in TrmUnitLoadMngr.Instance.PackageTypes ?? new List<JsonPackageType>())
            {
                var row = new LinearLayout(Activity) { Orientation = Orientation.Horizontal };
                row.AddView(new TextView(Activity) { Text = type.Name });
                var count = new EditText(Activity)
                {
                    Hint = type.Name,
                    InputType = InputTypes.ClassNumber,
                    Text = units.FirstOrDefault(u => u.TypeCode == type.TypeCode && u.PickVisitId == LoadVisit?.VisitId)?.Count.ToString() ?? ""
                };
                row.AddView(count);
                // If two package types share a type code, the later field replaces the earlier in
                // the map and only it is saved.
                counts[type.TypeCode] = count;
                list.AddView(row);
            }
        }

        /// <summary>
        /// Counts above zero are kept for the visit pair, others are dropped.
        /// </summary>
        private void Save()
        {
            UnloadVisit.MagazineUnits ??= new List<JsonMagazineUnit>();
            foreach (var c in counts)
            {
                int n;
                // On failure TryParse leaves n at 0, so an empty or non-numeric field removes the
                // unit. Example: "3" stores a count of 3, and "" drops the entry.
                int.TryParse(c.Value.Text, out n);
                var unit = UnloadVisit.MagazineUnits.FirstOrDefault(u => u.TypeCode == c.Key && u.PickVisitId == LoadVisit.VisitId);
                if (n > 0)
                {
                    if (unit == null)
                    {
                        // A missing visit id is stored as 0.
                        unit = new JsonMagazineUnit { TypeCode = c.Key, PickVisitId = LoadVisit.VisitId ?? 0, DropVisitId = UnloadVisit.VisitId ?? 0, Task = "pick" };
                        UnloadVisit.MagazineUnits.Add(unit);
                    }
                    unit.Count = n;
                }
                else if (unit != null)
                {
                    UnloadVisit.MagazineUnits.Remove(unit);
                }
            }
            var db = DatabaseManager.GetDatabaseManager();
            // The write is posted to the database manager's handler, so it runs later on that
            // handler's thread, after Save has returned and the fragment has closed.
            db.Handler.Post(() => db.SaveVisitMagazineUnits(UnloadVisit));
            Toast.MakeText(Activity, "Alustat tallennettu", ToastLength.Short).Show();
            FragmentManager.PopBackStack();
        }
    }
}
