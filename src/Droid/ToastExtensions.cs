/*
 * Shows the toast, then cancels it one second later from a continuation task.
 */
using System.Threading.Tasks;

namespace SmartDS.Droid
{
    public static class ToastExtensions
    {
        public static void ShowVeryShortly(this Android.Widget.Toast toast)
        {
            toast.Show();
            Task.Delay(1000).ContinueWith((_) => { toast.Cancel(); });
        }
    }
}
