// Stand-in for the basic Android.Widget views and Toast.
using System;
using Android.Content;
using Android.StandIn;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
    public partial class TextView : View
    {
        /// <summary>
        /// Keeps TextView's text as a string and raises before, on and after change events from the
        /// Text setter. CompoundButton and RadioButton hook View's OnClicked so that PerformClick
        /// toggles or checks them, and a RadioButton then has its parent RadioGroup uncheck its
        /// siblings.
        /// </summary>
        string text = "";

        public TextView(Context context) : base(context)
        {
        }

        public TextView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        /// <summary>
        /// Change events fire only when the text differs, whereas Android calls its text watchers
        /// on every setText, even with the same text.
        /// </summary>
        public virtual string Text
        {
            get => text;
            set
            {
                var before = text;
                if (before != (value ?? ""))
                {
                    BeforeTextChanged?.Invoke(this, new Android.Text.TextChangedEventArgs(before));
                }
                text = value ?? "";
                if (before != text)
                {
                    TextChanged?.Invoke(this, new Android.Text.TextChangedEventArgs(text));
                    // AfterTextChanged carries a null Editable here, where Android passes the
                    // view's Editable.
                    AfterTextChanged?.Invoke(this, new Android.Text.AfterTextChangedEventArgs(null));
                }
            }
        }

        public object TextFormatted { get => Text; set => Text = value?.ToString(); }
        public string Hint { get; set; }
        public Android.Text.InputTypes InputType { get; set; }

        public event EventHandler<Android.Text.TextChangedEventArgs> TextChanged;
        public event EventHandler<Android.Text.AfterTextChangedEventArgs> AfterTextChanged;
        public event EventHandler<EditorActionEventArgs> EditorAction;
        public event EventHandler<KeyEventArgs> KeyPress;

        public void SetText(string t, BufferType type) => Text = t;
        public void SetText(int resId) => Text = Res.GetString(resId);
        public Android.Content.Res.ColorStateList TextColors { get; private set; } = Android.Content.Res.ColorStateList.ValueOf(Android.Graphics.Color.Black);

        public void SetTextColor(Android.Graphics.Color color) => TextColors = Android.Content.Res.ColorStateList.ValueOf(color);
        public void SetTextColor(Android.Content.Res.ColorStateList colors) => TextColors = colors;

        public void SetTypeface(Android.Graphics.Typeface tf, Android.Graphics.TypefaceStyle style)
        {
        }

        public void Append(string t) => Text += t;

        /// <summary>The enter key on this view: editor action first, then the key event.</summary>
        public void PressEnter()
        {
            if (EditorAction != null)
            {
                EditorAction.Invoke(this, new EditorActionEventArgs(Android.Views.InputMethods.ImeAction.Done, null, false));
            }
            else
            {
                KeyPress?.Invoke(this, new KeyEventArgs(true, Keycode.Enter, new KeyEvent(KeyEventActions.Down, Keycode.Enter)));
                KeyPress?.Invoke(this, new KeyEventArgs(true, Keycode.Enter, new KeyEvent(KeyEventActions.Up, Keycode.Enter)));
            }
        }

        public enum BufferType
        {
            Normal,
            Spannable,
            Editable
        }

        public partial class EditorActionEventArgs : EventArgs
        {
            public EditorActionEventArgs(Android.Views.InputMethods.ImeAction actionId, KeyEvent e, bool handled)
            {
                ActionId = actionId;
                Event = e;
                Handled = handled;
            }

            public Android.Views.InputMethods.ImeAction ActionId { get; }
            public KeyEvent Event { get; }
            public bool Handled { get; set; }
        }

        public override string Describe() => Text;
    }

    public partial class EditText : TextView
    {
        public EditText(Context context) : base(context)
        {
        }

        public EditText(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public void SetSelection(int index)
        {
        }

        public override string Describe() => Text.Length > 0 ? Text : (Hint != null ? "(" + Hint + ")" : "");
    }

    public partial class AutoCompleteTextView : EditText
    {
        public AutoCompleteTextView(Context context) : base(context)
        {
        }

        public AutoCompleteTextView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }

    public partial class Button : TextView
    {
        public Button(Context context) : base(context)
        {
        }

        public Button(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }

    public partial class CompoundButton : Button
    {
        bool isChecked;

        public CompoundButton(Context context) : base(context)
        {
        }

        public CompoundButton(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public bool Checked
        {
            get => isChecked;
            set
            {
                if (isChecked != value)
                {
                    isChecked = value;
                    CheckedChange?.Invoke(this, new CheckedChangeEventArgs(this, value));
                }
            }
        }

        public event EventHandler<CheckedChangeEventArgs> CheckedChange;

        public void Toggle() => Checked = !Checked;

        internal override void OnClicked() => Toggle();

        public partial class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(CompoundButton buttonView, bool isChecked)
            {
                ButtonView = buttonView;
                IsChecked = isChecked;
            }

            public CompoundButton ButtonView { get; }
            public bool IsChecked { get; }
        }

        public override string Describe() => (Checked ? "[x] " : "[ ] ") + Text;
    }

    public partial class CheckBox : CompoundButton
    {
        public CheckBox(Context context) : base(context)
        {
        }

        public CheckBox(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }

    public partial class RadioButton : CompoundButton
    {
        public RadioButton(Context context) : base(context)
        {
        }

        public RadioButton(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        /// <summary>
        /// Siblings are unchecked and CheckedRadioButtonId is updated only through a click here.
        /// Setting Checked in code does neither, unlike with Android's RadioGroup.
        /// </summary>
        internal override void OnClicked()
        {
            Checked = true;
            if (Parent is RadioGroup g)
            {
                g.Select(this);
            }
        }
    }

    public partial class Switch : CompoundButton
    {
        public Switch(Context context) : base(context)
        {
        }

        public Switch(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }

    public partial class ImageView : View
    {
        public ImageView(Context context) : base(context)
        {
        }

        public ImageView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public Android.Graphics.Bitmap Bitmap { get; private set; }

        public void SetImageBitmap(Android.Graphics.Bitmap bm) => Bitmap = bm;

        public override string Describe() => Bitmap != null ? $"image {Bitmap.Width}x{Bitmap.Height}" : "";
    }

    public partial class ImageButton : ImageView
    {
        public ImageButton(Context context) : base(context)
        {
        }

        public ImageButton(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }

    public partial class ProgressBar : View
    {
        public ProgressBar(Context context) : base(context)
        {
        }

        public ProgressBar(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        /// <summary>
        /// Progress is not clamped to the range 0 to Max here, whereas Android's setProgress clamps
        /// it.
        /// </summary>
        public int Progress { get; set; }
        public int Max { get; set; } = 100;
    }

    public partial class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context)
        {
        }

        public LinearLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public Orientation Orientation { get; set; }

        public new partial class LayoutParams : ViewGroup.MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height)
            {
            }
        }
    }

    public enum Orientation
    {
        Horizontal,
        Vertical
    }

    public partial class RadioGroup : LinearLayout
    {
        public RadioGroup(Context context) : base(context)
        {
        }

        public RadioGroup(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public int CheckedRadioButtonId { get; private set; } = -1;

        public event EventHandler<CheckedChangeEventArgs> CheckedChange;

        internal void Select(RadioButton b)
        {
            foreach (var c in Children)
            {
                if (c is RadioButton r && r != b)
                {
                    r.Checked = false;
                }
            }
            CheckedRadioButtonId = b.Id;
            CheckedChange?.Invoke(this, new CheckedChangeEventArgs(b.Id));
        }

        public partial class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(int checkedId)
            {
                CheckedId = checkedId;
            }

            public int CheckedId { get; }
        }
    }

    public partial class FrameLayout : ViewGroup
    {
        public FrameLayout(Context context) : base(context)
        {
        }

        public FrameLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }

    public partial class RelativeLayout : ViewGroup
    {
        public RelativeLayout(Context context) : base(context)
        {
        }

        public RelativeLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }

    public partial class ScrollView : FrameLayout
    {
        public ScrollView(Context context) : base(context)
        {
        }

        public ScrollView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }

    public enum ToastLength
    {
        Short,
        Long
    }

    public partial class Toast : Java.Lang.Object
    {
        string text;

        // Android's toast reads the context's resources, so a null context throws.
        public static Toast MakeText(Context context, string text, ToastLength duration) => context == null ? throw new Java.Lang.NullPointerException() : new Toast { text = text };
        public static Toast MakeText(Context context, int resId, ToastLength duration) => context == null ? throw new Java.Lang.NullPointerException() : new Toast { text = Res.GetString(resId) };

        public void Show() => Device.Emit("toast: " + text);
    }
}

namespace Android.Views
{
    public enum Keycode
    {
        Back = 4,
        Enter = 66
    }

    public enum KeyEventActions
    {
        Down,
        Up
    }

    [Flags]
    public enum GravityFlags
    {
        NoGravity = 0,
        Left = 3,
        Right = 5,
        CenterVertical = 16,
        Center = 17,
        Top = 48,
        Bottom = 80
    }

    public enum FocusSearchDirection
    {
        Up = 33,
        Down = 130
    }

    public partial class KeyEvent : Java.Lang.Object
    {
        public KeyEvent(KeyEventActions action, Keycode code)
        {
            Action = action;
            KeyCode = code;
        }

        public KeyEventActions Action { get; }
        public Keycode KeyCode { get; }
    }

    public partial class KeyEventArgs : EventArgs
    {
        public KeyEventArgs(bool handled, Keycode keyCode, KeyEvent e)
        {
            Handled = handled;
            KeyCode = keyCode;
            Event = e;
        }

        public bool Handled { get; set; }
        public Keycode KeyCode { get; }
        public KeyEvent Event { get; }
    }
}

namespace Android.Views.InputMethods
{
    public enum ImeAction
    {
        None = 1,
        Go = 2,
        Search = 3,
        Send = 4,
        Next = 5,
        Done = 6
    }
}

namespace Android.Text
{
    [Flags]
    public enum InputTypes
    {
        ClassText = 1,
        ClassNumber = 2,
        ClassPhone = 3,
        NumberFlagDecimal = 8192,
        TextVariationPassword = 128
    }

    public partial class TextChangedEventArgs : EventArgs
    {
        public TextChangedEventArgs(string text)
        {
            Text = text;
        }

        public System.Collections.Generic.IEnumerable<char> Text { get; }
    }

    public partial class AfterTextChangedEventArgs : EventArgs
    {
        public AfterTextChangedEventArgs(object editable)
        {
            Editable = editable;
        }

        public object Editable { get; }
    }
}

namespace AndroidX.AppCompat.Widget
{
    public partial class AppCompatButton : Android.Widget.Button
    {
        public AppCompatButton(Android.Content.Context context) : base(context)
        {
        }

        public AppCompatButton(Android.Content.Context context, Android.Util.IAttributeSet attrs) : base(context, attrs)
        {
        }
    }
}
