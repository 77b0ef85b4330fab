// Stand-in for Android.Content: contexts, intents, shared preferences kept in files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.OS;
using Android.StandIn;
using Newtonsoft.Json;

namespace Android.Content
{
    public enum FileCreationMode
    {
        Private = 0,
        Append = 32768
    }

    [Flags]
    public enum ActivityFlags
    {
        ClearTop = 67108864,
        NewTask = 268435456,
        ClearTask = 32768,
        SingleTop = 536870912,
        NoHistory = 1073741824,
        GrantReadUriPermission = 1,
        GrantWriteUriPermission = 2,
        GrantPersistableUriPermission = 64
    }

    public abstract partial class Context : Java.Lang.Object
    {
        public const string ConnectivityService = "connectivity";
        public const string NotificationService = "notification";
        public const string LocationService = "location";
        public const string InputMethodService = "input_method";
        public const string LayoutInflaterService = "layout_inflater";
        public const string ActivityService = "activity";

        static readonly Dictionary<string, SharedPreferences> prefs = new Dictionary<string, SharedPreferences>();

        public virtual Context ApplicationContext => Application.Context;

        /// <summary>
        /// The mode argument is ignored, and values are kept in a JSON file rather than in
        /// Android's XML file; as on Android, one instance per name is shared across the process.
        /// </summary>
        public virtual ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode)
        {
            lock (prefs)
            {
                if (!prefs.TryGetValue(name, out var p))
                {
                    prefs[name] = p = new SharedPreferences(Path.Combine(Device.DataDir, "shared_prefs", name + ".json"));
                }
                return p;
            }
        }

        public virtual string GetString(int resId) => Android.StandIn.Res.GetString(resId);

        public virtual string GetString(int resId, params object[] args) => string.Format(JavaFormat(Android.StandIn.Res.GetString(resId)), args);

        /// <summary>
        /// Only %s and %d become .NET placeholders, either bare or with positions 1 to 9: "%2$s of
        /// %1$d" gives "{1} of {0}", and "%s/%d" gives "{0}/{1}". Other Java conversions such as
        /// %.2f or %% stay as plain text. A literal brace makes string.Format throw, which Java's
        /// formatter does not.
        /// </summary>
        internal static string JavaFormat(string f)
        {
            for (int i = 1; i <= 9; i++)
            {
                f = f.Replace($"%{i}$s", "{" + (i - 1) + "}").Replace($"%{i}$d", "{" + (i - 1) + "}");
            }
            int n = 0;
            while (f.Contains("%s") || f.Contains("%d"))
            {
                int at = new[] { f.IndexOf("%s"), f.IndexOf("%d") }.Where(x => x >= 0).Min();
                f = f.Substring(0, at) + "{" + n++ + "}" + f.Substring(at + 2);
            }
            return f;
        }

        public virtual void StartActivity(Intent intent) => Activity.Launch(intent, null, -1);

        public virtual void StartActivity(Type type) => StartActivity(new Intent(this, type));

        public virtual void SendBroadcast(Intent intent) => Device.Emit($"broadcast: {intent.Action}");

        public virtual object GetSystemService(string name) => SystemServices.Get(name);

        public virtual Java.IO.File CacheDir => new Java.IO.File(Directory.CreateDirectory(Path.Combine(Device.DataDir, "cache")).FullName);

        public virtual Java.IO.File GetExternalFilesDir(string type) => new Java.IO.File(Directory.CreateDirectory(Path.Combine(Device.DataDir, "external", type ?? "")).FullName);

        /// <summary>
        /// The package name is fixed here, not read from a manifest.
        /// </summary>
        public virtual string PackageName => "fi.calvato";

