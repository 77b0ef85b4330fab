/*
 * Shows the additional infos of a load/drop visit pair in a full-screen dialog list. The static
 * MLoadVisit and MDropVisit must be set before the fragment is constructed, because the
 * constructor uses their VisitIds to fetch MVisitPair from the database manager. OnCreateView then
 * binds MVisitPair.additionalInfos to an InfoAdapter.
 */
using Android.Content;
using Android.OS;
using AndroidX.Fragment.App;
using AndroidX.RecyclerView.Widget;
using CalvaTo.Adapters;
using CalvaTo.Managers;
using Android.Views;
using Android.Text;
using Android.Widget;
using AndroidX.AppCompat.App;
using Android.Graphics;
using AndroidX.RecyclerView.Widget;
using Android.Graphics.Drawables;
using AndroidX.AppCompat.Widget;
using CalvaTo.Fragments;

namespace CalvaTo.Fragments
{
    public class InfoFragment : DialogFragment
    {
        public static JsonVisit? MLoadVisit { get; internal set; }
        public static JsonVisit? MDropVisit { get; internal set; }
        /// <summary>
        /// Because this is static, a pair fetched by one instance stays visible to later ones.
        /// </summary>
        public static JsonVisitPair? MVisitPair { get; internal set; }

        private LinearLayoutManager layoutManager;

        public IDatabaseManager dbMngr { get; }
        public RecyclerView RecyclerView { get; private set; }

        internal InfoAdapter AIAdapter { get; private set; }

        public InfoFragment()
        {
            dbMngr = DatabaseManager.GetDatabaseManager();

            // If either visit is missing, MVisitPair is left as it was, which may be a pair
            // fetched by an earlier construction.
            if (MLoadVisit != null && MDropVisit != null)
            {
                MVisitPair = dbMngr.GetVisitPair(MLoadVisit.VisitId, MDropVisit.VisitId);
            }
        }
        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // this also makes the dialog full windowed:
            SetStyle(DialogFragment.StyleNoFrame, 1);
        }

        public override View? OnCreateView(LayoutInflater inflater, ViewGroup? container, Bundle? savedInstanceState)
        {            
            View view = inflater.Inflate(Resource.Layout.fragment_routestop_info, container, false);
            RecyclerView = view.FindViewById<RecyclerView>(Resource.Id.recyclerViewInfoMain);
            
            var buttonReturn = view.FindViewById<AppCompatButton>(Resource.Id.buttonReturn);
            
            buttonReturn.Click += (s, e) =>
            {
                Dismiss();
            };

            layoutManager = new LinearLayoutManager(this.Activity);
            RecyclerView.SetLayoutManager(layoutManager);

            // The adapter is built from the pair as it stands when the view is created; a later
            // reassignment of MVisitPair does not reach this adapter.
            AIAdapter = new InfoAdapter(MVisitPair.additionalInfos);

            RecyclerView.SetAdapter(AIAdapter);

            AIAdapter.NotifyDataSetChanged();

            return view;
        }
    }
}
