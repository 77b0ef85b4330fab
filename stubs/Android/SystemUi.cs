// Stand-in for the system UI around the app: Material's Snackbar, notifications, the date and time
// picker dialogs, local broadcasts (AndroidX.LocalBroadcastManager) and started services. What the
// user would see comes out as a line of the host's output.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.StandIn;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Google.Android.Material.Snackbar
{
    public partial class Snackbar : Java.Lang.Object
    {
        public const int LengthIndefinite = -2;
        public const int LengthShort = -1;
        public const int LengthLong = 0;

        View view;
        string text;
        int duration;
        string actionText;
        Action<View> action;

        /// <summary>The snackbar on screen now, or null.</summary>
        public static Snackbar Current { get; private set; }

        public string ActionText => actionText;

        public static Snackbar Make(View view, string text, int duration) => new Snackbar { view = view, text = text, duration = duration };

        public static Snackbar Make(View view, int resId, int duration) => Make(view, Res.GetString(resId), duration);

        public Snackbar SetAction(string text, Action<View> listener)
        {
            actionText = text;
            action = listener;
            return this;
        }

        public Snackbar SetAction(int resId, Action<View> listener) => SetAction(Res.GetString(resId), listener);

        public void Show()
        {
            // Nothing is drawn: showing only prints a line and makes this the Current snackbar,
            // replacing any earlier one without dismissing it, and the timed dismiss runs on the
            // virtual clock.
            Current = this;
            Device.Emit("snackbar: " + text + (actionText != null ? " [" + actionText + "]" : ""));
            if (duration != LengthIndefinite)
            {
                Device.Post(Dismiss, duration == LengthShort ? 1500 : duration == LengthLong ? 2750 : duration);
            }
        }

        public void Dismiss()
        {
            if (Current == this)
            {
                Current = null;
            }
        }

        /// <summary>The user taps the action: the snackbar goes and the action runs.</summary>
        public void PerformAction()
        {
            Dismiss();
            action?.Invoke(view);
        }
    }
}

namespace Android.App
{
    [Flags]
    public enum NotificationDefaults
    {
        Sound = 1,
        Vibrate = 2,
        Lights = 4
    }

    public enum NotificationImportance
    {
        Default = 3
    }

    public enum NotificationVisibility
    {
        Private = 0,
        Public = 1
    }

    public partial class Notification : Java.Lang.Object
    {
        internal string Title { get; set; }
        internal string Text { get; set; }

        public partial class Builder : Java.Lang.Object
        {
            readonly Notification n = new Notification();

            public Builder(Context context)
            {
            }

            public Builder(Context context, string channelId)
            {
            }

            public Builder SetContentTitle(string title)
            {
                n.Title = title;
                return this;
            }

            public Builder SetContentText(string text)
            {
                n.Text = text;
                return this;
            }

            /// <summary>
            /// Auto-cancel, the small icon and the defaults are ignored here; only the title and
            /// text reach the built notification.
            /// </summary>
            public Builder SetAutoCancel(bool autoCancel) => this;
            public Builder SetSmallIcon(int icon) => this;
            public Builder SetDefaults(NotificationDefaults defaults) => this;

            public Notification Build() => new Notification { Title = n.Title, Text = n.Text };
        }
    }

    public partial class NotificationChannel : Java.Lang.Object
    {
        /// <summary>
        /// The channel's name and importance are dropped and its settings have no effect, and
        /// CreateNotificationChannel registers nothing.
        /// </summary>
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            Id = id;
        }

        public string Id { get; }
        public NotificationVisibility LockscreenVisibility { get; set; }

        public void EnableVibration(bool vibration)
        {
        }

