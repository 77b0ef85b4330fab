using System.Collections.Generic;
using Android.Content;
using CalvaTo.NLog;

namespace CalvaTo
{
    /// <summary>
    /// The driver's way in and out: a driver goes to the routes; a re-login after a session
    /// timeout returns to the screen it came from; log-out returns to the login screen.
    /// </summary>
    public partial class LoginFragment
    {
        partial void OnLoggedIn(Dictionary<string, object> result)
        {
            if (ReLoginManager.ReloginOnTheWay)
            {
                Log(Level.TRACE, "DoLogin() - Relogin done");
                Activity.Finish();
                return;
            }
            bool isDriver = result.TryGetValue("isDriver", out var d) && (bool)d;
            bool isTerminalUser = result.TryGetValue("isTerminalUser", out var t) && (bool)t;
            if (isDriver)
            {
                var intent = new Intent(Activity, typeof(RoutesActivity));
                intent.PutExtra("menus", isTerminalUser);
                intent.PutExtra("checkUpdate", true);
                StartActivity(intent);
                Activity.Finish();
            }
            else if (isTerminalUser)
            {
                StartActivity(new Intent(Activity, typeof(TerminalActivity)));
                Activity.Finish();
            }
        }

        /// <summary>
        /// Ends the session on this device: polling stops, the login screen opens; with forgetUser
        /// the saved user and password go too.
        /// </summary>
        public void Logout(bool forgetUser)
        {
            Log(Level.TRACE, $"Logout({forgetUser})");
            LoggedInToDriverSide = false;
            LoggedInToTerminalSide = false;
            if (forgetUser)
            {
                new LoginManager().ForgetUser();
            }
            var act = Utils.GetActiveActivity();
            var intent = new Intent(act, typeof(MainActivity));
            act.StartActivity(intent);
        }
    }
}
