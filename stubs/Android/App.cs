// Stand-in for Android.App: the application, activities with their lifecycle, dialogs.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.OS;
using Android.StandIn;
using Android.Views;
using Android.Widget;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
        public string Theme { get; set; }
        public bool NoHistory { get; set; }
        public Android.Content.PM.ScreenOrientation ScreenOrientation { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
        public Android.Content.PM.LaunchMode LaunchMode { get; set; }
        public bool Exported { get; set; }
        public string Name { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class ServiceAttribute : Attribute
    {
        public bool Exported { get; set; }
        public string Name { get; set; }
    }

    public enum Result
    {
        Canceled = 0,
        FirstUser = 1,
        Ok = -1
    }

    public partial class Application : ContextWrapper
    {
        public static Context Context { get; } = new Application();
    }

    public partial class Activity : ContextWrapper
    {
        Activity caller;
        int requestCode = -1;
        Result resultCode = Result.Canceled;
        Intent resultData;
        View content;
        Menu optionsMenu;

        public Intent Intent { get; set; }
        public bool IsFinishing { get; private set; }
        public bool IsDestroyed { get; private set; }
        public bool IsResumed { get; private set; }
        public virtual string Title { get; set; }
        public View ContentView => content;
        public Menu OptionsMenu => optionsMenu;
        public virtual LayoutInflater LayoutInflater => LayoutInflater.From(this);
        public virtual MenuInflater MenuInflater => new MenuInflater(this);
        public Window Window { get; } = new Window();
        public Activity Parent => null;
        public override Context ApplicationContext => Application.Context;

        /// <summary>Creates the activity an intent names and runs it up to resumed, like the OS does.</summary>
        public static void Launch(Intent intent, Activity caller, int requestCode)
        {
            if (intent.Component == null)
            {
                ExternalApps.Handle(intent, caller, requestCode);
                return;
            }
            Device.Post(() =>
            {
                var previous = Device.CurrentActivity;
                // Either flag finishes every activity in this stub; on Android CLEAR_TOP only
                // finishes the activities above an existing instance of the target, and CLEAR_TASK
                // needs NEW_TASK.
                if ((intent.Flags & (ActivityFlags.ClearTask | ActivityFlags.ClearTop)) != 0)
                {
                    foreach (var a in Device.Activities.ToList())
                    {
                        a.Finish();
                    }
                }
                var act = (Activity)Activator.CreateInstance(intent.Component);
                act.Intent = intent;
                act.caller = caller;
                act.requestCode = requestCode;
                act.Title = Res.Text(intent.Component.GetCustomAttributes(typeof(ActivityAttribute), false).OfType<ActivityAttribute>().FirstOrDefault()?.Label);
                // The covered activity is only paused here; on Android a full-screen activity that
                // starts on top of it also gets it stopped.
                if (previous != null && previous.IsResumed)
                {
                    previous.IsResumed = false;
                    previous.OnPause();
                }
                Device.Activities.Add(act);
                Device.Emit("activity: " + intent.Component.Name);
                act.OnCreate(null);
                if (act.IsFinishing)
                {
                    return;
                }
                act.OnStart();
                act.OnPostCreate(null);
                act.Resume();
            });
        }

        void Resume()
        {
            IsResumed = true;
            OnResume();
            OnPostResume();
            if (optionsMenu == null)
            {
                InvalidateOptionsMenu();
            }
        }

        public void InvalidateOptionsMenu()
        {
            optionsMenu = new Menu();
            OnCreatePanelMenu(0, optionsMenu);
            OnPrepareOptionsMenu(optionsMenu);
        }

        /// <summary>The activity's menu; a fragment activity adds its fragments' items.</summary>
        public virtual bool OnCreatePanelMenu(int featureId, IMenu menu) => OnCreateOptionsMenu(menu);

        /// <summary>A pick goes to the activity; a fragment activity then offers it to its fragments.</summary>
        public virtual bool OnMenuItemSelected(int featureId, IMenuItem item) => OnOptionsItemSelected(item);

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPostResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnStop()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
        }

        internal void DeliverResult(int code, Result result, Intent data) => OnActivityResult(code, result, data);

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults)
        {
        }

        public virtual bool OnCreateOptionsMenu(IMenu menu) => true;

        public virtual bool OnPrepareOptionsMenu(IMenu menu) => true;

        public virtual bool OnOptionsItemSelected(IMenuItem item) => false;

        public virtual void OnBackPressed() => Finish();

        public virtual void SetContentView(int layoutResID)
        {
            content = LayoutInflater.Inflate(layoutResID, null);
        }

        public virtual void SetContentView(View view)
        {
            content = view;
        }

        public T FindViewById<T>(int id) where T : View => content?.FindViewById<T>(id);
        public View FindViewById(int id) => content?.FindViewById(id);

        public void SetTitle(int resId) => Title = Res.GetString(resId);

        public override void StartActivity(Intent intent) => Launch(intent, this, -1);

        public override void StartActivity(Type type) => StartActivity(new Intent(this, type));

        public virtual void StartActivityForResult(Intent intent, int requestCode) => Launch(intent, this, requestCode);

        public void SetResult(Result resultCode) => SetResult(resultCode, null);

        public void SetResult(Result resultCode, Intent data)
        {
            this.resultCode = resultCode;
            resultData = data;
        }

        public virtual void Finish()
        {
            if (IsFinishing)
            {
                return;
            }
            IsFinishing = true;
            Device.Post(() =>
            {
                bool wasTop = Device.Activities.LastOrDefault() == this;
                if (IsResumed)
                {
                    IsResumed = false;
                    OnPause();
                }
                if (!IsStopped)
                {
                    OnStop();
                }
                OnDestroy();
                IsDestroyed = true;
                // The activity's dialogs go with its window.
                foreach (var d in Device.Dialogs.OfType<Dialog>().Where(d => d.Context == this).ToList())
                {
                    d.Dismiss();
                }
                Device.Activities.Remove(this);
                Device.Emit("finished: " + GetType().Name);
                if (caller != null && requestCode >= 0)
                {
                    caller.OnActivityResult(requestCode, resultCode, resultData);
                }
                var top = Device.CurrentActivity;
                if (wasTop && top != null && !top.IsResumed)
                {
                    top.Resume();
                }
            });
        }

        public void FinishAffinity()
        {
            foreach (var a in Device.Activities.ToList())
            {
                a.Finish();
            }
        }

        public void RunOnUiThread(Action action)
        {
            if (Device.IsMainThread)
            {
                action();
            }
            else
            {
                Device.Post(action);
            }
        }

        public void RunOnUiThread(Java.Lang.IRunnable r) => RunOnUiThread(r.Run);

        public void RequestPermissions(string[] permissions, int requestCode)
        {
            // Every permission is granted without asking, unlike Android, which shows the user a
            // prompt and may report denials.
            Device.Post(() => OnRequestPermissionsResult(requestCode, permissions,
                permissions.Select(_ => Android.Content.PM.Permission.Granted).ToArray()));
        }

        /// <summary>
        /// Always Granted in this stub; Android answers from the permissions actually granted to
        /// the app.
        /// </summary>
        public Android.Content.PM.Permission CheckSelfPermission(string permission) => Android.Content.PM.Permission.Granted;
    }

    public partial class Dialog : Java.Lang.Object, IDialogInterface
    {
        public Dialog(Context context)
        {
            Context = context;
        }

        public Context Context { get; }
        public bool IsShowing { get; private set; }
        public string Title { get; set; }
        public View ContentView { get; set; }
        public bool Cancelable { get; set; } = true;
        public event EventHandler DismissEvent;

        public void SetTitle(string title) => Title = title;
        public void SetContentView(View view) => ContentView = view;
        public void SetContentView(int layout) => ContentView = LayoutInflater.From(Context).Inflate(layout, null);
        public void SetCancelable(bool flag) => Cancelable = flag;

        public T FindViewById<T>(int id) where T : View => ContentView?.FindViewById<T>(id);

        public virtual void Show()
        {
            IsShowing = true;
            if (!Device.Dialogs.Contains(this))
            {
                Device.Dialogs.Add(this);
            }
            Device.Emit("dialog: " + Summary());
        }

        protected virtual string Summary() => Title ?? "";

        public virtual void Dismiss()
        {
            if (!IsShowing)
            {
                return;
            }
            IsShowing = false;
            Device.Dialogs.Remove(this);
            DismissEvent?.Invoke(this, EventArgs.Empty);
        }

        public void Cancel() => Dismiss();
        /// <summary>
        /// Hide dismisses and removes the dialog in this stub; on Android a hidden dialog is only
        /// made invisible and can be shown again.
        /// </summary>
        public void Hide() => Dismiss();
    }

    public partial class AlertDialog : Dialog
    {
        internal readonly Dictionary<DialogButtonType, (string text, EventHandler<DialogClickEventArgs> handler)> buttons =
            new Dictionary<DialogButtonType, (string, EventHandler<DialogClickEventArgs>)>();

        public AlertDialog(Context context) : base(context)
        {
        }

        public string Message { get; set; }
        public string[] Items { get; set; }
        public EventHandler<DialogClickEventArgs> ItemHandler { get; set; }

        public void SetMessage(string message) => Message = message;

        public void SetButton(int which, string text, EventHandler<DialogClickEventArgs> handler) =>
            buttons[(DialogButtonType)which] = (text, handler);

        public IReadOnlyList<(string text, Action click)> Buttons =>
            buttons.OrderBy(b => b.Key).Select(b => (b.Value.text, (Action)(() => Click(b.Key)))).ToList();

        public void Click(DialogButtonType which)
        {
            var h = buttons[which].handler;
            Dismiss();
            h?.Invoke(this, new DialogClickEventArgs((int)which));
        }

        public void ClickItem(int index)
        {
            Dismiss();
            ItemHandler?.Invoke(this, new DialogClickEventArgs(index));
        }

        protected override string Summary() =>
            string.Join(" / ", new[] { Title, Message }.Where(s => !string.IsNullOrEmpty(s)))
            + (Items != null ? " {" + string.Join(" | ", Items) + "}" : "")
            + " [" + string.Join("] [", buttons.OrderBy(b => b.Key).Select(b => b.Value.text)) + "]";

        public partial class Builder : Java.Lang.Object
        {
            protected readonly AlertDialog dialog;

            public Builder(Context context)
            {
                dialog = new AlertDialog(context);
            }

            /// <summary>
            /// The theme is ignored here, while Android styles the dialog with it.
            /// </summary>
            public Builder(Context context, int theme) : this(context)
            {
            }

            public Builder SetTitle(string title)
            {
                dialog.Title = title;
                return this;
            }

            public Builder SetTitle(int resId) => SetTitle(Res.GetString(resId));

            public Builder SetMessage(string message)
            {
                dialog.Message = message;
                return this;
            }

            public Builder SetMessage(int resId) => SetMessage(Res.GetString(resId));

            public Builder SetCancelable(bool cancelable)
            {
                dialog.Cancelable = cancelable;
                return this;
            }

            public Builder SetView(View view)
            {
                dialog.ContentView = view;
                return this;
            }

            public Builder SetView(int layout)
            {
                dialog.SetContentView(layout);
                return this;
            }

            /// <summary>
            /// The icon is ignored; Android shows it in the dialog's title.
            /// </summary>
            public Builder SetIcon(int resId) => this;

            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) => Button(DialogButtonType.Positive, text, handler);
            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) => Button(DialogButtonType.Negative, text, handler);
            public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) => Button(DialogButtonType.Neutral, text, handler);
            public Builder SetPositiveButton(int resId, EventHandler<DialogClickEventArgs> handler) => Button(DialogButtonType.Positive, Res.GetString(resId), handler);
            public Builder SetNegativeButton(int resId, EventHandler<DialogClickEventArgs> handler) => Button(DialogButtonType.Negative, Res.GetString(resId), handler);
            public Builder SetNeutralButton(int resId, EventHandler<DialogClickEventArgs> handler) => Button(DialogButtonType.Neutral, Res.GetString(resId), handler);
            public Builder SetPositiveButton(string text, IDialogInterfaceOnClickListener l) => Button(DialogButtonType.Positive, text, (s, e) => l?.OnClick(dialog, e.Which));
            public Builder SetNegativeButton(string text, IDialogInterfaceOnClickListener l) => Button(DialogButtonType.Negative, text, (s, e) => l?.OnClick(dialog, e.Which));

            public Builder SetItems(string[] items, EventHandler<DialogClickEventArgs> handler)
            {
                dialog.Items = items;
                dialog.ItemHandler = handler;
                return this;
            }

            Builder Button(DialogButtonType which, string text, EventHandler<DialogClickEventArgs> handler)
            {
                dialog.buttons[which] = (text, handler);
                return this;
            }

            /// <summary>
            /// Every Create and Show returns the same dialog object in this stub, while Android's
            /// Builder makes a new dialog on each call.
            /// </summary>
            public AlertDialog Create() => dialog;

            public AlertDialog Show()
            {
                dialog.Show();
                return dialog;
            }
        }
    }

    public enum DialogButtonType
    {
        Positive = -1,
        Negative = -2,
        Neutral = -3
    }

    /// <summary>The other apps an implicit intent reaches: the host says what was asked of them.</summary>
    public static partial class ExternalApps
    {
        public static (Activity caller, int requestCode, Intent intent)? Pending { get; set; }

        public static void Handle(Intent intent, Activity caller, int requestCode)
        {
            Device.Emit("intent: " + intent);
            if (caller != null && requestCode >= 0)
            {
                // The other app comes to the front: the caller pauses and stops until it answers.
                Pending = (caller, requestCode, intent);
                Device.Post(() => caller.Cover(stop: true));
            }
        }

        /// <summary>Answers the open intent as the other app would; the caller then starts and resumes again.</summary>
        public static void Answer(Result result, Intent data)
        {
            var p = Pending ?? throw new InvalidOperationException("no open intent");
            Pending = null;
            Device.Post(() =>
            {
                p.caller.DeliverResult(p.requestCode, result, data);
                p.caller.Uncover();
            });
        }
    }
}

