/*
 * A summary page for finishing a free pickup scan, built on FreeDeliverySummaryPhase.
 * SetUpSummaryData counts packages and unit loads through the base's GetPackages and GetULs and
 * stores the unreported package count. It writes those counts, the exception count and the
 * signature state into the summary, and adds the chosen terminal for the two loading statuses. The
 * ready button first lets HandleNoPkgs deal with empty visits and blocks while unreported packages
 * remain. It then sends every free exception in turn and either stops, when only exceptions were
 * present, or posts the scanned codes through PostCodesActions and closes the wizard on success.
 * UnreportedPkgsCount is written in SetUpSummaryData and read in BtnReady_Click, so the ready
 * check uses the count from the last summary build.
 */
using Android.Content;
using Android.Graphics;
using Android.Views;
using CalvaTo.DataModels;
using CalvaTo.utils;
using Newtonsoft.Json;
using static CalvaTo.RoutesActivity;

namespace CalvaTo.Fragments
{
    /// <summary>
    /// Wizard for sending exceptions and finishing delivered packages
    /// </summary>
    public partial class WizardFragment
    {
        internal class FreePickupSummaryPhase :  FreeDeliverySummaryPhase
        {
            public FreePickupSummaryPhase(FreeScannVisitMngr visitMngr, string name, Context context, bool addNxtPrev = false, ScannedPackageStatus scannedPackageStatus = ScannedPackageStatus.NotSet)
              : base(visitMngr, name, context, addNxtPrev, scannedPackageStatus)
            {
            }

            protected override void SetUpSummaryData()
            {
                IEnumerable<Package> delivered, unknown, unreported;
                GetPackages(out delivered, out unknown, out unreported);

                IEnumerable<Package> ULDeliv, ULUnknown, ULUnreported;
                GetULs(out ULDeliv, out ULUnknown, out ULUnreported);

                // Stored so the ready handler can refuse to finish while any package is still
                // unreported.
                UnreportedPkgsCount = unreported.Count();

                string txt = string.Empty;

                string unreportedStr = null;
                // The unreported line appears only when the count is non-zero.
                if (UnreportedPkgsCount != 0)
                {
                    unreportedStr = $"Ilmoittamattomia kolleja: {UnreportedPkgsCount}\n\n";
                }

                // Example: 3 found, 1 unknown and 0 unreported gives "Kollit (tilaus löytyy):
                // 3\n\nKollit (ilman tilausta): 1\n\n".
                txt = $"Kollit (tilaus löytyy): {delivered.Count()}\n\n" +
                      $"Kollit (ilman tilausta): {unknown.Count()}\n\n" +
                      $"{unreportedStr}";

                var UnloadStuff = "";
                var ULUnreportedTxt = "";
                // The unit-load block is added only when delivered or unknown unit loads exist.
                // Its unreported line appears only when there are unknown unit loads. Example: 2
                // delivered and 0 unknown gives "KY: 2\n\nKY (tuntematon): 0\n\n".
                if (ULDeliv.Count() != 0 || ULUnknown.Count() != 0)
                {
                    if (ULUnknown.Count() != 0)
                    {
                        ULUnreportedTxt = $"Ilmoittamattomia kuljetusyksikköjä: {ULUnreported.Count()}\n\n";
                    }
                    UnloadStuff = $"KY: {ULDeliv.Count()}\n\n" +
                                  $"KY (tuntematon): {ULUnknown.Count()}\n\n" +
                                  $"{ULUnreportedTxt}";
                }

                var signature = FreeVisitMngr.GetSignature();
                // As in the exception summary, a signer named "Key" does not count as a given
                // signature.
                SignatureGiven = signature != null && !signature.SignerName.Equals("Key");

                string s5 = "";
                if (SignatureGiven)
                {
                    s5 = "\n\nAllekirjoitus annettu\n";
                }

                List<ExceptionRequest> exceps = FreeVisitMngr.FreeExceptions;

                // The exception line is added only when at least one exception is recorded.
                if (exceps.Count != 0)
                {
                    txt += $"Poikkeamia: {exceps.Count}\n\n";
                }

                // Final order: package counts, unreported packages, exceptions, unit loads, then
                // the signature line.
                txt += $"{UnloadStuff}";
                txt += s5;

                TextViewSummary.Text = txt;

                // The second line is hidden first and shown only for the two loading statuses. It
                // shows the selected place's name in black, or a red warning when no terminal is
                // chosen.
                TextViewSummary2ndTxt.Visibility = ViewStates.Gone;

                if (ScannedPackageStatus == ScannedPackageStatus.GroundLoading || ScannedPackageStatus == ScannedPackageStatus.DeliveryLoading)
                {
                    TextViewSummary2ndTxt.Visibility = ViewStates.Visible;
                    if (FreeVisitMngr.PSelectedPlace != null)
                    {
                        TextViewSummary2ndTxt.SetTextColor(Color.Black);
                        TextViewSummary2ndTxt.Text = FreeVisitMngr.PSelectedPlace.Name;
                    }
                    else
                    {
                        TextViewSummary2ndTxt.SetTextColor(Color.Red);
                        TextViewSummary2ndTxt.Text = $"Terminaalia ei ole valittu!";
                    }
                }
            }

