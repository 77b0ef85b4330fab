/*
 * Builds the login form, fills in the stored user and password when LoginManager has them, and
 * runs DoLogin when the button is tapped. DoLogin checks that both fields have text and asks
 * LoginManager to check the credentials. On success it saves the user and hands the result to
 * OnLoggedIn; an error result or an exception is shown as an alert.
 */
using System;
using System.Collections.Generic;
using Android.OS;
using Android.Views;
using Android.Widget;

using CalvaTo.NLog;

namespace CalvaTo
{
    /// <summary>
    /// User and password; the saved user is offered again. A driver goes to the routes, a
    /// terminal user to the terminal side.
    /// </summary>
    public partial class LoginFragment : FragmentLogger
    {
        /// <summary>
        /// Static, so the values are shared by every instance; Logout sets both to false.
        /// </summary>
        public static bool LoggedInToDriverSide { get; set; }
        public static bool LoggedInToTerminalSide { get; set; }

        private EditText username;
        private EditText password;
        private Button loginButton;
        private readonly LoginManager loginManager = new LoginManager();

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.fragment_login, container, false);
            username = view.FindViewById<EditText>(Resource.Id.login_username);
            password = view.FindViewById<EditText>(Resource.Id.login_password);
            loginButton = view.FindViewById<Button>(Resource.Id.login_button);

            // IsPreviousUser returns null when no user is stored; otherwise its dictionary is read
            // by the keys previousUser and previousPass.
            var previousUserInfo = loginManager.IsPreviousUser();
            if (previousUserInfo != null)
            {
                username.Text = previousUserInfo["previousUser"];
                password.Text = previousUserInfo["previousPass"];
            }

            // Each tap starts a DoLogin. Exceptions are caught inside DoLogin's own try, because
            // an exception leaving this async void handler would not reach any caller.
            loginButton.Click += async (s, e) => await DoLogin();
            return view;
        }

        /// <summary>
        /// Where a user goes after logging in.
        /// </summary>
        partial void OnLoggedIn(Dictionary<string, object> result);

        private async System.Threading.Tasks.Task DoLogin()
        {
            // The user name is trimmed but the password is taken as typed, so spaces around a
            // password are kept; a field holding only spaces counts as empty.
            string user = username.Text.Trim();
            string pass = password.Text;
            if (string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(pass))
            {
                Utils.ShowAlert(GetString(Resource.String.login_fields_empty), Activity);
                return;
            }

            // Disabled before the await so repeated taps do not start overlapping checks. The
            // finally turns it back on in every case, including success, where OnLoggedIn may
            // already have finished the activity.
            loginButton.Enabled = false;
            try
            {
                Dictionary<string, object> result = await loginManager.CheckCredentials(user, pass);
                // Success is signalled by the success key being present, not by its value. The
                // credentials are saved before OnLoggedIn, so the next OnCreateView offers them
                // again. A null result, or one with neither key, shows nothing.
                if (result != null && result.ContainsKey("success"))
                {
                    Log(Level.TRACE, "DoLogin() - Login success");
                    loginManager.SaveUser(user, pass);
                    OnLoggedIn(result);
                }
                else if (result != null && result.ContainsKey("error"))
                {
                    // The error entry is cast to JsonProblem; an entry of any other type throws
                    // InvalidCastException and is handled by the catch below.
                    var problem = (JsonProblem)result["error"];
                    Log(Level.ERROR, $"Error in login: {problem.Title} with status: {problem.Status}");
                    Utils.ShowAlert($"{GetString(Resource.String.login_failed)}: {problem.Title}", Activity);
                }
            }
            catch (Exception ex)
            {
                Log(Level.ERROR, "DoLogin() - " + ex);
                Utils.ShowAlert($"{GetString(Resource.String.login_failed)}: {ex.Message}", Activity);
            }
            finally
            {
                loginButton.Enabled = true;
            }
        }
    }
}