        public virtual Android.Content.Res.Resources Resources => Android.Content.Res.Resources.System;
    }

    public partial class ContextWrapper : Context
    {
    }

    /// <summary>Services the app asks for by name; device stand-ins register theirs here.</summary>
    public static partial class SystemServices
    {
        public static readonly Dictionary<string, Func<object>> Factories = new Dictionary<string, Func<object>>();
        static readonly Dictionary<string, object> made = new Dictionary<string, object>();

        public static object Get(string name)
        {
            lock (made)
            {
                if (!made.TryGetValue(name, out var s) && Factories.TryGetValue(name, out var f))
                {
                    made[name] = s = f();
                }
                return s;
            }
        }
    }

    public interface ISharedPreferences
    {
        string GetString(string key, string defValue);
        bool GetBoolean(string key, bool defValue);
        int GetInt(string key, int defValue);
        long GetLong(string key, long defValue);
        bool Contains(string key);
        ISharedPreferencesEditor Edit();
        IDictionary<string, object> All { get; }
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutString(string key, string value);
        ISharedPreferencesEditor PutBoolean(string key, bool value);
        ISharedPreferencesEditor PutInt(string key, int value);
        ISharedPreferencesEditor PutLong(string key, long value);
        ISharedPreferencesEditor Remove(string key);
        ISharedPreferencesEditor Clear();
        bool Commit();
        void Apply();
    }

    partial class SharedPreferences : ISharedPreferences
    {
        readonly string file;
        readonly Dictionary<string, object> values;

        public SharedPreferences(string file)
        {
            this.file = file;
            values = File.Exists(file)
                ? JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(file))
                : new Dictionary<string, object>();
        }

        public IDictionary<string, object> All
        {
            get
            {
                lock (values)
                {
                    return new Dictionary<string, object>(values);
                }
            }
        }

        object Get(string key)
        {
            lock (values)
            {
                return values.TryGetValue(key, out var v) ? v : null;
            }
        }

        public string GetString(string key, string defValue) => Get(key) is string s ? s : defValue;
        public bool GetBoolean(string key, bool defValue) => Get(key) is bool b ? b : defValue;
        /// <summary>
        /// A stored value of another type gives the default here, where Android throws
        /// ClassCastException. Int and long can also be read as each other here, because PutInt
        /// stores a long and JSON numbers load as long.
        /// </summary>
        public int GetInt(string key, int defValue) => Get(key) is long l ? (int)l : Get(key) is int i ? i : defValue;
        public long GetLong(string key, long defValue) => Get(key) is long l ? l : Get(key) is int i ? i : defValue;
        public bool Contains(string key) => Get(key) != null;
        public ISharedPreferencesEditor Edit() => new Editor(this);

        partial class Editor : ISharedPreferencesEditor
        {
            readonly SharedPreferences p;
            readonly Dictionary<string, object> changes = new Dictionary<string, object>();
            bool clear;

            public Editor(SharedPreferences p)
            {
                this.p = p;
            }

            public ISharedPreferencesEditor PutString(string key, string value) => Put(key, value);
            public ISharedPreferencesEditor PutBoolean(string key, bool value) => Put(key, value);
            public ISharedPreferencesEditor PutInt(string key, int value) => Put(key, (long)value);
            public ISharedPreferencesEditor PutLong(string key, long value) => Put(key, value);
            public ISharedPreferencesEditor Remove(string key) => Put(key, null);

            public ISharedPreferencesEditor Clear()
            {
                clear = true;
                return this;
            }

            ISharedPreferencesEditor Put(string key, object value)
            {
                changes[key] = value;
                return this;
            }

            /// <summary>
            /// Writes to disk at once on the calling thread, whereas Android's Apply updates memory
            /// and writes to disk in the background.
            /// </summary>
            public void Apply() => Commit();

            public bool Commit()
            {
                lock (p.values)
                {
                    if (clear)
                    {
                        p.values.Clear();
                    }
                    foreach (var c in changes)
                    {
                        if (c.Value == null)
                        {
                            p.values.Remove(c.Key);
                        }
                        else
                        {
                            p.values[c.Key] = c.Value;
                        }
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(p.file));
                    File.WriteAllText(p.file, JsonConvert.SerializeObject(p.values));
                }
                // A failed write throws here instead of returning false as Android's Commit does.
                return true;
            }
        }
    }

    public partial class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionSendMultiple = "android.intent.action.SEND_MULTIPLE";
        public const string ActionGetContent = "android.intent.action.GET_CONTENT";
        public const string ActionPick = "android.intent.action.PICK";
        public const string ActionInstallPackage = "android.intent.action.INSTALL_PACKAGE";
        public const string ExtraEmail = "android.intent.extra.EMAIL";
        public const string ExtraCc = "android.intent.extra.CC";
        public const string ExtraSubject = "android.intent.extra.SUBJECT";
        public const string ExtraText = "android.intent.extra.TEXT";
        public const string ExtraStream = "android.intent.extra.STREAM";
        public const string CategoryOpenable = "android.intent.category.OPENABLE";

        public Intent()
        {
        }

        public Intent(string action)
        {
            Action = action;
        }

        public Intent(string action, Android.Net.Uri uri)
        {
            Action = action;
            Data = uri;
        }

        public Intent(Context context, Type type)
        {
            Component = type;
        }

        public Type Component { get; set; }
        public string Action { get; set; }
        public Android.Net.Uri Data { get; set; }
        public string Type { get; set; }
        public ActivityFlags Flags { get; set; }
        /// <summary>
        /// Never null here, whereas on Android Extras is null until an extra has been put.
        /// </summary>
        public Bundle Extras { get; private set; } = new Bundle();
        public List<string> Categories { get; } = new List<string>();

        public Intent SetAction(string action)
        {
            Action = action;
            return this;
        }

        public Intent SetType(string type)
        {
            Type = type;
            return this;
        }

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }

        public Intent AddCategory(string category)
        {
            Categories.Add(category);
            return this;
        }

        public Intent SetDataAndType(Android.Net.Uri data, string type)
        {
            Data = data;
            Type = type;
            return this;
        }

        public Intent PutExtra(string name, string value) => Put(name, value);
        public Intent PutExtra(string name, bool value) => Put(name, value);
        public Intent PutExtra(string name, int value) => Put(name, value);
        public Intent PutExtra(string name, long value) => Put(name, value);
        public Intent PutExtra(string name, string[] value) => Put(name, value);
        public Intent PutExtra(string name, Bundle value) => Put(name, value);
        public Intent PutExtra(string name, Android.OS.IParcelable value) => Put(name, value);

        public Intent PutParcelableArrayListExtra(string name, IList<Android.OS.IParcelable> value) => Put(name, value);

        Intent Put(string name, object value)
        {
            Extras.Put(name, value);
            return this;
        }

        public string GetStringExtra(string name) => Extras.GetString(name);
        public bool GetBooleanExtra(string name, bool defaultValue) => Extras.GetBoolean(name, defaultValue);

        /// <summary>
        /// Returns the target intent itself, whereas Android wraps it in a new chooser intent
        /// carrying the title.
        /// </summary>
        public static Intent CreateChooser(Intent target, string title)
        {
            return target;
        }

        public override string ToString()
        {
            var parts = new List<string>();
            if (Action != null) parts.Add(Action);
            if (Component != null) parts.Add(Component.Name);
            if (Data != null) parts.Add("data=" + Data);
            if (Type != null) parts.Add("type=" + Type);
            foreach (var k in Extras.KeySet())
            {
                parts.Add(DescribeExtra(k, Extras.Get(k)));
            }
            return string.Join(" ", parts);
        }
    }

    public partial class IntentFilter : Java.Lang.Object
    {
        public IntentFilter(string action)
        {
            Actions.Add(action);
        }

        public List<string> Actions { get; } = new List<string>();
    }

    public abstract partial class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public interface IDialogInterface
    {
        void Dismiss();
        void Cancel();
    }

    public interface IDialogInterfaceOnClickListener
    {
        void OnClick(IDialogInterface dialog, int which);
    }

    public partial class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which)
        {
            Which = which;
        }

        public int Which { get; }
    }
}
