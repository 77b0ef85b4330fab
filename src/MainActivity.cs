/*
 * Launcher activity that sets up the MAUI platform layer and puts a LoginFragment into the login
 * container.
 */
using Android.App;
using Android.OS;
using Microsoft.Maui.ApplicationModel;

using CalvaTo.NLog;

namespace CalvaTo
{
    /// <summary>
    /// Launcher: shows the login screen.
    /// </summary>
    [Activity(Label = "CalvaTo", MainLauncher = true)]
    public class MainActivity : AppCompatLogger
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            Log(Level.TRACE, "OnCreate() - MainActivity");
            base.OnCreate(savedInstanceState);
            // Platform.Init registers this activity and its state with the MAUI application model
            // before the layout is set.
            Platform.Init(this, savedInstanceState);
            SetContentView(Resource.Layout.activity_main);

            // When the activity is recreated, for example after a rotation, the fragment manager
            // restores the tagged fragment; this check keeps a second LoginFragment from being
            // added.
            if (SupportFragmentManager.FindFragmentByTag("LoginFragment") == null)
            {
                SupportFragmentManager.BeginTransaction()
                    .Add(Resource.Id.login_container, new LoginFragment(), "LoginFragment")
                    .Commit();
            }
        }
    }
}
