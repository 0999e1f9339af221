/*
 * Forwards the Agora engine's last-mile network quality callback to the CustomerActivity that
 * created it, which stores the value and recolours its signal indicator.
 */
using Android.App;
using DT.Xamarin.Agora;
using static DT.Xamarin.Agora.IRtcEngineEventHandler;

namespace SmartDS.Droid
{
    public class AgoraQualityHandler : IRtcEngineEventHandler
    {
        CustomerActivity _context;

        public AgoraQualityHandler(CustomerActivity activity)
        {
            _context = activity;
        }

        public override void OnLastmileQuality(int p0)
        {
            _context.OnLastmileQuality(p0);
        }
    }
}
