using System;
using System.Collections.Generic;
using System.Linq;
using CalvaTo.Fragments;
using static CalvaTo.Fragments.WizardFragment;

namespace CalvaTo.Managers
{
    public partial class DeliveryTypeMngr
    {
        public VisitMngr VisitMngr { get; private set; }

        /// <summary>
        /// The manager whose visit the options act on.
        /// </summary>
        public void SetVisitMngr(VisitMngr visitMngr)
        {
            VisitMngr = visitMngr;
        }

        /// <summary>
        /// One option a delivery method: choosing it sets the visit's method and takes the phase
        /// list with or without the placement phase. A method that needs a signature not yet given
        /// opens the signature screen and stays on the page; another opens the page nextInd.
        /// </summary>
        public List<(string Name, Action action, bool changeDrawable, int drawableId, (int Right, int Top, int Left, int Bottom))> GetDeliveryTypesAsOptions(
            VisitMngr visitMngr, (int, int, int, int) qr, int nextInd, DecisionPhase phase, Func<List<Phase>> withPlacement, Func<List<Phase>> withoutPlacement)
        {
            return GetDeliveryTypes().Select(dt => (dt.title, (Action)(() =>
            {
                visitMngr.SetUnloadDeliveryType(dt.title);
                var phases = dt.needPlacement ? withPlacement() : withoutPlacement();
                if (dt.needSignature && !visitMngr.SignatureGiven())
                {
                    WizardFragment.Current.Adapter.SetPhases(phases);
                    WizardFragment.Current.StartSignatureActivity(visitMngr);
                    return;
                }
                visitMngr.SetPhases(phases, nextInd);
            }), true, Resource.Drawable.edittext_bg, qr)).ToList();
        }

        /// <summary>
        /// One option a delivery placement: choosing it sets the visit's placement and opens the
        /// page nextInd.
        /// </summary>
        public List<(string Name, Action action, bool changeDrawable, int drawableId, (int Right, int Top, int Left, int Bottom))> GetDeliveryPlaceTypesAsOptions(
            VisitMngr visitMngr, (int, int, int, int) qr, int nextInd)
        {
            return GetDeliveryPlaceTypes().Select(dp => (dp.title, (Action)(() =>
            {
                visitMngr.SetUnloadDeliveryPlaceType(dp.title);
                WizardFragment.Current.Viewpager.SetCurrentItem(nextInd, true);
            }), true, Resource.Drawable.edittext_bg, qr)).ToList();
        }
    }
}
