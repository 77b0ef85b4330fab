// Stand-in for another screen over the app's activity, such as the system print dialog: the
// activity and its fragments pause while it is open and resume when it closes, as on a device.
// Another app that answers (the camera, the gallery) stops them too, and starts them again.
// A destroyed activity destroys its fragments too, those kept for its back stack as well.
using System.Linq;

namespace Android.App
{
    public partial class Activity
    {
        internal bool IsStopped { get; private set; }

        internal void Cover(bool stop = false)
        {
            if (IsResumed)
            {
                IsResumed = false;
                OnPause();
            }
            if (stop && !IsStopped && !IsFinishing)
            {
                IsStopped = true;
                (this as AndroidX.Fragment.App.FragmentActivity)?.SupportFragmentManager.DispatchStop();
                OnStop();
            }
        }

        internal void Uncover()
        {
            if (IsStopped && !IsFinishing)
            {
                IsStopped = false;
                OnStart();
                (this as AndroidX.Fragment.App.FragmentActivity)?.SupportFragmentManager.DispatchStart();
            }
            if (!IsResumed && !IsFinishing)
            {
                Resume();
            }
        }
    }
}

namespace AndroidX.Fragment.App
{
    public partial class FragmentActivity
    {
        protected override void OnResume()
        {
            base.OnResume();
            SupportFragmentManager.DispatchResume();
        }

        protected override void OnPause()
        {
            SupportFragmentManager.DispatchPause();
            base.OnPause();
        }
    }

    public partial class FragmentManager
    {
        internal void DispatchResume()
        {
            foreach (var f in added.Where(f => !f.IsResumed).ToList())
            {
                f.IsResumed = true;
                f.OnResume();
            }
        }

        /// <summary>The activity goes: so do its fragments.</summary>
        internal void DispatchDestroy()
        {
            foreach (var f in Enumerable.Reverse(added.ToList()))
            {
                Remove(f);
            }
            foreach (var f in backStack.SelectMany(t => t.Ops).Select(o => o.Fragment).Where(f => f.Kept).Distinct().ToList())
            {
                f.Kept = false;
                f.OnDestroy();
                f.OnDetach();
            }
        }

        internal void DispatchStop()
        {
            foreach (var f in added.ToList())
            {
                f.OnStop();
            }
        }

        internal void DispatchStart()
        {
            foreach (var f in added.ToList())
            {
                f.OnStart();
            }
        }

        internal void DispatchPause()
        {
            foreach (var f in added.Where(f => f.IsResumed).ToList())
            {
                f.IsResumed = false;
                f.OnPause();
            }
        }
    }
}