        public void EnableLights(bool lights)
        {
        }
    }

    /// <summary>Each notification posted comes out as a line "notification: title / text".</summary>
    public partial class NotificationManager : Java.Lang.Object
    {
        public void CreateNotificationChannel(NotificationChannel channel)
        {
        }

        /// <summary>
        /// The id is ignored: posting again under the same id prints another line instead of
        /// updating the notification already shown, as Android would.
        /// </summary>
        public void Notify(int id, Notification notification) =>
            Device.Emit("notification: " + notification.Title + " / " + notification.Text);
    }

    /// <summary>Date picker: `pick yyyy-mm-dd` or its OK button sets the date.</summary>
    public partial class DatePickerDialog : AlertDialog
    {
        public DatePickerDialog(Context context, EventHandler<DateSetEventArgs> callBack, int year, int monthOfYear, int dayOfMonth) : base(context)
        {
            DatePicker = new DatePicker(context) { Year = year, Month = monthOfYear, DayOfMonth = dayOfMonth };
            Message = DatePicker.Date.ToString("yyyy-MM-dd");
            // The button texts are fixed strings here, where Android takes them from the system's
            // localized resources.
            SetButton((int)DialogButtonType.Negative, "Peruuta", null);
            SetButton((int)DialogButtonType.Positive, "OK", (s, e) =>
                callBack?.Invoke(this, new DateSetEventArgs(DatePicker, DatePicker.Year, DatePicker.Month, DatePicker.DayOfMonth)));
        }

        public DatePicker DatePicker { get; }

        /// <summary>The user picks a day the picker offers and presses OK.</summary>
        public void Pick(DateTime date)
        {
            var epoch = new DateTime(1970, 1, 1);
            if ((date.Date.AddDays(1) - epoch).TotalMilliseconds <= DatePicker.MinDate || (date.Date - epoch).TotalMilliseconds > DatePicker.MaxDate)
            {
                throw new ArgumentException("the picker does not offer " + date.ToString("yyyy-MM-dd"));
            }
            DatePicker.Year = date.Year;
            DatePicker.Month = date.Month - 1;
            DatePicker.DayOfMonth = date.Day;
            Message = date.ToString("yyyy-MM-dd");
            Click(DialogButtonType.Positive);
        }

        public partial class DateSetEventArgs : EventArgs
        {
            public DateSetEventArgs(DatePicker view, int year, int monthOfYear, int dayOfMonth)
            {
                View = view;
                Year = year;
                Month = monthOfYear;
                DayOfMonth = dayOfMonth;
            }

            public DatePicker View { get; }
            public int Year { get; }
            /// <summary>Zero-based, as on Android.</summary>
            public int Month { get; }
            public int DayOfMonth { get; }
            public DateTime Date => new DateTime(Year, Month + 1, DayOfMonth);
        }
    }

    /// <summary>Time picker: `pick hh:mm` or its OK button sets the time.</summary>
    public partial class TimePickerDialog : AlertDialog
    {
        int hour;
        int minute;

        public TimePickerDialog(Context context, EventHandler<TimeSetEventArgs> callBack, int hourOfDay, int minute, bool is24HourView) : base(context)
        {
            hour = hourOfDay;
            this.minute = minute;
            // is24HourView is ignored: the time always shows in 24-hour hh:mm form.
            Message = $"{hour:00}:{minute:00}";
            SetButton((int)DialogButtonType.Negative, "Peruuta", null);
            SetButton((int)DialogButtonType.Positive, "OK", (s, e) => callBack?.Invoke(this, new TimeSetEventArgs(hour, this.minute)));
        }

        public void Pick(int hourOfDay, int minute)
        {
            hour = hourOfDay;
            this.minute = minute;
            Message = $"{hour:00}:{minute:00}";
            Click(DialogButtonType.Positive);
        }

        public partial class TimeSetEventArgs : EventArgs
        {
            public TimeSetEventArgs(int hourOfDay, int minute)
            {
                HourOfDay = hourOfDay;
                Minute = minute;
            }

            public int HourOfDay { get; }
            public int Minute { get; }
        }
    }

    /// <summary>
    /// A started service: made and given OnCreate on its first start, then OnStartCommand for each
    /// start, all on the main looper.
    /// </summary>
    public abstract partial class Service : ContextWrapper
    {
        static readonly Dictionary<Type, Service> running = new Dictionary<Type, Service>();
        int lastStartId;

        public abstract Android.OS.IBinder OnBind(Intent intent);

        public virtual void OnCreate()
        {
        }

        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId) => StartCommandResult.Sticky;

        public virtual void OnDestroy()
        {
        }

        public void StopSelf() => Stop(GetType());

        public void StopSelf(int startId)
        {
            if (startId == lastStartId)
            {
                StopSelf();
            }
        }

        internal static void Start(Intent intent)
        {
            Device.Emit("service: " + intent.Component.Name);
            Device.Post(() =>
            {
                if (!running.TryGetValue(intent.Component, out var s))
                {
                    s = (Service)Activator.CreateInstance(intent.Component);
                    running[intent.Component] = s;
                    s.OnCreate();
                }
                s.OnStartCommand(intent, 0, ++s.lastStartId);
            });
        }

        internal static bool Stop(Type type)
        {
            Device.Post(() =>
            {
                if (running.Remove(type, out var s))
                {
                    s.OnDestroy();
                }
            });
            return running.ContainsKey(type);
        }
    }

    /// <summary>Handles each start's intent in turn on its own worker thread, then stops.</summary>
    public abstract partial class IntentService : Service
    {
        readonly Android.OS.HandlerThread worker;

        public IntentService(string name)
        {
            // The worker thread starts when the service object is made, where Android's
            // IntentService starts it in OnCreate.
            worker = new Android.OS.HandlerThread("IntentService[" + name + "]");
            worker.Start();
        }

        protected abstract void OnHandleIntent(Intent intent);

        public override Android.OS.IBinder OnBind(Intent intent) => null;

        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            worker.Enqueue(() =>
            {
                OnHandleIntent(intent);
                Device.Post(() => StopSelf(startId));
            });
            return StartCommandResult.NotSticky;
        }

        public override void OnDestroy() => worker.QuitSafely();
    }

    public enum StartCommandResult
    {
        Sticky = 1,
        NotSticky = 2
    }

    [Flags]
    public enum StartCommandFlags
    {
        Redelivery = 1,
        Retry = 2
    }
}

