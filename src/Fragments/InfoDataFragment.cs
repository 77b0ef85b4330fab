/*
 * Shows a full-screen dialog built by reflection from a UiInfo object. For each public property
 * typed InfoField, AutoCompleteInfoField, an InfoField subtype or an InfoSection subtype,
 * FillLinearLayout appends a label and a value view; properties of other types are skipped.
 * Editable fields get input views whose changes are written straight back into the field objects,
 * so callers read edited values from Data. Data, TitleTxt and the optional button actions must be
 * set before OnCreateView, because they are read only there. OnStart records the instance in a
 * static property that DefaultDismiss uses to close it.
 */
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using CalvaTo.Adapters;
using CalvaTo.Managers;
using System;
using System.Reflection;
using AndroidX.AppCompat.Widget;
using AndroidX.RecyclerView.Widget;
using AndroidX.Core.Content;
using CalvaTo;

namespace CalvaTo.Fragments
{
    public class InfoDataFragment<T> : DialogFragment where T : UiInfo
    {
        /// <summary>
        /// A null value leaves the content area empty, while the title and buttons are still set
        /// up.
        /// </summary>
        public T? Data { get; set; }
        public string? TitleTxt { get; set; }

        public void SetData(T? data)
        {
            Data = data;
        }

        public RecyclerView RecyclerView { get; private set; }
        public LinearLayout LinearLayout { get; private set; }
        public TextView Title { get; private set; }

        internal InfoAdapter AIAdapter { get; private set; }

        /// <summary>
        /// Each action is an optional (callback, label) pair. A null pair hides the matching
        /// button, except FirstAction, which falls back to a dismiss action.
        /// </summary>
        public (Action action, string text)? FirstAction { get; set; }
        public (Action action, string text)? SecondaryAction { get; set; }
        public (Action action, string text)? EditAction { get; set; }

        /// <summary>
        /// When OnCreateView calls this, the label given here is not copied onto the button, which
        /// keeps the text from the layout.
        /// </summary>
        public void SetDefaultReturn()
        {
            FirstAction = (() =>
            {
                this.Dismiss();
            }, "Paluu");
        }
        /// <summary>
        /// When true, the return and second buttons are hidden after the actions are applied; the
        /// edit button is not affected.
        /// </summary>
        public InfoDataFragment(bool hideCntrlButtons = false)
        {
            HideCntrlButtons = hideCntrlButtons;
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // this also makes the dialog full windowed:
            SetStyle(DialogFragment.StyleNoFrame, 1);

        }

        public override View? OnCreateView(LayoutInflater inflater, ViewGroup? container, Bundle? savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.fragment_uiinfo, container, false);

            LinearLayout = view.FindViewById<LinearLayout>(Resource.Id.linearlayoutInfoData);
            Title = view.FindViewById<TextView>(Resource.Id.textViewTitle);


            var buttonReturn = view.FindViewById<AppCompatButton>(Resource.Id.buttonReturn);
            var buttonSecond = view.FindViewById<AppCompatButton>(Resource.Id.buttonSecond);
            var imgBtnEdit = view.FindViewById<AppCompatButton>(Resource.Id.imgbtnEdit);

            // Click handlers read the action property at tap time, so assigning a new action later
            // changes the behaviour but not the label set here.
            if (FirstAction != null)
            {
                buttonReturn.Text = FirstAction.Value.text;
                buttonReturn.Click += (s, e) =>
                { FirstAction.Value.action(); };
            }
            else
            {
                SetDefaultReturn();
                buttonReturn.Click += (s, e) =>
                { FirstAction.Value.action(); };
            }
            if (SecondaryAction != null)
            {
                buttonSecond.Text = SecondaryAction.Value.text;
                buttonSecond.Click += (s, e) =>
                { SecondaryAction.Value.action(); };
            }
            else
            {
                buttonSecond.Visibility = ViewStates.Gone;
            }
            
            if (EditAction != null)
            {
                imgBtnEdit.Visibility = ViewStates.Visible;
                imgBtnEdit.Click += (s, e) =>
                { EditAction.Value.action(); };
            }
            else 
            {
                imgBtnEdit.Visibility = ViewStates.Gone;
            }
            
            // A null title hides the title view; an empty string still shows it, blank.
            if (TitleTxt == null)
            {
                Title.Visibility = ViewStates.Gone;
            }
            else
            {
                Title.Text = TitleTxt;
            }

