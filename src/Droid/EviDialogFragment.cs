using Android.App;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace SmartDS.Droid
{
    public class EviDialogFragment : DialogFragment
    {

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }


        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            // Shown as a dialog, the content is the view OnCreateDialog builds; a view returned
            // here would replace it.
            if (ShowsDialog)
                return base.OnCreateView(inflater, container, savedInstanceState);
            return inflater.Inflate(Resource.Layout.dialog_evi, container);
        }

        /// <summary>
        /// The dialog is built here from its own inflated view; OnCreateView adds none while the
        /// fragment shows as a dialog.
        /// </summary>
        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            var builder = new AlertDialog.Builder(Activity);
            var inflater = Activity.LayoutInflater;
            var view = inflater.Inflate(Resource.Layout.dialog_evi, null);
            // Agree calls RoomActivity.Positive; disagree only closes the dialog. The host
            // activity must be a RoomActivity.
            builder.SetView(view)
                .SetPositiveButton("同意", (senderAlert, args) =>
                {
                    (Activity as RoomActivity).Positive();
                })
                .SetNegativeButton("不同意", (senderAlert, args) =>
                {

                });

            var msg = (Activity as RoomActivity).GetEviMessage();
            view.FindViewById<TextView>(Resource.Id.tv_title).Text = msg?.Title;
            view.FindViewById<TextView>(Resource.Id.tv_head).Text = msg?.Head;
            // With no message the content tells the user to press "disagree" to continue; other
            // fields stay empty.
            view.FindViewById<TextView>(Resource.Id.tv_content).Text = msg == null ? "获取数据失败,请点“不同意”继续..." : msg.Content;
            view.FindViewById<TextView>(Resource.Id.tv_tail).Text = msg?.Tail;

            var alert = builder.Create();
            // Outside taps do not dismiss, so the user must pick a button.
            alert.SetCanceledOnTouchOutside(false);
            return alert;
        }



    }
}
