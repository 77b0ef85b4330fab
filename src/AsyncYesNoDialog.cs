/*
 * Shows a yes/no dialog that cannot be cancelled, on the UI thread. It returns a task that
 * completes with the button pressed, so callers can await the answer from any thread.
 */
using System.Threading.Tasks;
using Android.App;
using Android.Content;

namespace CalvaTo
{
    /// <summary>
    /// A yes/no question to await: true for yes, false for no.
    /// </summary>
    public class AsyncYesNoDialog
    {
        public static Task<bool> ShowAsync(Context context, string title, string message, int yesTextId = Resource.String.yes)
        {
            var answer = new TaskCompletionSource<bool>();
            // The context must be an Activity. Any other context fails this cast before the dialog
            // is posted.
            var act = (Activity)context;
            act.RunOnUiThread(() =>
            {
                new AndroidX.AppCompat.App.AlertDialog.Builder(act)
                    .SetTitle(title)
                    .SetMessage(message)
                    .SetCancelable(false)
                    .SetPositiveButton(act.GetString(yesTextId), (s, e) => answer.TrySetResult(true))
                    .SetNegativeButton(act.GetString(Resource.String.no), (s, e) => answer.TrySetResult(false))
                    .Show();
            });
            return answer.Task;
        }
    }
}