            if (HideCntrlButtons == true)
            {
                buttonReturn.Visibility = ViewStates.Gone;
                buttonSecond.Visibility = ViewStates.Gone;
                
            }

            FillLinearLayout();

            LinearLayout.Focusable = true;
            LinearLayout.FocusableInTouchMode = true;

            return view;
        }

        private void FillLinearLayout()
        {
            if (Data != null)
            {
                // Properties are handled in the order reflection returns them, and that order
                // becomes the on-screen order.
                foreach (var prop in Data.GetType().GetProperties())
                {
                    if (prop.PropertyType == typeof(InfoField))
                    {
                        HandleInfoField(prop, Data);
                    }
                    else if (prop.PropertyType == typeof(AutoCompleteInfoField))
                    {
                        // This exact-type check sits before the IsAssignableFrom branch so
                        // AutoCompleteInfoField reaches its own handler with the suggestion
                        // adapter, even though the code also passes it wherever an InfoField is
                        // expected.
                        HandleAutoCompleteInfoField(prop, Data);
                    }
                    else if (typeof(InfoField).IsAssignableFrom(prop.PropertyType))
                    {
                        HandleInfoField(prop, Data);
                    }
                    else if (typeof(InfoSection).IsAssignableFrom(prop.PropertyType))
                    {
                        // Sections are not expanded inline; each one becomes a heading that opens
                        // its own dialog.
                        HandleSectionField(prop, Data);
                    }
                }
            }
        }
        /// <summary>
        /// Draws the section name as a large, clickable heading in the secondary dark colour.
        /// Tapping it opens a nested InfoDataFragment with the section as Data, so the section's
        /// own fields and sections are laid out by the same reflection one dialog level deeper.
        /// </summary>
        private void HandleSectionField(PropertyInfo p, T data)
        {
            var val = p.GetValue(data);

            var section = (InfoSection)val;

            TextView sectionTv = new TextView(this.Activity);
            sectionTv.Text = section.SectionName;
            sectionTv.TextSize = 24;

            Android.Graphics.Color secColor = new Android.Graphics.Color(ContextCompat.GetColor(this.Activity, Resource.Color.secondaryDarkColor));
            sectionTv.SetTextColor(secColor); 
            sectionTv.SetPadding(0, 2, 0, 2);
            sectionTv.Gravity = GravityFlags.Left;

            sectionTv.Click += (object sender, EventArgs e) =>
            {
                
                // The nested dialog is an InfoDataFragment<InfoSection>, so it records itself in
                // that closed type's own static CurrentInfoDataFragment, which is separate from
                // the one for T unless T is InfoSection.
                var sectionInfoFragment = new InfoDataFragment<InfoSection>() {TitleTxt = section.SectionName, Data = section};
                sectionInfoFragment.SetDefaultReturn();
                var transaction = this.Activity.SupportFragmentManager.BeginTransaction();
                sectionInfoFragment.Show(transaction, "InfoDataFragment");
            };

            var layoutParams = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, LinearLayout.LayoutParams.WrapContent);
            layoutParams.SetMargins(10, 5, 10, 15);
            LinearLayout.AddView(sectionTv, layoutParams);
        }

        private void HandleAutoCompleteInfoField(PropertyInfo p, object data)
        {
            // Follows the same layout as HandleInfoField, except that editable values get an
            // AutoCompleteTextView filled with the field's Suggestions.
            var acInfoFld = (AutoCompleteInfoField)p.GetValue(data);
            
            TextView tv = new TextView(this.Activity);
            tv.Text = acInfoFld.Name;
            View valueView = null;
            if (acInfoFld.Editable)
            {
                valueView = ConstructAutoCompleteEditViewLayout(p, acInfoFld);
            }
            else
            {
                TextView tvVal = new TextView(this.Activity);
                tvVal.TextSize = 24;
                tvVal.BreakStrategy = BreakStrategy.Simple;
                tvVal.Text = acInfoFld.Value;

                // With no unit the bare TextView is used; otherwise it is wrapped in a value/unit
                // row.
                if (acInfoFld.Unit == null)
                {
                    valueView = tvVal;
                }
                else
                {
                    valueView = ConstructValueUnitViewLayout(tvVal, acInfoFld);
                }
            }

            // The field keeps a reference to the outer view built here; for editable text this is
            // the row container, not the inner text box.
            acInfoFld.View = valueView;

            LinearLayout.AddView(tv);
            LinearLayout.AddView(valueView);
        }
        /// <summary>
        /// Adds two children per field: a plain label TextView with the field name, then the value
        /// view.
        /// </summary>
        private void HandleInfoField(PropertyInfo p, object data)
        {
            var infoFld = (InfoField)p.GetValue(data);

            TextView tv = new TextView(this.Activity);
            tv.Text = infoFld.Name;
            View valueView = null;
            if (infoFld.Editable)
            {
                valueView = ConstructEditViewLayout(p, infoFld);
            }
            else
            {
                TextView tvVal = new TextView(this.Activity);
                tvVal.TextSize = 24;
                tvVal.BreakStrategy = BreakStrategy.Simple;
                tvVal.Text = infoFld.Value;

                if (infoFld.Unit == null)
                {
                    valueView = tvVal;
                }
                else
                {
                    valueView = ConstructValueUnitViewLayout(tvVal, infoFld);
                }
            }

            infoFld.View = valueView;
                        
            LinearLayout.AddView(tv);
            LinearLayout.AddView(valueView);
        }

        /// <summary>
        /// Places the value and the unit side by side; width 0 with weights 0.8 and 0.2 splits the
        /// row width 80/20 between them.
        /// </summary>
        private View ConstructValueUnitViewLayout(TextView tvVal, InfoField infoFld)
        {
            var lstView = new LinearLayout(this.Activity);

            lstView.Orientation = Orientation.Horizontal;

            var tvValLayout = new LinearLayout.LayoutParams(0, LinearLayout.LayoutParams.WrapContent, 0.8f);
            lstView.AddView(tvVal, tvValLayout);

            var tvUnit = new TextView(this.Activity);
            tvUnit.Text = infoFld.Unit;
            var tvUnitLayout = new LinearLayout.LayoutParams(0, LinearLayout.LayoutParams.WrapContent, 0.2f); 
            lstView.AddView(tvUnit, tvUnitLayout);

            return lstView;
        }

        private View ConstructAutoCompleteEditViewLayout(PropertyInfo p, AutoCompleteInfoField acInfoFld)
        {
            bool isSelection = false;
            View editView = null;
            LinearLayout.LayoutParams LLayoutParams = null;

            if (p.PropertyType.IsGenericType &&
                p.PropertyType.GetGenericTypeDefinition() == typeof(Selection<>))
            {
                isSelection = true;
            }            

            var lstView = new LinearLayout(this.Activity);
            lstView.Orientation = Orientation.Horizontal;

            editView = new AutoCompleteTextView(this.Activity);
            var etVal = (EditText)editView;
            etVal.TextSize = 24;
            etVal.BreakStrategy = BreakStrategy.Simple;
            etVal.Text = acInfoFld.Value;
            // The hint appears only when Value is null; an empty string gets no hint.
            if (acInfoFld.Value == null)
            {
                etVal.Hint = acInfoFld.Name;
            }

            // For selection fields, both a tap and gaining focus call ClickAction, so moving focus
            // into the field also opens the selection.
            if (isSelection)
            {
                etVal.Click += (s, e) =>
                {
                    acInfoFld.ClickAction((EditText)s);
                };

                etVal.FocusChange += (s, fcea) =>
                {
                    if (((EditText)s).IsFocused)
                    {
                        acInfoFld.ClickAction((EditText)s);
                    }
                };
            };

            ((AutoCompleteTextView)etVal).Adapter = new ArrayAdapter(this.Activity, Android.Resource.Layout.SimpleListItem1, acInfoFld.Suggestions);

            // Look after possible need for format:
            if (acInfoFld.PhoneFormat == true)
            {
                // PhoneFormat wins when both format flags are set; with neither flag, the default
                // text input type stays.
                etVal.InputType = Android.Text.InputTypes.ClassPhone | Android.Text.InputTypes.NumberFlagDecimal;
            }
            else if (acInfoFld.NumberFormat == true)
            {
                etVal.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;
            }

            LLayoutParams = new LinearLayout.LayoutParams(0, LinearLayout.LayoutParams.WrapContent, 0.8f);

            lstView.AddView(editView, LLayoutParams);

            // Binding happens after the initial text is assigned, so filling the box from Value
            // does not trigger a write-back.
            BindChangesToDataObject(editView, acInfoFld);

            // The unit view is added even when Unit is null, which leaves an empty 20% column.
            var tvUnit = new TextView(this.Activity);
            tvUnit.Text = acInfoFld.Unit;
            var tvUnitLayout = new LinearLayout.LayoutParams(0, LinearLayout.LayoutParams.WrapContent, 0.2f);
            lstView.AddView(tvUnit, tvUnitLayout);

            return lstView;
        }

        private View ConstructEditViewLayout(PropertyInfo p, InfoField infoFld)
        {
            bool isSelection = false;

            if (p.PropertyType.IsGenericType &&
                p.PropertyType.GetGenericTypeDefinition() == typeof(Selection<>))
            {
                isSelection = true;
            }
            else if (p.PropertyType == typeof(CheckField))
            {                
                // A CheckField returns a bare CheckBox with no value row or unit column. Its
                // Checked state is copied in once and then written back on every change, so the
                // early return skips the text binding below.
                var checker = CreateCheckView(p, infoFld);
                var cbox = (CheckBox)checker;
                var checkFld = (CheckField)infoFld;
                cbox.Checked = checkFld.Checked;
                cbox.CheckedChange += (s, e) =>
                {
                    checkFld.Checked = cbox.Checked;
                };
                return checker;
            }
            
            View editView = null;
            LinearLayout.LayoutParams LLayoutParams = null;

            var lstView = new LinearLayout(this.Activity);
            lstView.Orientation = Orientation.Horizontal;       
            
            editView = new EditText(this.Activity);
            var etVal = (EditText)editView;
            etVal.TextSize = 24;
            etVal.BreakStrategy = BreakStrategy.Simple;
            etVal.Text = infoFld.Value;
            if (infoFld.Value == null)
            {
                etVal.Hint = infoFld.Name;
            }
            if (isSelection == true)
            {
                etVal.Click += (s, e) =>
                {
                    infoFld.ClickAction((EditText)s);
                };
                
                etVal.FocusChange += (s, fcea) =>
                {
                    if (((EditText)s).IsFocused)
                    {
                        infoFld.ClickAction((EditText)s);
                    }
                };
            };

            // Look after possible need for format:
            if (infoFld.PhoneFormat == true)
            {
                etVal.InputType = Android.Text.InputTypes.ClassPhone | Android.Text.InputTypes.NumberFlagDecimal;
            }
            else if (infoFld.NumberFormat == true)
            {
                etVal.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal;
            }

            LLayoutParams = new LinearLayout.LayoutParams(0, LinearLayout.LayoutParams.WrapContent, 0.8f);
            
            lstView.AddView(editView, LLayoutParams);

            BindChangesToDataObject(editView, infoFld);

            var tvUnit = new TextView(this.Activity);
            tvUnit.Text = infoFld.Unit;
            var tvUnitLayout = new LinearLayout.LayoutParams(0, LinearLayout.LayoutParams.WrapContent, 0.2f);
            lstView.AddView(tvUnit, tvUnitLayout);

            return lstView;
        }

        private void BindChangesToDataObject(View editView, InfoField infoFld)
        {
            if (editView is EditText)
            {
                ((EditText)editView).TextChanged += (s, e) =>
                {
                    // Each text change stores the full current text into Value, so Data mirrors
                    // what is on screen.
                    infoFld.Value = ((EditText)editView).Text;
                };
            }
        }

        private View CreateCheckView(PropertyInfo p, InfoField infoFld)
        {
            // The box has no text because the separate label above it shows the field name;
            // Enabled comes from the field.
            return new CheckBox(this.Activity) { Enabled = infoFld.Enabled, Text = "" };
        }

        
        /// <summary>
        /// As a static of a generic class, each closed type such as
        /// InfoDataFragment&lt;InfoSection&gt; has its own copy. It holds the instance of that type
        /// started most recently, and this class does not reset it when the dialog closes.
        /// </summary>
        public static DialogFragment? CurrentInfoDataFragment { get; set; }
        public bool HideCntrlButtons { get; }

        public override void OnStart()
        {
            base.OnStart();

            CurrentInfoDataFragment = this;
        }

        /// <summary>
        /// Dismisses the recorded instance on its activity's UI thread. Nothing happens if no
        /// instance is recorded, if it is detached or if its Activity is null. The inner lambda
        /// reads the static again when it runs, so it closes whichever instance is current at that
        /// moment.
        /// </summary>
        public static Action DefaultDismiss = () =>
        {
            try
            {
                if (CurrentInfoDataFragment != null && !CurrentInfoDataFragment.IsDetached)
                {
                    CurrentInfoDataFragment.Activity?.RunOnUiThread(() => 
                    { 
                        CurrentInfoDataFragment.Dismiss(); 
                    });
                }
            }
            catch (Exception)
            {
                // ignored, since Fragment might already be gone 
            }
        };
    }
}
