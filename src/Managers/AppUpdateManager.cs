/*
 * Runs the in-app update flow. A version document is fetched, and if the local assembly version is
 * older an AppUpdateFragment is shown. DoUpdate then downloads the package with WebClient, writes
 * it to the app's external files directory and starts an install intent. One shared instance is
 * used, and the static DownloadOn flag stops new checks while a download runs. If write permission
 * is missing, the bytes and path are kept so WritePermissionsGranted can finish the write and
 * install later. A single notification is updated with progress along the way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.OS;
using Android.Provider;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using AndroidX.Fragment.App;
using Google.Android.Material.Snackbar;
using CalvaTo.Fragments;
using CalvaTo.JsonModels;
using CalvaTo.NLog;
using File = Java.IO.File;
using Uri = Android.Net.Uri;

namespace CalvaTo.Managers
{
	public class AppUpdateManager
	{
		/// <summary>
		/// Reports the progress text together with an integer percentage up to 100.
		/// </summary>
		public delegate void DownloadProgressChangedMessageEventHandler(object sender, string message, int progress);

		public event DownloadProgressChangedMessageEventHandler DownloadProgressChangedMessage;
		public event DownloadDataCompletedEventHandler DownloadDataCompleted;

		/// <summary>
		/// The permission result handler has to recognise this request code to route back to
		/// WritePermissionsGranted or WritePermissionsDenied.
		/// </summary>
		public const int RC_HANDLE_FILE_WRITE_PERM = 3;

		private static AppUpdateManager Instance;

		/// <summary>
		/// StartDownloadProgressNotifications creates the builder and
		/// UpdateDownloadProgressNotifications reuses it, so an update before a start would fail.
		/// Every Notify call uses the same id, so each one replaces the previous notification.
		/// </summary>
		private static Notification.Builder mBuilder;
		private static int mNotificationId;

		private string[] mPermissions =
		{
			Manifest.Permission.WriteExternalStorage
		};
		/// <summary>
		/// CheckForUpdate assigns this, and the notification helpers need it afterwards.
		/// </summary>
		private static NotificationManager mNotificationManager;

		/// <summary>
		/// WriteFile stores these so that a write interrupted by a permission request can be
		/// retried.
		/// </summary>
		private byte[] mLastUpdBytes;
		private string mPath;
		private string mUpdateRemoteAddress;

		private AppUpdateManager() { }

		/// <summary>
		/// Creates the instance on the first call and returns the same one after that.
		/// </summary>
		public static AppUpdateManager GetAppUpdateManager()
		{
			Instance = Instance != null ? Instance : new AppUpdateManager();
			return Instance;
		}

		private static void StartDownloadProgressNotifications(Activity act, string progressTxt)
		{
			mBuilder = new Notification.Builder(act)
				.SetAutoCancel(true)
				.SetContentTitle("Kulj./term. app päivitys")
				.SetSmallIcon(Resource.Drawable.jakelu)
				.SetDefaults(NotificationDefaults.Lights)
				.SetContentText(progressTxt);
			Notification notification = mBuilder.Build();
			mNotificationManager.Notify(mNotificationId, notification);
		}

		private static void UpdateDownloadProgressNotifications(string progressTxt)
		{
			mBuilder.SetContentTitle("Updated Notification");
			mBuilder.SetContentText(progressTxt);

			Notification notification = mBuilder.Build();
			mNotificationManager.Notify(mNotificationId, notification);
		}

		/// <summary>
		/// DoUpdate sets this to true, and only a failed or cancelled download resets it.
		/// </summary>
		public static bool DownloadOn { get; set; }

		/// <summary>
		/// DirectWebClientDownload sets this. WriteFile, the permission callbacks and
		/// FinishInstallation all use it.
		/// </summary>
		public Activity Activity { get; private set; }

		/// <summary>
		/// The request runs on a thread-pool task, and the fragment is shown through RunOnUiThread.
		/// The activity must be an AppCompatActivity for the SupportFragmentManager cast.
		/// </summary>
		public void CheckForUpdate(Activity act)
		{
			if (DownloadOn) { return; }

			mNotificationManager = act.GetSystemService(Context.NotificationService) as NotificationManager;
			GenericJsonRequest<JsonAppUpdateVersion> gr = new GenericJsonRequest<JsonAppUpdateVersion>();
			Task.Run(async () => {
				try
				{
					mUpdateRemoteAddress = Utils.GetSwUpdateUrl();
					(HttpStatusCode code, JsonAppUpdateVersion json, HttpResponseMessage resp) = await gr.MakeGetRequest(mUpdateRemoteAddress);
					if (NeedUpdate(json) < 0)
					{
						act.RunOnUiThread(() => {
							AppUpdateFragment appUpdateFragment = new AppUpdateFragment();
							appUpdateFragment.Cancelable = false;
							appUpdateFragment.Response = Tuple.Create(code, json, resp);
							AndroidX.Fragment.App.FragmentTransaction transaction = ((act as AppCompatActivity)).SupportFragmentManager.BeginTransaction();
							appUpdateFragment.Show(transaction, "appUpdateFragment");
						});
					}
					else
					{
						Utils.Log(Level.INFO, "App up to date: " + resp.StatusCode.ToString());
					}
				}
				catch (DictionaryExp e)
				{
					Utils.Log(Level.ERROR, "Failed to read update json: " + e.Problem.ElementAt(0).ToString());
				}
				catch (HttpRequestException e)
				{
					Utils.Log(Level.ERROR, "Certificate error: " + e.Message);
				}
				catch (Exception e)
				{
					Utils.Log(Level.ERROR, "Failed to read update json exp: " + e.Message);
				}
			});
		}

		/// <summary>
		/// The download value is resolved against the URI of the version request. A relative path
		/// therefore points into the same directory, and an absolute URI replaces it.
		/// </summary>
		public void DoUpdate(JsonAppUpdateVersion json, Activity act, HttpResponseMessage resp)
		{
			DownloadOn = true;
			StartDownloadProgressNotifications(act, act.GetString(Resource.String.akt_dl_progw));
			var adr = resp.RequestMessage.RequestUri.ToString();
			var redirect = new System.Uri(resp.RequestMessage.RequestUri, json.preferredVersion.download).ToString();
			DirectWebClientDownload(redirect, act);
		}

		/// <summary>
		/// Installs whatever the last WriteFile stored in mPath.
		/// </summary>
		public void FinishInstallation()
		{
			UpdateDownloadProgressNotifications(Activity.Resources.GetString(Resource.String.akt_install));
			InstallFile(mPath, Activity);
		}

		/// <summary>
		/// The file name is the text after the last '/'. With no '/', LastIndexOf returns -1, so
		/// the whole string is used.
		/// </summary>
		private void DirectWebClientDownload(string addr, Activity act)
		{
			Activity = act;
			string filename = addr.Substring(addr.LastIndexOf('/') + 1);
			Java.IO.File downLoadDir = act.GetExternalFilesDir(null);
			string filePath = System.IO.Path.Combine(downLoadDir.AbsolutePath, filename);
			WebClient downloadClient = new WebClient();
			downloadClient.DownloadDataCompleted += (s, e) =>
			{
				// Clearing DownloadOn here lets a later CheckForUpdate run again.
				if (e.Cancelled || e.Error != null)
				{
					Utils.Log(Level.ERROR, "Error downloading update package:" + (e.Error != null ? e.Error.Message : "cancelled"));
					DownloadOn = false;
					return;
				}
				// The callback runs only if the write happens at once. After a permission request,
				// WritePermissionsGranted does the install instead.
				WriteFile(filePath, e.Result, () =>
				{
					DownloadDataCompleted?.Invoke(s, e);
					string nextProgressStr = act.Resources.GetString(Resource.String.akt_install);
					UpdateDownloadProgressNotifications(nextProgressStr);
					DownloadProgressChangedMessage?.Invoke(s, nextProgressStr, 100);
					InstallFile(filePath, act);
				});
			};
			// For a count of 100, this builds the thresholds 0.01, 0.02 … 1.00, computed as (i +
			// 1) / count.
			var drawProgressBar = new Func<int, List<float>>(count => Enumerable.Range(0, count).Select(i => (float)(i + 1) / count).ToList());
			int step = 0;
			var loadComplete = drawProgressBar(100);
			// Progress is measured against this fixed byte count, not against the size the server
			// reports.
			float bytesToReceive = 27e6f;
			// Each event moves forward by at most one threshold, so the reported percentage can
			// lag when events are sparse. Once all 100 steps are used, each further event reports
			// 100 % again.
			downloadClient.DownloadProgressChanged += (s, e) =>
			{
				float loadProgress = e.BytesReceived / bytesToReceive;
				if (step >= loadComplete.Count)
				{
					string nextProgressStr = string.Format(act.Resources.GetString(Resource.String.akt_dl_percent), 100);
					int progress = 100;
					DownloadProgressChangedMessage?.Invoke(s, nextProgressStr, progress);
					UpdateDownloadProgressNotifications(nextProgressStr);

					step += 1;
				}
				else if (loadProgress > loadComplete.ElementAt(step))
				{
					string nextProgressStr = string.Format(act.Resources.GetString(Resource.String.akt_dl_percent), (loadComplete.ElementAt(step) * 100f).ToString("#.##"));
					int progress = (int)(loadComplete.ElementAt(step) * 100);
					DownloadProgressChangedMessage?.Invoke(s, nextProgressStr, progress);
					UpdateDownloadProgressNotifications(nextProgressStr);

					step += 1;
				}
			};
			// Only errors thrown while starting the download land here. Errors during the transfer
			// arrive through the DownloadDataCompleted handler.
			try
			{
				downloadClient.DownloadDataAsync(new System.Uri(addr));
			}
			catch (Exception e)
			{
				Utils.Log(Level.ERROR, "Error downloading update package:" + e.Message);
			}
		}

		/// <summary>
		/// The bytes and path are saved before the permission check, so the retry has them. Without
		/// permission, this requests it and returns without calling AfterFileWritten. An existing
		/// file has its attributes reset to Normal before it is deleted and rewritten.
		/// </summary>
		private void WriteFile(string path, byte[] bytes, Action AfterFileWritten)
		{
			mLastUpdBytes = bytes;
			mPath = path;
			if ((int)ContextCompat.CheckSelfPermission(Activity, Manifest.Permission.WriteExternalStorage) != (int)Permission.Granted)
			{
				ActivityCompat.RequestPermissions(Activity, mPermissions, RC_HANDLE_FILE_WRITE_PERM);
				return;
			}
			if (System.IO.File.Exists(path))
			{
				System.IO.File.SetAttributes(path, FileAttributes.Normal);
				System.IO.File.Delete(path);
			}
			System.IO.File.WriteAllBytes(path, bytes);
			AfterFileWritten.Invoke();
		}

		/// <summary>
		/// Shows an indefinite snackbar whose action asks for the permission again. The update
		/// fragment's layout must be in the current activity.
		/// </summary>
		public void WritePermissionsDenied()
		{
			Snackbar.Make(Activity.FindViewById(Resource.Id.layout_appupdatefrag), Resource.String.permission_explanation_update, Snackbar.LengthIndefinite).SetAction(Resource.String.dialog_okay, v =>
			{
				ActivityCompat.RequestPermissions(Activity, mPermissions, RC_HANDLE_FILE_WRITE_PERM);
			}).Show();
		}

		/// <summary>
		/// Needs an earlier WriteFile call to have set mPath and mLastUpdBytes.
		/// </summary>
		public void WritePermissionsGranted()
		{
			if (System.IO.File.Exists(mPath))
			{
				System.IO.File.SetAttributes(mPath, FileAttributes.Normal);
				System.IO.File.Delete(mPath);
			}
			System.IO.File.WriteAllBytes(mPath, mLastUpdBytes);
			FinishInstallation();
		}

		private void InstallFile(string filePath, Activity act)
		{
			Utils.Log(Level.DEBUG, filePath);
			bool apkExists = System.IO.File.Exists(filePath);
			if ((int)Build.VERSION.SdkInt >= (int)BuildVersionCodes.N)
			{
				File file = new File(filePath);
				Uri uri = FileProvider.GetUriForFile(act.ApplicationContext, act.ApplicationContext.PackageName + ".fileprovider", file);
				Intent intent = new Intent("android.intent.action.INSTALL_PACKAGE");
				intent.AddFlags(ActivityFlags.GrantReadUriPermission | ActivityFlags.GrantWriteUriPermission | ActivityFlags.GrantPersistableUriPermission);
				intent.SetDataAndType(uri, "application/vnd.android.package-archive");
				act.StartActivity(intent);
			}
			else
			{
				Intent intent = new Intent("android.intent.action.VIEW").SetDataAndType(Uri.Parse("file://" + filePath), "application/vnd.android.package-archive");
				act.StartActivity(intent);
			}
		}

		/// <summary>
		/// Takes the text after the first "/" of the version string, so "x/2.1.0" gives "2.1.0". A
		/// string without "/" makes ElementAt throw, and the CheckForUpdate catch handles it. The
		/// result is negative, zero or positive as the local version is older, equal or newer.
		/// </summary>
		private int NeedUpdate(JsonAppUpdateVersion json)
		{
			var remoteVtxt = json.preferredVersion.version.Split(new string[] { "/" }, StringSplitOptions.None).ElementAt(1);
			var remoteVersion = new Version(remoteVtxt);
			var localVersion = Assembly.GetExecutingAssembly().GetName().Version;
			return localVersion.CompareTo(remoteVersion);
		}

	}
}
