/*
 * Reads values kept in the app's "Brarolix" preferences, lists the files of a folder, formats a
 * date that may be missing, and hands a mail with attachments to an e-mail app the user picks.
 * Each preference lookup opens the same private preferences file through the application context
 * and gives null for a key that was never saved. The mail helper turns local files into shareable
 * content URIs, appends the URIs it was given unchanged, and reports failure as a result rather
 * than throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Android.Content;
using Android.OS;

namespace CalvaTo
{
    public static partial class Utils
    {
        /// <summary>
        /// The update document's address saved at log-in.
        /// </summary>
        public static string GetSwUpdateUrl()
        {
            return Android.App.Application.Context.GetSharedPreferences("Brarolix", FileCreationMode.Private)
                .GetString("swupdateUrl", null);
        }

        /// <summary>
        /// A value saved in the app's preferences, or null.
        /// </summary>
        public static string GetFromPrefs(string key)
        {
            return Android.App.Application.Context.GetSharedPreferences("Brarolix", FileCreationMode.Private)
                .GetString(key, null);
        }

        public static string DateTime2String2(DateTime? dt)
        {
            // A date with a value goes to the DateTime overload of this method; no value gives an
            // empty string rather than null.
            return dt.HasValue ? DateTime2String2(dt.Value) : "";
        }

        /// <summary>
        /// The files of a folder; false and none when the folder is missing.
        /// </summary>
        public static (bool, FileInfo[]) GetFilesFromFolder(string folder)
        {
            var dir = new DirectoryInfo(folder);
            if (!dir.Exists)
            {
                // An empty array rather than null, so callers can loop over the files without a
                // check; the flag tells a missing folder apart from an empty one.
                return (false, new FileInfo[0]);
            }
            return (true, dir.GetFiles());
        }

        /// <summary>
        /// Hands a mail with the files and picked images attached to the e-mail app.
        /// </summary>
        public static (bool, Exception) SendLogViaEmail(List<string> to, List<string> cc, string subject, string text,
            List<FileInfo> files, List<(string Name, Android.Net.Uri AndNetUri)> uris)
        {
            try
            {
                var activity = GetActiveActivity();
                var attachments = new List<IParcelable>();
                foreach (var f in files)
                {
                    // A plain file path cannot be handed to another app, so each file becomes a
                    // content URI under the authority "<package name>.fileprovider"; a file
                    // outside the provider's configured paths makes this throw, which the catch
                    // below turns into a false result.
                    attachments.Add(AndroidX.Core.Content.FileProvider.GetUriForFile(activity, activity.ApplicationContext.PackageName + ".fileprovider", new Java.IO.File(f.FullName)));
                }
                foreach (var u in uris)
                {
                    attachments.Add(u.AndNetUri);
                }
                Intent intent = new Intent(Intent.ActionSendMultiple);
                // The mail MIME type keeps the chooser mostly to e-mail apps; the multiple-send
                // action is what lets the stream extra carry a list.
                intent.SetType("message/rfc822");
                intent.PutExtra(Intent.ExtraEmail, to.ToArray());
                intent.PutExtra(Intent.ExtraCc, cc.ToArray());
                intent.PutExtra(Intent.ExtraSubject, subject);
                intent.PutExtra(Intent.ExtraText, text);
                intent.PutParcelableArrayListExtra(Intent.ExtraStream, attachments);
                // Without this grant the chosen mail app could not open the content URIs it is
                // given.
                intent.AddFlags(ActivityFlags.GrantReadUriPermission);
                activity.StartActivity(Intent.CreateChooser(intent, "Lähetä virheraportti"));
                return (true, null);
            }
            catch (Exception ex)
            {
                // The exception is logged and returned, so a true result only means the chooser
                // was opened, not that a mail was sent.
                Log(ex);
                return (false, ex);
            }
        }
    }
}