namespace Android.OS
{
    public interface IBinder
    {
    }
}

namespace Android.Widget
{
    public partial class DatePicker : FrameLayout
    {
        public DatePicker(Context context) : base(context)
        {
        }

        public DatePicker(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public int Year { get; internal set; }
        public int Month { get; internal set; }
        public int DayOfMonth { get; internal set; }
        /// <summary>
        /// With no limits set, this picker offers any date; Android's picker defaults to the years
        /// 1900 to 2100.
        /// </summary>
        public long MinDate { get; set; } = long.MinValue;
        public long MaxDate { get; set; } = long.MaxValue;
        internal DateTime Date => new DateTime(Year, Month + 1, DayOfMonth);
    }
}

namespace Android.Content
{
    public abstract partial class Context
    {
        public virtual ComponentName StartService(Intent service)
        {
            Service.Start(service);
            return new ComponentName(PackageName, service.Component.FullName);
        }
    }

    public partial class ComponentName : Java.Lang.Object
    {
        public ComponentName(string pkg, string cls)
        {
            PackageName = pkg;
            ClassName = cls;
        }

        public string PackageName { get; }
        public string ClassName { get; }

        public override string ToString() => PackageName + "/" + ClassName;
    }
}

namespace AndroidX.LocalBroadcastManager.Content
{
    /// <summary>Broadcasts inside the app: delivered on the main looper to the receivers whose filter has the action.</summary>
    public partial class LocalBroadcastManager : Java.Lang.Object
    {
        static readonly LocalBroadcastManager instance = new LocalBroadcastManager();
        readonly List<(BroadcastReceiver receiver, IntentFilter filter)> receivers = new List<(BroadcastReceiver, IntentFilter)>();

        public static LocalBroadcastManager GetInstance(Context context) => instance;

        public void RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            lock (receivers)
            {
                receivers.Add((receiver, filter));
            }
        }

        public void UnregisterReceiver(BroadcastReceiver receiver)
        {
            lock (receivers)
            {
                receivers.RemoveAll(r => r.receiver == receiver);
            }
        }

        public bool SendBroadcast(Intent intent)
        {
            List<BroadcastReceiver> to;
            lock (receivers)
            {
                // Receivers are matched on the action alone, whereas Android's IntentFilter
                // matching also checks the intent's categories, data and type.
                to = receivers.Where(r => r.filter.Actions.Contains(intent.Action)).Select(r => r.receiver).ToList();
            }
            if (to.Count == 0)
            {
                return false;
            }
            Device.Post(() =>
            {
                foreach (var r in to)
                {
                    bool still;
                    lock (receivers)
                    {
                        still = receivers.Any(x => x.receiver == r);
                    }
                    if (still)
                    {
                        r.OnReceive(Application.Context, intent);
                    }
                }
            });
            return true;
        }
    }
}
