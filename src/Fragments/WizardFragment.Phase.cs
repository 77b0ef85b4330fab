using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Views;
using Android.Widget;
using AndroidX.ViewPager.Widget;

namespace CalvaTo.Fragments
{
    public partial class WizardFragment
    {
        public enum WizardMode
        {
            Route
        }

        /// <summary>
        /// One page of the wizard: LL holds its views, the previous and next buttons first when
        /// asked for. A phase builds the rest of its page when the pager makes it.
        /// </summary>
        public class Phase : Java.Lang.Object
        {
            public Phase(string name, Context context, bool addNxtPrev = false)
            {
                Name = name;
                Context = context;
                LL = new LinearLayout(context)
                {
                    Orientation = Orientation.Vertical
                };
                LL.LayoutParameters = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
                if (addNxtPrev)
                {
                    AddPrevAndNextBtns(LL, context);
                }
            }

            public string Name { get; }
            public Context Context { get; }
            public LinearLayout LL { get; }

            public virtual void OnInstantiateItem(LayoutInflater inflater, ViewGroup container)
            {
            }

            public virtual void DestroyItem(ViewGroup container, Java.Lang.Object view)
            {
                container.RemoveView(LL);
            }

            public virtual void OnSelected()
            {
            }

            public virtual void OnExited()
            {
            }

            public virtual void OnResume()
            {
            }

            public virtual void OnOptionsItemSelected(IMenuItem item)
            {
            }
        }

        /// <summary>
        /// A phase that works on the stop's visit manager.
        /// </summary>
        public class VisitPhase : Phase
        {
            public VisitPhase(VisitMngr visitMngr, string name, Context context, bool addNxtPrev = false) : base(name, context, addNxtPrev)
            {
                VisitMngr = visitMngr;
            }

            public VisitMngr VisitMngr { get; }
        }

        /// <summary>
        /// The wizard's pages: one a phase, in the order of the phase list, which can be changed
        /// while the wizard is open.
        /// </summary>
        public class PhaseAdapter : PagerAdapter
        {
            private readonly Context context;

            public PhaseAdapter(Context context, List<Phase> phases)
            {
                this.context = context;
                Phases = phases ?? new List<Phase>();
            }

            public List<Phase> Phases { get; private set; }

            public void SetPhases(List<Phase> phases)
            {
                Phases = phases;
                NotifyDataSetChanged();
            }

            public override int Count => Phases.Count;

            public override Java.Lang.Object InstantiateItem(ViewGroup container, int position)
            {
                var phase = Phases[position];
                phase.OnInstantiateItem(LayoutInflater.From(context), container);
                container.AddView(phase.LL);
                return phase;
            }

            public override void DestroyItem(ViewGroup container, int position, Java.Lang.Object @object)
            {
                ((Phase)@object).DestroyItem(container, @object);
            }

            public override bool IsViewFromObject(View view, Java.Lang.Object @object)
            {
                return ((Phase)@object).LL == view;
            }

            public override int GetItemPosition(Java.Lang.Object @object)
            {
                int position = Phases.IndexOf((Phase)@object);
                return position < 0 ? PositionNone : position;
            }
        }

        internal partial class UnloadSummaryPhase
        {
            /// <summary>
            /// The customer signs for the unloaded parcels; the signature is kept on the visit.
            /// </summary>
            private void RunSignatureActivity()
            {
                WizardFragment.Current.StartSignatureActivity(VisitMngr);
            }
        }

        public partial class VisitMngr
        {
            /// <summary>
            /// A customer acknowledgement with a signature image is on the visit.
            /// </summary>
            internal bool SignatureGiven()
            {
                return PVisit.CustomerAcknowledgements?.Any(a => a.Signature?.Base64 != null) ?? false;
            }

            /// <summary>
            /// The delivery type and place chosen earlier are read back from the visit's idents.
            /// </summary>
            internal void SetUnloadDeliveryConfsByVisit()
            {
                var mngr = CalvaTo.Managers.DeliveryTypeMngr.Instance;
                var placeIdent = PVisit.DeliveryPlaceTypeIdent;
                var type = mngr.GetDeliveryTypes().FirstOrDefault(dt => dt.ident == PVisit.DeliveryTypeIdent);
                if (type != null && type.title != UnloadDeliveryType)
                {
                    UnloadDeliveryType = type.title;
                }
                var place = mngr.GetDeliveryPlaceTypes().FirstOrDefault(dp => dp.ident == placeIdent);
                if (place?.title != UnloadDeliveryPlaceType)
                {
                    UnloadDeliveryPlaceType = place?.title;
                }
            }
        }
    }
}
