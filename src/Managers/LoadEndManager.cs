/*
 * Decides what to ask the user when a load visit ends. If planned load scans are still
 * outstanding, it lists their package identities and offers entering exceptions; otherwise it
 * offers marking the load done. The dialog fragment shows the message and buttons, and the
 * callbacks run only when a button is picked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AndroidX.Fragment.App;
using Android.App;

namespace CalvaTo.Managers
{
  internal class LoadEndManager
  {
    public static void HandleLoadEnd(JsonVisit loadVisit, Activity activity,
      Action returnToScanning, Action loadDone, Action addExceptions, string altText = null)
    {
      bool hasScanNeeds =
          RouteScanNeed.Instance.NeedsPlannedScannings(loadVisit, UnitsScanFragment.ScanMode.Load);

      string messageToShow = "";
      // Keys are button labels, so each must be unique. Returning to scanning is offered in both
      // branches, so it is added before the branch.
      var buttonActions = new Dictionary<string, Action>
            {
                { "Palaa skannaukseen", () => returnToScanning() },
            };

      if (hasScanNeeds)
      {
        // all scan needs aren't done
        var leftScanNeeds =
            RouteScanNeed.Instance.GetStillNeededScans(loadVisit, UnitsScanFragment.ScanMode.Load);

        // The space-joined identities fill the format string's second placeholder, after the place
        // name.
        var leftScanNeedsNippyNames = string.Join(" ",
            leftScanNeeds.Select(p => p.PackageIdentity));

        messageToShow = string.Format(activity.Resources.GetString(Resource.String.lastaus_kesken_palataanko_skannaukseen), loadVisit.PlaceName, leftScanNeedsNippyNames);

        buttonActions.Add("Syötä poikkeamat",
            () =>
            {
              // exceptions don't require scan
              UnitsScanFragment.ShowExceps = true;
              addExceptions();
            });


      }
      else
      {
        if (altText == null) // normal case
          messageToShow = activity.Resources.GetString(Resource.String.Merkitaankolastaukselevalmiiksi)
              + loadVisit.PlaceName;
        else
          messageToShow = altText + loadVisit.PlaceName;

        buttonActions.Add("Merkitse lastaus valmiiksi",
            () => loadDone());
      }


      var questionFragment = new QuestionFragment(null, messageToShow, buttonActions, null, false);
      questionFragment.StretchedButtons = true;

      FragmentTransaction transaction = ((FragmentActivity)activity).SupportFragmentManager
          .BeginTransaction();
      questionFragment.Show(transaction, "questionFragment");
    }
  }
}
