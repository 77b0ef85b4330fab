using System.Threading.Tasks;
using Android.App;

namespace CalvaTo
{
    /// <summary>
    /// A message with an OK button; the task ends with true when OK is pressed.
    /// </summary>
    public static class AsyncOkDialog
    {
        public static Task<bool> ShowAsync(Activity activity, string message)
        {
            var done = new TaskCompletionSource<bool>();
            activity.RunOnUiThread(() =>
            {
                var builder = new AlertDialog.Builder(activity);
                builder.SetCancelable(false);
                builder.SetMessage(message);
                builder.SetPositiveButton("OK", (s, e) => done.TrySetResult(true));
                builder.Create().Show();
            });
            return done.Task;
        }
    }
}
