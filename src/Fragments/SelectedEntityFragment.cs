/*
 * Tracks whether an entity view is showing. EntitySelected is true from OnStart until OnDestroy or
 * a back press, and while started the fragment registers its back handler with
 * RoutesActivity.CurrentRoutesAct.
 */
using System.Security.Principal;
using Android.Content;
using Android.OS;
using Android.Views;
using CalvaTo.NLog;

namespace CalvaTo.Fragments;

public class SelectedEntityFragment : FragmentLogger
{
    public override void OnCreate(Bundle savedInstanceState)
    {
        base.OnCreate(savedInstanceState);
    }

    public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
    {
        return base.OnCreateView(inflater, container, savedInstanceState);
    }

    public bool EntitySelected { get; set; }

    public override void OnStart()
    {
        EntitySelected = true;
        RoutesActivity.CurrentRoutesAct.RegisterFragmentBackBtnHandler((this, HandleBackButtonPressed));
        base.OnStart();
    }

    public override void OnDestroy()
    {
        EntitySelected = false;
        // Removal builds a new tuple. It matches the registered one because tuples compare by
        // element, and delegates compare equal when target and method match.
        RoutesActivity.CurrentRoutesAct.RemoveFragmentBackBtnHandler((this, HandleBackButtonPressed));
        base.OnDestroy();
    }

    private async Task<bool> HandleBackButtonPressed()
    {
        EntitySelected = false;
        // The one-tick delay makes the method yield before returning false.
        await Task.Delay(1);
        return false;
    }
}
