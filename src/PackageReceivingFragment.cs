/*
 * Lets the user pick the terminal and the status for parcels read in there, then hands both to the
 * TerminalActivity scanner. The terminal list loads when the fragment starts. The spinner writes
 * the chosen terminal to PlacesMngr's working terminal, and the start button reads it back from
 * there, so both always use the same terminal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.OS;
using Android.Views;
using Android.Widget;
using CalvaTo.Adapters;
using CalvaTo.Managers;

namespace CalvaTo
{
    /// <summary>
    /// Parcels read in at the terminal: the working terminal and the status to send, then the
    /// scanner.
    /// </summary>
    public class PackageReceivingFragment : AndroidX.Fragment.App.Fragment
    {
        private Spinner spinnerTerminals;
        private RadioButton statusUnload;
        private RadioButton statusGround;
        private RadioButton statusDelivery;
        private Button btnStart;
        /// <summary>
        /// Filled in OnStart; the spinner's positions index into this list.
        /// </summary>
        private List<JsonPlace> terminals;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.trm_package_receiving, container, false);
            spinnerTerminals = view.FindViewById<Spinner>(Resource.Id.trm_receiving_terminal);
            statusUnload = view.FindViewById<RadioButton>(Resource.Id.trm_status_unload);
            statusGround = view.FindViewById<RadioButton>(Resource.Id.trm_status_ground);
            statusDelivery = view.FindViewById<RadioButton>(Resource.Id.trm_status_delivery);
            btnStart = view.FindViewById<Button>(Resource.Id.trm_receiving_start);
            spinnerTerminals.ItemSelected += SpinnerTerminals_ItemSelected;
            btnStart.Click += BtnStart_Click;
            return view;
        }

        /// <summary>
        /// This is async void, and the places are awaited after base.OnStart, so the screen is
        /// shown before the list arrives.
        /// </summary>
        public override async void OnStart()
        {
            base.OnStart();
            terminals = await PlacesMngr.Instance.GetPlaces();
            // The view may be gone by the time the await returns, and then nothing is bound; a
            // null list leaves the spinner empty.
            if (terminals == null || View == null)
            {
                return;
            }
            spinnerTerminals.Adapter = new TerminalsAdapter(Activity, terminals);
            var working = PlacesMngr.Instance.WorkingTerminal;
            // This is the position of the working terminal, or 0 when there is none or it isn't in
            // the list: FindIndex gives -1, which Math.Max lifts to 0, so the first terminal is
            // picked.
            int index = working == null ? 0 : Math.Max(0, terminals.FindIndex(t => t.Id == working.Id));
            spinnerTerminals.SetSelection(index);
            // Stores the shown terminal as the working one, so a fallback to the first terminal is
            // also what the start button reads.
            PlacesMngr.Instance.SetWorkingTerminal(terminals[index].Id);
        }

        private void SpinnerTerminals_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            // Each choice in the spinner replaces the working terminal at once.
            PlacesMngr.Instance.SetWorkingTerminal(terminals[e.Position].Id);
        }

        private void BtnStart_Click(object sender, EventArgs e)
        {
            var terminal = PlacesMngr.Instance.WorkingTerminal;
            // Without a working terminal the user is alerted and the scanner isn't started.
            if (terminal == null)
            {
                Utils.ShowAlert("Valitse terminaali", Activity);
                return;
            }
            // Ground loading wins over delivery loading when both are checked; with neither
            // checked, unloading to the terminal is sent, so that is also the status when no radio
            // button is set.
            var status = statusGround.Checked ? TerminalActivity.ScannedPackageStatus.GroundLoading
                : statusDelivery.Checked ? TerminalActivity.ScannedPackageStatus.DeliveryLoading
                : TerminalActivity.ScannedPackageStatus.UnloadToTerminal;
            ((TerminalActivity)Activity).ScanPackageBarcodes(status, terminal.Id, this);
        }
    }
}
