/*
 * Exercises the control's live view, PTZ, archive and playback calls against the sample site. Each
 * test logs in through the fixture, then checks return values, the status text, the platform mode,
 * the hosted ImageViewerControl, host events and the commands captured by Record. The playback
 * tests trace the speed and direction rules step by step and check that reaching the end time
 * stops the video, removes the viewer and leaves the SDK reference count as it was.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using VideoOS.Platform;
using VideoOS.Platform.Client;
using VideoOS.Platform.Messaging;
using Xunit;
using Message = VideoOS.Platform.Messaging.Message;

namespace MilestoneNetAx.Tests
{
    public class ViewingTests : ControlFixture
    {
        /// <summary>
        /// Looks only inside the control's first child; null when no viewer is shown.
        /// </summary>
        private ImageViewerControl Viewer => Ctrl.Controls[0].Controls.OfType<ImageViewerControl>().SingleOrDefault();

        /// <summary>
        /// Each captured message's Data as text, in arrival order.
        /// </summary>
        private string[] Commands()
        {
            lock (Sent) return Sent.Select(s => s.Message.Data.ToString()).ToArray();
        }

        [Fact]
        public void ViewLiveVideoShowsTheCamera()
        {
            Assert.True(Connect());
            // An empty id and an unknown id are both refused, and the unknown one is named in the
            // status label.
            Assert.False(Ctrl.ViewLiveVideo("", false));
            Assert.False(Ctrl.ViewLiveVideo("no-such-camera", false));
            Assert.Contains("'no-such-camera' cannot be found", Status);

            Assert.True(Ctrl.ViewLiveVideo(GatePtz, false));
            Assert.Equal(GatePtz, Viewer.CameraFQID.ObjectIdString);
            Assert.Equal(Mode.ClientLive, EnvironmentManager.Instance.Mode);
            Assert.Equal(GatePtz, Ctrl.GetCameraId());
            Assert.Equal("Gate PTZ", Ctrl.GetCameraName());
        }

        [Theory]
        [InlineData(true, 1)]
        [InlineData(false, 0)]
        public void MouseMovesReachTheHostOnlyInPtzViews(bool ptz, int raised)
        {
            // With ptz true one move at (12, 34) must reach the host; with false none.
            var moves = new System.Collections.Generic.List<(int, int)>();
            Ctrl.OnMouseMove += (x, y) => moves.Add((x, y));
            Assert.True(Connect());
            Assert.True(Ctrl.ViewLiveVideo(GatePtz, ptz));

            // Calls the protected Control.OnMouseMove through reflection to simulate a move over
            // the viewer.
            typeof(Control).GetMethod("OnMouseMove", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(Viewer, new object[] { new MouseEventArgs(MouseButtons.None, 0, 12, 34, 0) });
            Assert.Equal(Enumerable.Repeat((12, 34), raised), moves);
        }

        [Fact]
        public void PtzCallsPostTheirMoveToTheCurrentCamera()
        {
            Record("Control.PTZMoveCommand");
            Assert.True(Connect());
            // Sent before any view, so it must post nothing: the sorted result below holds exactly
            // ten commands.
            Ctrl.PanLeft(GatePtz, 1);
            Assert.True(Ctrl.ViewLiveVideo(GatePtz, true));
            foreach (var move in new Action<string, short>[] { Ctrl.PanLeft, Ctrl.PanRight, Ctrl.TiltUp, Ctrl.TiltDown, Ctrl.UpLeft, Ctrl.UpRight, Ctrl.DownLeft, Ctrl.DownRight, Ctrl.ZoomIn, Ctrl.ZoomOut })
                move(GatePtz, 1);

            Pump(() => Commands().Length >= 10);
            // Sorted ordinally because only the set of moves is checked, not their order.
            Assert.Equal(new[] { "Down", "DownLeft", "DownRight", "Left", "Right", "Up", "UpLeft", "UpRight", "ZoomIn", "ZoomOut" }, Commands().OrderBy(c => c, StringComparer.Ordinal));
            lock (Sent) Assert.All(Sent, s => Assert.Equal(GatePtz, s.Destination.ObjectIdString));
        }

        [Fact]
        public void ArchiveViewsGoToTheStartAndPlay()
        {
            Record("SmartClient.PlaybackCommand");
            Assert.True(Connect());
            // An unreadable start is refused, while an unreadable end below is accepted.
            Assert.False(Ctrl.ViewArchiveVideo2(GatePtz, "not a date", ""));
            var start = new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Local);

            Assert.True(Ctrl.ViewArchiveVideo2(GatePtz, start.ToString(), "not a date"));
            Assert.Equal(Mode.ClientPlayback, EnvironmentManager.Instance.Mode);
            // Goto carries the start in UTC, formatted with "u", and is followed by normal-speed
            // forward play.
            Assert.Equal(new[] { $"Goto {start.ToUniversalTime():u}", "PlayForward 1x" }, Commands());

            // The end is a minute after the start: the control stops there.
            bool ended = false;
            Ctrl.OnVideoDisconn += () => ended = true;
            // At 59 seconds the end is not yet reached; at 60 seconds the control raises
            // OnVideoDisconn.
            Indicate(start.AddSeconds(59));
            Assert.False(ended);
            Indicate(start.AddSeconds(60));
            Assert.True(ended);
        }

        private static void Indicate(DateTime time)
        {
            // Broadcast with no destination, as the platform's own playback time indication.
            EnvironmentManager.Instance.SendMessage(new Message("SmartClient.PlaybackCurrentTimeIndication", time.ToUniversalTime()), null);
        }

        [Fact]
        public void PlaybackCommandsFollowTheSpeedAndDirectionRules()
        {
            Record("SmartClient.PlaybackCommand");
            Assert.True(Connect());
            Assert.True(Ctrl.ViewLiveVideo(GatePtz, false));
            Ctrl.PlayForward();
            Ctrl.StopPlayback();
            // In live view the playback calls post no command.
            Assert.Empty(Commands());

            Assert.True(Ctrl.ViewArchiveVideo(GatePtz, DateTime.Now.AddHours(-1), DateTime.Now));
            // Drops the Goto and PlayForward sent by opening the archive view, so only the calls
            // below are compared.
            lock (Sent) Sent.Clear();
            // From 1x forward: forward doubles to 2x then 4x; reverse halves to 2x and 1x, then
            // turns to reverse 1x and doubles to 2x. Segments map to
            // PreviousSequence/NextSequence. Once stopped, forward and reverse step as Next and
            // Previous, and ResumeVideo plays forward at 1x.
            Ctrl.PlayForward();
            Ctrl.PlayForward();
            Ctrl.PlayReverse();
            Ctrl.PlayReverse();
            Ctrl.PlayReverse();
            Ctrl.PlayReverse();
            Ctrl.PreviousSegment();
            Ctrl.NextSegment();
            Ctrl.StopPlayback();
            Ctrl.PlayForward();
            Ctrl.PlayReverse();
            Ctrl.ResumeVideo();
            Assert.Equal(new[]
            {
                "PlayForward 2x", "PlayForward 4x", "PlayForward 2x", "PlayForward 1x", "PlayReverse 1x", "PlayReverse 2x",
                "PreviousSequence", "NextSequence", "PlayStop", "Next", "Previous", "PlayForward 1x",
            }, Commands());
        }

        [Fact]
        public void PlaybackStopsAndDisconnectsAtTheEndTime()
        {
            Record("SmartClient.PlaybackCommand");
            bool ended = false;
            Ctrl.OnVideoDisconn += () => ended = true;
            // Taken before connecting so the count after Disconnect can be compared with it.
            int references = MilestoneAxCtrl.SdkRefCount;
            Assert.True(Connect());

            // A one-second window that ended 29 seconds ago, so the end time is reached right
            // after playback starts.
            Assert.True(Ctrl.ViewArchiveVideo(GatePtz, DateTime.Now.AddSeconds(-30), DateTime.Now.AddSeconds(-29)));
            Pump(() => ended);
            Assert.True(ended);
            Assert.Equal("PlayStop", Commands().Last());
            // Reaching the end removes the viewer and clears the current camera.
            Assert.Null(Viewer);
            Assert.Equal("(n/a)", Ctrl.GetCameraId());

            // The host disconnects as usual; the connection is given back once.
            Ctrl.Disconnect();
            // Disconnecting after the automatic stop must release the connection exactly once,
            // restoring the count.
            Assert.Equal(references, MilestoneAxCtrl.SdkRefCount);
        }
    }
}