            protected override async void BtnReady_Click(object sender, EventArgs e)
            {
                // HandleNoPkgs closes the wizard itself when nothing is left to send. outHandled
                // only tells this handler to stop.
                var (outHandled, onlyExceps) = HandleNoPkgs();
                if (outHandled)
                {
                    return;
                }

                if (UnreportedPkgsCount != 0)
                {
                    Utils.ShowAlert("Tuntemattomia kolleja, ilmoita tai hylkää tuntemattomat kollit");
                    // The pager moves to item 1 so the user can report or reject the unknown
                    // packages before finishing.
                    WizardFragment.Current.Viewpager.SetCurrentItem(1, true);
                    return;
                }

                List<(Dictionary<string, object> dict, ExceptionRequest ex)> exepSendResults = new List<(Dictionary<string, object> dict, ExceptionRequest ex)>();
                // Exceptions are sent one after another, each awaited, and every result is paired
                // with its request. ProcessResultDicts then returns a text that is treated as an
                // error when it is not null.
                foreach (ExceptionRequest excep in FreeVisitMngr.FreeExceptions)
                {
                    Dictionary<string, object> dict = await excep.SendException();
                    exepSendResults.Add((dict, excep));
                }

                string errorplus = Utils.ProcessResultDicts(exepSendResults);

                // When only exceptions were present, a failure offers to close free scanning, and
                // a success leaves the wizard open. When packages are present, the exception
                // results do not stop the posting below.
                if (errorplus != null && onlyExceps)
                {
                    YesNoDialog yesNo = new YesNoDialog("", errorplus + ", Suljetaanko vapaa skannaus?", (senderAlert, args) =>
                    {
                        WizardFragment.Current.Closing = true;
                        RoutesActivity.CurrentRoutesAct.OnBackPressed();
                    }, (senderAlert, args) => { }, RoutesActivity.Current); yesNo.Show();
                    return;
                }
                else if (onlyExceps)
                {
                    return;
                }

                // Finish also if there are no exceptions
                var signature = FreeVisitMngr.GetSignature();
                // A missing signature sends nulls through the null-conditional chain. Both
                // callbacks are empty, and the wizard closes only when the returned success is
                // true; on failure it stays open.
                if ((await PostCodesActions(ScannedPackageStatus, signature?.SignerName, signature?.Signature?.ContentType?.ContentType, signature?.Signature?.Base64, closeScanningView: false, delegate (bool b1, List<string> lst1, List<string> lst2, List<string> lst3, UnitLoadInfo ulInfo) { }, delegate (bool b1, List<string> lst1, List<string> lst2, List<string> lst3, UnitLoadInfo ulInfo) { }, setCoords: true, bypassUnitLoad: true)).success)
                {
                    WizardFragment.Current.Closing = true;
                    RoutesActivity.CurrentRoutesAct.OnBackPressed();
                }
            }

            /// <summary>
            /// Returns (true, false) after alerting and closing when packages, unit loads and
            /// exceptions are all zero. Otherwise onlyExceps is true when every package and
            /// unit-load count is zero. Example: 0 packages, 0 unit loads and 2 exceptions gives
            /// (false, true).
            /// </summary>
            private (bool out_handled, bool onlyExceps) HandleNoPkgs()
            {
                IEnumerable<Package> delivered, unknown, unreported;
                GetPackages(out delivered, out unknown, out unreported);
                IEnumerable<Package> ULDeliv, ULUnknown, ULUnreported;
                GetULs(out ULDeliv, out ULUnknown, out ULUnreported);
                // A null exception list counts as zero here.
                int exceps = FreeVisitMngr.FreeExceptions?.Count ?? 0;

                if (delivered.Count() == 0 && unknown.Count() == 0 && unreported.Count() == 0 &&
                    ULDeliv.Count() == 0 && ULUnknown.Count() == 0 && ULUnreported.Count() == 0 && exceps == 0)
                {
                    Utils.ShowAlert("Ei lähetettäviä kolleja tai kuljetusyksiköitä tai poikkeamia");
                    WizardFragment.Current.Closing = true;
                    RoutesActivity.CurrentRoutesAct.OnBackPressed();
                    return (true, false);
                }

                var onlyExceps = (delivered.Count() == 0 && unknown.Count() == 0 && unreported.Count() == 0 &&
                       ULDeliv.Count() == 0 && ULUnknown.Count() == 0 && ULUnreported.Count() == 0);
                return (false, onlyExceps);
            }
        }
    }
}
