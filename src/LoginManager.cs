/*
 * Handles driver sign-in against the backend, plus the credentials and tokens kept in the app's
 * private shared preferences. CheckCredentials sends the stored device token along with the
 * username and password. On success it writes the returned tokens and URLs back, then initializes
 * the TerminalManager. IsPreviousUser, SaveUser and ForgetUser read, write and blank the
 * remembered username and password in the same preferences file, and ReLoginManager uses them to
 * sign in again.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using CalvaTo.NLog;
using Android.Content;
using Android.Runtime;
using Android.Net;
using Android.Net.Wifi;
using Android.Graphics;
using Android.Views.InputMethods;
using Android.Media;
using Android.Telephony;
using Android.Provider;


namespace CalvaTo
{
    class LoginManager : LoggerClass
    {

        public async Task<Dictionary<string, System.Object>> CheckCredentials(string username, string password)
        {
            var preferences = Android.App.Application.Context.GetSharedPreferences("Brarolix",
                FileCreationMode.Private);
            var deviceToken = preferences.GetString("deviceToken", null);
            // A device token that has not yet been stored is sent as an empty string.
            if (deviceToken == null) deviceToken = "";
            var result = await RequestAuthorizeForDriver(username, password, deviceToken);

            // Only a result with a "success" key counts as a login; any other result, including
            // null, is returned unchanged and nothing is stored. Each stored value is cast to
            // string, so a non-string value under these keys throws InvalidCastException.
            if (result != null && result.ContainsKey("success"))
            {
                CheckForReceivedBearerTokenFormat(result);
                var editor = preferences.Edit();
                editor.PutString("bearerToken", (string)result["bearerToken"]);
                editor.PutString("deviceToken", (string)result["deviceToken"]);
                editor.PutString("swupdateUrl", (string)result["swupdateUrl"]);
                editor.PutString("servicePhone", (string)result["servicePhone"]);

                // Commit writes synchronously, so the new bearer token is persisted before
                // TerminalManager.Init runs.
                editor.Commit();
                TerminalManager.Instance().Init();
            }

            return result;
        }

        /// <summary>
        /// Returns false and logs a warning when the bearer token is empty or null; the token
        /// itself is left unchanged either way.
        /// </summary>
        private bool CheckForReceivedBearerTokenFormat(Dictionary<string, System.Object> receivedResult)
        {
            string token = (string)receivedResult["bearerToken"];

            if (token == "" || token == null)
            {
                Log(Level.WARN, "Received zero length or null bearer token");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns both remembered credentials under "previousUser" and "previousPass", or null
        /// when either is missing or empty, for example after ForgetUser has blanked them.
        /// </summary>
        public Dictionary<string, string> IsPreviousUser()
        {
            var previousUserInfo = new Dictionary<string, string>();
            var preferences = Android.App.Application.Context.GetSharedPreferences("Brarolix",
                FileCreationMode.Private);
            var previousUser = preferences.GetString("userIdent", null);
            var previousPass = preferences.GetString("userPassword", null);

            if (!string.IsNullOrEmpty(previousUser) && !string.IsNullOrEmpty(previousPass))
            {
                previousUserInfo.Add("previousUser", previousUser);
                previousUserInfo.Add("previousPass", previousPass);
            }
            else
                previousUserInfo = null;

            return previousUserInfo;
        }

        /// <summary>
        /// Blanks the remembered credentials and the bearer token by writing empty strings rather
        /// than removing the keys; the device token is kept.
        /// </summary>
        public void ForgetUser()
        {
            var preferences = Android.App.Application.Context.GetSharedPreferences("Brarolix",
                FileCreationMode.Private);
            var editor = preferences.Edit();
            editor.PutString("userIdent", "");
            editor.PutString("userPassword", "");
            editor.PutString("bearerToken", "");
            editor.Commit();
        }

        public void SaveUser(string ident, string password)
        {
            var preferences = Android.App.Application.Context.GetSharedPreferences("Brarolix",
                FileCreationMode.Private);
            var editor = preferences.Edit();
            editor.PutString("userIdent", ident);
            editor.PutString("userPassword", password);

            editor.Commit();
        }


        private async Task<Dictionary<string, System.Object>> RequestAuthorizeForDriver(
            string user, string pass, string token)
        {
            var r = new RequestAuthorizeUser(user, pass, token);
            return await r.RequestDriverAuthToken();
        }

        /// <summary>
        /// Returns a fixed success dictionary after a 10 ms delay without contacting the backend,
        /// holding the same keys CheckCredentials stores plus isDriver and isTerminalUser.
        /// </summary>
        private async Task<Dictionary<string, System.Object>> BypassAuthorizeForDriver(string user, string pass, string token)
        {
            await Task.Delay(10);
            Dictionary<string, System.Object> result = new Dictionary<string, object>();
            result.Add("success", new System.Object());
            result["bearerToken"] = "dummyBearer";
            result["deviceToken"] = "dummyDevice";
            result["swupdateUrl"] = "dummySwupdateUrl";
            result["servicePhone"] = "dummyServicePhone";
            result["isDriver"] = true;
            result["isTerminalUser"] = true;
            return result;
        }


    }
}
