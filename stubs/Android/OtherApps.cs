// Stand-in for what the app shares with other apps: content uris of its files (FileProvider), the
// content resolver that opens them, MediaStore bitmaps, intent resolution, and the camera and
// gallery apps answering their intents with an image file the host gives (`photo`).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content.PM;
using Android.Database;
using Android.OS;
using Android.Provider;

namespace Android.Net
{
    public partial class Uri : IParcelable
    {
        /// <summary>
        /// Only a uri containing :// gets a scheme here, so one such as mailto:someone gives null,
        /// where Android's getScheme takes everything before the first colon.
        /// </summary>
        internal string Scheme => ToString().Contains("://") ? ToString().Substring(0, ToString().IndexOf("://")) : null;
        public string LastPathSegment => Path.TrimEnd('/').Split('/').Last();
    }
}

namespace AndroidX.Core.Content
{
    public partial class FileProvider : Java.Lang.Object
    {
        /// <summary>A content uri for the app's file; its path is the file's path.</summary>
        public static Android.Net.Uri GetUriForFile(Android.Content.Context context, string authority, Java.IO.File file) =>
            Android.Net.Uri.Parse("content://" + authority + file.AbsolutePath);
    }
}

namespace Android.Database
{
    public interface ICursor
    {
        bool MoveToFirst();
        int GetColumnIndex(string columnName);
        string GetString(int columnIndex);
        void Close();
    }
}

namespace Android.Provider
{
    public static partial class OpenableColumns
    {
        public const string DisplayName = "_display_name";
    }

    public static partial class MediaStore
    {
        public static partial class Images
        {
            public static partial class Media
            {
                public static Android.Graphics.Bitmap GetBitmap(Android.Content.ContentResolver cr, Android.Net.Uri url)
                {
                    using (var stream = cr.OpenInputStream(url))
                    {
                        return Android.Graphics.BitmapFactory.DecodeStream(stream);
                    }
                }
            }
        }
    }
}

namespace Android.Content.PM
{
    public partial class PackageManager : Java.Lang.Object
    {
    }
}

namespace Android.Content
{
    public abstract partial class Context
    {
        public virtual ContentResolver ContentResolver { get; } = new ContentResolver();
        public virtual PackageManager PackageManager { get; } = new PackageManager();
    }

    /// <summary>Opens file and content uris; a content uri's path is the file's path here.</summary>
    public partial class ContentResolver : Java.Lang.Object
    {
        static string FileOf(Android.Net.Uri uri) => uri.Path;

        public Stream OpenInputStream(Android.Net.Uri uri) => File.OpenRead(FileOf(uri));

        /// <summary>
        /// The mode and the cancellation signal are ignored in this stub: the same descriptor is
        /// made whether r or w is asked, where Android's providers open the file according to the
        /// mode.
        /// </summary>
        public ParcelFileDescriptor OpenFile(Android.Net.Uri uri, string mode, CancellationSignal signal)
        {
            if (!File.Exists(FileOf(uri)))
            {
                throw new FileNotFoundException(uri.ToString());
            }
            return new ParcelFileDescriptor(FileOf(uri));
        }

        public ICursor Query(Android.Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder)
        {
            var file = new FileInfo(FileOf(uri));
            if (uri.Scheme != "content" || !file.Exists)
            {
                return null;
            }
            var row = new Dictionary<string, string>
            {
                [Android.Provider.OpenableColumns.DisplayName] = file.Name,
                ["_size"] = file.Length.ToString(),
                ["_data"] = file.FullName
            };
            var columns = projection ?? row.Keys.ToArray();
            return new OneRowCursor(columns, columns.Select(c => row.TryGetValue(c, out var v) ? v : null).ToArray());
        }

        partial class OneRowCursor : Java.Lang.Object, ICursor
        {
            readonly string[] columns;
            readonly string[] values;
            int position = -1;

            public OneRowCursor(string[] columns, string[] values)
            {
                this.columns = columns;
                this.values = values;
            }

            public bool MoveToFirst()
            {
                position = 0;
                return true;
            }

            public int GetColumnIndex(string columnName) => Array.IndexOf(columns, columnName);

            public string GetString(int columnIndex) => position == 0 ? values[columnIndex] : throw new InvalidOperationException("cursor before first row");

            public void Close()
            {
            }
        }
    }

    public partial class Intent
    {
        static readonly Dictionary<string, string> extraNames = new Dictionary<string, string>
        {
            [ExtraEmail] = "to",
            [ExtraCc] = "cc",
            [ExtraSubject] = "subject",
            [ExtraText] = "body",
            [ExtraStream] = "attachments"
        };

        /// <summary>An extra as the host prints it: short names for the mail ones, lists joined, texts quoted.</summary>
        static string DescribeExtra(string key, object value)
        {
            string text = value is string s ? "\"" + s.Replace("\n", "\\n") + "\""
                : value is IEnumerable e ? string.Join(", ", e.Cast<object>()) : value?.ToString();
            return (extraNames.TryGetValue(key, out var name) ? name : key) + "=" + text;
        }

        /// <summary>The other app that would take this implicit intent, if the device has one.</summary>
        public ComponentName ResolveActivity(PackageManager pm) =>
            Component == null && ExternalApps.Actions.TryGetValue(Action ?? "", out var app) ? new ComponentName(app, Action) : null;
    }
}

namespace Android.App
{
    public static partial class ExternalApps
    {
        /// <summary>The other apps on the device, by the actions they take.</summary>
        public static readonly Dictionary<string, string> Actions = new Dictionary<string, string>
        {
            [MediaStore.ActionImageCapture] = "camera",
            [Android.Content.Intent.ActionGetContent] = "gallery",
            [Android.Content.Intent.ActionPick] = "gallery",
            [Android.Content.Intent.ActionSend] = "email",
            [Android.Content.Intent.ActionSendMultiple] = "email",
            [Android.Content.Intent.ActionInstallPackage] = "packageinstaller",
            [Android.Content.Intent.ActionView] = "viewer"
        };

        /// <summary>
        /// The camera takes the image file as its photo (written to the intent's output uri), or the
        /// gallery gives it as the picked image; either answers the open intent with Ok.
        /// </summary>
        public static string AnswerPhoto(string imageFile)
        {
            var intent = Pending?.intent ?? throw new InvalidOperationException("no open intent");
            var source = System.IO.Path.GetFullPath(imageFile);
            if (!File.Exists(source))
            {
                throw new FileNotFoundException("no such image file: " + imageFile);
            }
            if (intent.Action == MediaStore.ActionImageCapture)
            {
                var output = intent.Extras.Get(MediaStore.ExtraOutput) as Android.Net.Uri
                    ?? throw new InvalidOperationException("the image capture intent names no output");
                File.Copy(source, output.Path, true);
                Answer(Result.Ok, null);
                return "camera: photo written to " + output.Path;
            }
            if (intent.Action == Android.Content.Intent.ActionGetContent || intent.Action == Android.Content.Intent.ActionPick)
            {
                // The picked uri's path is the image's full host path under the authority media,
                // so the ContentResolver here opens the file directly, where a MediaStore uri on
                // Android ends in a row id instead.
                var picked = Android.Net.Uri.Parse("content://media" + source);
                Answer(Result.Ok, new Android.Content.Intent { Data = picked });
                return "gallery: picked " + picked;
            }
            throw new InvalidOperationException("the open intent asks for no image: " + intent.Action);
        }
    }
}
