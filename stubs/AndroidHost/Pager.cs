// The host's pager command: `swipe <target> left|right` turns a ViewPager (the wizard's phases)
// to the next page (left) or the previous one (right), as a finger swipe would.
using System;
using AndroidX.ViewPager.Widget;

namespace AndroidHost
{
    public partial class Shell
    {
        partial void RegisterPager()
        {
            commands["swipe"] = a => OnMain(() =>
            {
                var pager = Target(a[1]) as ViewPager ?? throw new ArgumentException("not a pager: " + a[1]);
                int step = a.Length > 2 && a[2] == "right" ? -1 : 1;
                pager.SetCurrentItem(pager.CurrentItem + step, true);
            });
        }
    }
}
