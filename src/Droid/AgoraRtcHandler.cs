/*
 * Receives Agora RTC engine callbacks and passes join success, first remote video decode, user
 * offline, remote video mute, first local frame and last-mile quality to the RoomActivity given to
 * the constructor, with the engine's arguments in the same order; user-joined events are received
 * but nothing is done with them.
 */
using DT.Xamarin.Agora;
using static DT.Xamarin.Agora.IRtcEngineEventHandler;

namespace SmartDS.Droid
{
    public class AgoraRtcHandler : IRtcEngineEventHandler
    {
        private RoomActivity _context;


        public AgoraRtcHandler(RoomActivity activity)
        {
            _context = activity;
        }

        public override void OnJoinChannelSuccess(string p0, int p1, int p2)
        {
            _context.OnJoinChannelSuccess(p0,p1,p2);
        }

        public override void OnFirstRemoteVideoDecoded(int p0, int p1, int p2, int p3)
        {
            _context.OnFirstRemoteVideoDecoded(p0, p1, p2, p3);
        }

        /// <summary>
        /// Joins are ignored here; RoomActivity only hears when a user goes offline.
        /// </summary>
        public override void OnUserJoined(int p0, int p1)
        {
            
        }

        public override void OnUserOffline(int p0, int p1)
        {
            _context.OnUserOffline(p0,p1);
        }
        public override void OnUserMuteVideo(int p0, bool p1)
        {
            _context.OnUserMuteVideo(p0, p1);
        }

        public override void OnFirstLocalVideoFrame(int p0, int p1, int p2)
        {
            _context.OnFirstLocalVideoFrame(p0,p1,p2);
        }

        public override void OnLastmileQuality(int p0)
        {
            _context.OnLastmileQuality(p0);
        }



    }
}
