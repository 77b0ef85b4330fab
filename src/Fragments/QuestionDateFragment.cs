/*
 * A question dialog that adds a date-time field. Tapping the field opens a date picker and then a
 * time picker, and the combined value is written back into the field. Both constructors pass their
 * arguments to QuestionFragment and set the title, question, actions, back handler and Current
 * again. The resource-id constructor first turns the ids into strings through the activity. The
 * picked values live in static properties, so the latest selection can be read without an
 * instance.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using CalvaTo.utils;

namespace CalvaTo.Fragments;

class QuestionDateFragment : QuestionFragment
{
    public EditText DateTimeEdit { get; set; }
    public Func<bool> BackButtonHandler { get; }
    public int LayoutId { get; internal set; } = Resource.Layout.fragment_question_datetime;

    public QuestionDateFragment(string title, string question, Dictionary<string, Action> namedActions, Func<bool> BackButtonHandler = null, bool setBackBtnHandled=false)
    :base(title, question, namedActions, BackButtonHandler, setBackBtnHandled)
    {
        this.mTitle = title;
        this.mQuestion = question;
        this.mNamedActions = namedActions;
        this.BackButtonHandler = BackButtonHandler;
        Current = this;
        this.mSetBackBtnHandled = setBackBtnHandled;
    }

    public QuestionDateFragment(Activity activity, int? titleId, int? questionId, Dictionary<int, Action> namedIdActions, Func<bool> BackButtonHandler = null, bool setBackBtnHandled=false)
    :base(activity, titleId, questionId, namedIdActions, BackButtonHandler, setBackBtnHandled)
    {
        if (titleId != null)
        {
            mTitle = activity.GetString((int)titleId);
        }
        if (questionId != null)
        {
            mQuestion = activity.GetString((int)questionId);
        }

        // Each int key is a string resource id and becomes the button label. Two ids that resolve
        // to the same text make ToDictionary throw.
        Dictionary<string, Action> newNamedActions = namedIdActions.ToDictionary(kvp => activity.GetString(kvp.Key), kvp => kvp.Value);
        mNamedActions = newNamedActions;

        this.BackButtonHandler = BackButtonHandler;
        Current = this;
        this.mSetBackBtnHandled = setBackBtnHandled;
    }



    public static QuestionDateFragment From(string title, string question, params (string, Action)[] namedActions)
    {
        Dictionary<string, Action> dict = new Dictionary<string, Action>();
        foreach (var action in namedActions)
        {
            // Dictionary.Add throws if two actions share a label.
            dict.Add(action.Item1, action.Item2);
        }
        return new QuestionDateFragment(title, question, dict, null);
    }

    public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
    {
        base.OnCreateView(inflater, container, savedInstanceState);
        View view = null;
        view = inflater.Inflate(LayoutId, container, false);
        DateTimeEdit = view.FindViewById<EditText>(Resource.Id.datetime);



        // Each time the view is created, the selection is reset to the current time, which
        // discards any earlier pick.
        SelectedDT = DateTime.Now;
        DateTimeEdit.Text = Utils.DateTime2String2(SelectedDT);
        DateTimeEdit.Click += DateTimeEdit_Click;


        InitChoiceButtons(view);

        // The fragment passes itself as the dialog's key listener, so it must implement that
        // listener interface through QuestionFragment.
        Dialog.SetOnKeyListener(this);

        return view;
    }

    public static DatePickerDialog.DateSetEventArgs DateSetEventArgs { get; set; }
    public static TimePickerDialog.TimeSetEventArgs TimeSetEventArgs { get; set; }
    public static DateTime SelectedDT { get; private set; }

    private void DateTimeEdit_Click(object sender, EventArgs e)
    {
        var datePicker = new DatePickerDialog(Activity, (s, ea) =>
        {
            DateSetEventArgs = ea;
            var timePicker = new TimePickerDialog(Activity, (b, c) =>
            {
                TimeSetEventArgs = c;
                // Android date pickers use zero-based months. So +1 is added here and 1 is
                // subtracted when opening the picker: choosing March reports Month 2, which is
                // stored as 3. Seconds are always zero.
                SelectedDT = new DateTime(DateSetEventArgs.Year, DateSetEventArgs.Month + 1, DateSetEventArgs.DayOfMonth, TimeSetEventArgs.HourOfDay, TimeSetEventArgs.Minute, 0);
                DateTimeEdit.Text = Utils.DateTime2String2(SelectedDT);
            }, SelectedDT.Hour, SelectedDT.Minute, true);
            timePicker.Show();
        }, SelectedDT.Year, SelectedDT.Month - 1, SelectedDT.Day);
        datePicker.Show();
    }
}