namespace Android.Views
{
    public enum SoftInput
    {
        AdjustResize = 16,
        AdjustPan = 32,
        StateHidden = 2,
        StateAlwaysHidden = 3
    }

    [Flags]
    public enum WindowManagerFlags
    {
        KeepScreenOn = 128,
        Fullscreen = 1024
    }

    public partial class Window : Java.Lang.Object
    {
        /// <summary>
        /// An empty body: flags such as KeepScreenOn have no effect here, while Android applies
        /// them to the window.
        /// </summary>
        public void AddFlags(WindowManagerFlags flags)
        {
        }
    }
}

namespace Android.Content.PM
{
    public enum Permission
    {
        Granted = 0,
        Denied = -1
    }

    public enum ScreenOrientation
    {
        Unspecified = -1,
        Portrait = 1,
        Landscape = 0
    }

    [Flags]
    public enum ConfigChanges
    {
        Locale = 4,
        Orientation = 128,
        ScreenSize = 1024,
        KeyboardHidden = 32
    }

    public enum LaunchMode
    {
        Multiple,
        SingleTop,
        SingleTask,
        SingleInstance
    }
}

namespace Android.Net
{
    public partial class Uri : Java.Lang.Object
    {
        readonly string s;

        Uri(string s)
        {
            this.s = s;
        }

