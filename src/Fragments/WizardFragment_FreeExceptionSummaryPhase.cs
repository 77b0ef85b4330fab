/*
 * A summary page for a free scanning visit that decides whether the visit may be finished, based
 * on the delivery data held by FreeScannVisitMngr. OnInstantiateItem adds the
 * DeliverySummaryAccept layout once, hides the yes/no buttons and the wizard's next button, and
 * wires the ready button. Each time the page is selected, SetUpSummaryData recomputes flags for
 * delivery type, placement and signature from the manager and writes the summary text.
 * BtnReady_Click checks the manager's delivery type object and those flags. Only when every
 * required piece is present does it invoke HandleReady, mark the wizard closing and navigate back.
 */
using Android.Content;
using Android.Views;
using Android.Widget;
using CalvaTo.DataModels;
using Newtonsoft.Json;

namespace CalvaTo.Fragments
{
    public partial class WizardFragment
    {

        internal class FreeExceptionSummaryPhase : Phase
        {
            public Button BtnYes { get; private set; }
            public Button BtnNo { get; private set; }
            public Button BtnReady { get; private set; }
            public TextView TextViewSummary { get; private set; }
            public TextView TextViewSummary2ndTxt { get; private set; }
            public View SummaryLayout { get; private set; }
            /// <summary>
            /// UnloadDelivTypeSet, UnloadDelivPlaceSet and SignatureGiven are snapshots taken in
            /// SetUpSummaryData. They change only when the page is selected again.
            /// </summary>
            public bool UnloadDelivTypeSet { get; private set; }
            public bool UnloadDelivPlaceSet { get; private set; }
            public bool SignatureGiven { get; protected set; }
            public bool OnRoute { get; internal set; }
            public Action<FreeScannVisitMngr> HandleReady { get; set; }
            public FreeScannVisitMngr FreeVisitMngr { get; }

            public FreeExceptionSummaryPhase(FreeScannVisitMngr visitMngr, string name, Context context, bool addNxtPrev = false) : base(name, context, addNxtPrev)
            {
                FreeVisitMngr = visitMngr;
            }

            public override void OnInstantiateItem(LayoutInflater inflater, ViewGroup container)
            {
                base.OnInstantiateItem(inflater, container);

                // Finding the yes button means the summary layout was already added. Returning
                // here avoids a second copy of the layout and a second Click subscription when the
                // page is instantiated again.
                if (LL.FindViewById<Button>(Resource.Id.btnDeliveryPageYes) != null)
                {
                    return;
                }

                // This page finishes through its own ready button, so the wizard's next button is
                // hidden rather than removed.
                View nextBtn = LL.FindViewWithTag("NextButtonTag");
                if (nextBtn != null)
                {
                    nextBtn.Visibility = ViewStates.Invisible;
                }

                SummaryLayout = inflater.Inflate(Resource.Layout.DeliverySummaryAccept, null);
                LL.AddView(SummaryLayout);
                BtnYes = SummaryLayout.FindViewById<Button>(Resource.Id.btnDeliveryPageYes);
                BtnNo = SummaryLayout.FindViewById<Button>(Resource.Id.btnDeliveryPageNo);
                BtnReady = SummaryLayout.FindViewById<Button>(Resource.Id.btnSummaryReady);
                TextViewSummary = SummaryLayout.FindViewById<TextView>(Resource.Id.textViewSummary);
                TextViewSummary2ndTxt = SummaryLayout.FindViewById<TextView>(Resource.Id.textViewSummary2ndTxt);
                // The second text line is optional in the layout and is hidden whenever it exists.
                if (TextViewSummary2ndTxt != null)
                {
                    TextViewSummary2ndTxt.Visibility = ViewStates.Gone;
                }
                BtnYes.Visibility = ViewStates.Gone;
                BtnNo.Visibility = ViewStates.Gone;

                BtnReady.Click += BtnReady_Click;
            }

            /// <summary>
            /// The live manager state is checked first. The type object must exist, and a type
            /// needing placement must have a non-whitespace place.
            /// </summary>
            protected virtual async void BtnReady_Click(object sender, EventArgs e)
            {
                if (FreeVisitMngr.UnloadDeliveryTypeObj == null)
                {
                    Utils.ShowAlert("Toimitustapa puuttuu");
                    return;
                }

                if (FreeVisitMngr.UnloadDeliveryTypeObj.needPlacement && String.IsNullOrWhiteSpace(FreeVisitMngr.UnloadDeliveryPlaceType))
                {
                    Utils.ShowAlert("Jättöpaikka puuttuu");
                    return;
                }

                // This flag reflects UnloadDeliveryType as it was at the last selection. A type
                // set after that still reads as missing until the page is shown again.
                if (!UnloadDelivTypeSet)
                {
                    Utils.ShowAlert("Toimitustapa puuttuu", RoutesActivity.Current);
                    return;
                }

                if (FreeVisitMngr.UnloadDeliveryTypeObj.needPlacement && !UnloadDelivPlaceSet)
                {
                    Utils.ShowAlert("Jättöpaikka puuttuu", RoutesActivity.Current);
                    return;
                }

                // A signature is required only when the delivery type object asks for one.
                if (FreeVisitMngr.UnloadDeliveryTypeObj.needSignature && !SignatureGiven)
                {
                    Utils.ShowAlert("Allekirjoitus puuttuu", RoutesActivity.Current);
                    return;
                }

                // HandleReady runs before the closing flag is set and before the back press, so it
                // still sees the manager while the wizard is open.
                HandleReady?.Invoke(FreeVisitMngr);
                WizardFragment.Current.Closing = true;
                RoutesActivity.CurrentRoutesAct.OnBackPressed();
            }

            #region Summary 

            public override void OnSelected()
            {
                base.OnSelected();
                SetUpSummaryData();
            }

            protected virtual void SetUpSummaryData()
            {
                string txt = string.Empty;

                UnloadDelivTypeSet = FreeVisitMngr.UnloadDeliveryType != null;
                // Only null counts as missing here. An empty place string sets the flag, but it
                // still fails the whitespace check in BtnReady_Click.
                UnloadDelivPlaceSet = FreeVisitMngr.UnloadDeliveryPlaceType != null;

                var deliveryTypeText = UnloadDelivTypeSet ? "Toimitustapa:\n" + FreeVisitMngr.UnloadDeliveryType : "Toimitustapa puuttuu";
                // The place section is empty when there is no type object or no placement is
                // needed. Otherwise it shows the place or the missing text, followed by a blank
                // line.
                var placeText = FreeVisitMngr.UnloadDeliveryTypeObj == null || !FreeVisitMngr.UnloadDeliveryTypeObj.needPlacement ? "" :
                    UnloadDelivPlaceSet ? "Jättöpaikka:\n" + FreeVisitMngr.UnloadDeliveryPlaceType + "\n\n" :
                    $"Jättöpaikka puuttuu\n\n";

                var signature = FreeVisitMngr.GetSignature();
                // A signature whose SignerName is "Key" is not counted as given.
                SignatureGiven = signature != null && !signature.SignerName.Equals("Key");

                string signatureText = "";
                if (SignatureGiven)
                {
                    signatureText = "Allekirjoitus annettu\n\n";
                }
                else
                {
                    signatureText = "";
                }
                // Example: type X set, placement needed but missing, no signature gives
                // "Toimitustapa:\nX\n\nJättöpaikka puuttuu\n\n".
                txt += deliveryTypeText + "\n\n" + placeText + signatureText;
                TextViewSummary.Text = txt;
            }
            #endregion
        }
    }
}
