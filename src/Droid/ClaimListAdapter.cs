/*
 * Binds a list of evidence records to list rows, where each row shows the record's type label, its
 * registration number and its formatted update time. The records are copied into a list once, at
 * construction, and the row position serves as both index and item id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Views;
using Android.Widget;
using SmartDS.Models;
using Java.Lang;
using Android.OS;

namespace SmartDS.Droid
{
    class ClaimListAdapter : BaseAdapter<EviModel>
    {

        List<EviModel> items;
        Activity context;

        public ClaimListAdapter(Activity context, IEnumerable<EviModel> items)
        {
            this.context = context;
            this.items = items.ToList();
        }
        public override long GetItemId(int position)
        {
            return position;
        }

        public override int Count
        {
            get { return items.Count; }
        }

        public override EviModel this[int position]
        {
            get { return items[position]; }
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var item = items[position];
            // A recycled row is reused as it is and its three text fields are overwritten, so no
            // stale values remain from the earlier item.
            var view = convertView ?? context.LayoutInflater.Inflate(Resource.Layout.ClaimListView, null);
            view.FindViewById<TextView>(Resource.Id.text_evi_type).Text = item.EviTypeChinese;
            view.FindViewById<TextView>(Resource.Id.text_reportno).Text = item.RegistNo;
            view.FindViewById<TextView>(Resource.Id.text_time).Text = item.ReportTimeHumanizer;
            return view;
        }
    }

    class ClaimListAdapterViewHolder : Java.Lang.Object
    {
    }
}