        public static Uri Parse(string s) => new Uri(s);
        public string Path => s.Contains("://") ? s.Substring(s.IndexOf('/', s.IndexOf("://") + 3) is int i && i >= 0 ? i : s.Length) : s;
        public override string ToString() => s;
    }
}

namespace Java.IO
{
    public partial class File : Java.Lang.Object
    {
        public File(string path)
        {
            AbsolutePath = path;
        }

        public File(File dir, string name) : this(System.IO.Path.Combine(dir.AbsolutePath, name))
        {
        }

        public File(string dir, string name) : this(System.IO.Path.Combine(dir, name))
        {
        }

        public string AbsolutePath { get; }
        public string Path => AbsolutePath;
        public string Name => System.IO.Path.GetFileName(AbsolutePath);
        public bool Exists() => System.IO.File.Exists(AbsolutePath) || System.IO.Directory.Exists(AbsolutePath);
        public bool Delete()
        {
            System.IO.File.Delete(AbsolutePath);
            // Always true, even when no file was there to delete; Java's File.delete returns false
            // when nothing was deleted.
            return true;
        }

        public long Length() => System.IO.File.Exists(AbsolutePath) ? new System.IO.FileInfo(AbsolutePath).Length : 0;
        public override string ToString() => AbsolutePath;
    }
}
