using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace CalvaTo
{
    /// <summary>
    /// A question in a dialog with one button for each named action; a button closes the dialog
    /// and runs its action. Back runs the cancellation handler, and the dialog closes unless the
    /// handler returns true.
    /// </summary>
    public class QuestionFragment : AndroidX.Fragment.App.DialogFragment, IDialogInterfaceOnKeyListener
    {
        protected string mTitle;
        protected string mQuestion;
        protected Dictionary<string, Action> mNamedActions;
        protected bool mSetBackBtnHandled;
        protected Func<bool> mActionAfterCancellation;

        public static QuestionFragment Current { get; set; }

        /// <summary>
        /// Buttons as wide as the dialog.
        /// </summary>
        public bool StretchedButtons { get; set; }

        /// <summary>
        /// Left, top, right and bottom margins of each button, when set.
        /// </summary>
        public (int, int, int, int)? AlternativeButtonMargin { get; set; }

        public QuestionFragment(string title, string message, Dictionary<string, Action> relevantOptions, Func<bool> actionAfterCancellation = null, bool setBackBtnHandled = false)
        {
            mTitle = title;
            mQuestion = message;
            mNamedActions = relevantOptions;
            mActionAfterCancellation = actionAfterCancellation;
            mSetBackBtnHandled = setBackBtnHandled;
            Cancelable = false;
            Current = this;
        }

        /// <summary>
        /// Title, question and button labels as string resources of the activity.
        /// </summary>
        public QuestionFragment(Activity activity, int? titleId, int? questionId, Dictionary<int, Action> namedIdActions, Func<bool> actionAfterCancellation = null, bool setBackBtnHandled = false)
            : this(titleId == null ? null : activity.GetString((int)titleId),
                   questionId == null ? null : activity.GetString((int)questionId),
                   namedIdActions.ToDictionary(kvp => activity.GetString(kvp.Key), kvp => kvp.Value),
                   actionAfterCancellation, setBackBtnHandled)
        {
        }

        public static QuestionFragment From(string title, string question, params (string, Action)[] namedActions)
        {
            var dict = new Dictionary<string, Action>();
            foreach (var action in namedActions)
            {
                dict.Add(action.Item1, action.Item2);
            }
            return new QuestionFragment(title, question, dict);
        }

        /// <summary>
        /// Asks at once on the activity's UI thread.
        /// </summary>
        public static void AskQ(string title, string question, Dictionary<string, Action> namedActions, Activity activity)
        {
            activity.RunOnUiThread(() =>
            {
                var qf = new QuestionFragment(title, question, namedActions);
                qf.Show(((AndroidX.Fragment.App.FragmentActivity)activity).SupportFragmentManager, "questionFragment");
            });
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            Dialog?.SetTitle(mTitle);
            Dialog?.SetOnKeyListener(this);
            var view = inflater.Inflate(Resource.Layout.fragment_question, container, false);
            var question = view.FindViewById<TextView>(Resource.Id.question);
            question.Text = mQuestion;
            InitChoiceButtons(view);
            return view;
        }

        /// <summary>
        /// One button a named action, at the end of the view, in the order given.
        /// </summary>
        protected void InitChoiceButtons(View view)
        {
            var layout = (ViewGroup)view;
            foreach (var kvp in mNamedActions)
            {
                var button = new Button(Activity) { Text = kvp.Key };
                var lp = new LinearLayout.LayoutParams(StretchedButtons ? ViewGroup.LayoutParams.MatchParent : ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
                if (AlternativeButtonMargin is (int, int, int, int) m)
                {
                    lp.SetMargins(m.Item1, m.Item2, m.Item3, m.Item4);
                }
                button.Click += (s, e) =>
                {
                    Dismiss();
                    kvp.Value?.Invoke();
                };
                layout.AddView(button, lp);
            }
        }

        public bool OnKey(IDialogInterface dialog, Keycode keyCode, KeyEvent e)
        {
            if (keyCode != Keycode.Back)
            {
                return false;
            }
            if (e.Action == KeyEventActions.Up)
            {
                bool keepOpen = mActionAfterCancellation?.Invoke() ?? false;
                if (!keepOpen)
                {
                    Dismiss();
                }
            }
            return true;
        }
    }
}
