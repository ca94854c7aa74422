// Stand-in for the video SDK's client side (VideoOS.Platform.Client): an image viewer that draws
// no video, only what it was told, and playback controllers that keep a clock of their own.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using VideoOS.Platform.Messaging;
using Message = VideoOS.Platform.Messaging.Message;

namespace VideoOS.Platform.Client
{
    public class ClientControl
    {
        private readonly Dictionary<Guid, PlaybackController> _controllers = new Dictionary<Guid, PlaybackController>();

        public static ClientControl Instance { get; } = new ClientControl();

        /// <summary>True once the UI environment is initialized.</summary>
        public bool Initialized { get; internal set; }

        public ImageViewerControl GenerateImageViewerControl() => new ImageViewerControl();

        public FQID GeneratePlaybackController()
        {
            var controller = new PlaybackController();
            lock (_controllers) _controllers[controller.Fqid.ObjectId] = controller;
            return controller.Fqid;
        }

        public void ReleasePlaybackController(FQID fqid)
        {
            PlaybackController controller = Find(fqid);
            lock (_controllers) _controllers.Remove(fqid.ObjectId);
            controller?.Dispose();
        }

        internal PlaybackController Find(FQID fqid)
        {
            lock (_controllers) return fqid != null && _controllers.TryGetValue(fqid.ObjectId, out var c) ? c : null;
        }
    }

    /// <summary>
    /// Takes the playback messages sent to its FQID and moves its clock, in UTC, at the speed and in
    /// the direction it was told. While it plays, it sends SmartClient.PlaybackCurrentTimeIndication
    /// four times a second. Next and Previous step one fixed interval, a second; with no recordings
    /// to follow, a sequence is a whole minute.
    /// </summary>
    internal class PlaybackController : IDisposable
    {
        private static readonly TimeSpan FixedInterval = TimeSpan.FromSeconds(1);

        private readonly object _receiver;
        private readonly System.Threading.Timer _timer;
        private DateTime _time = DateTime.UtcNow;
        private DateTime _lastTick = DateTime.UtcNow;
        private double _speed;
        private PlaybackSkipModeData? _skipMode;

        public readonly FQID Fqid = new FQID { ObjectId = Guid.NewGuid() };

        public PlaybackController()
        {
            _receiver = EnvironmentManager.Instance.RegisterReceiver(OnMessage, null);
            _timer = new System.Threading.Timer(Tick, null, 250, 250);
        }

        public DateTime CurrentTime
        {
            get { lock (this) return Advance(); }
        }

        private DateTime Advance()
        {
            DateTime now = DateTime.UtcNow;
            _time = _time.AddTicks((long)((now - _lastTick).Ticks * _speed));
            _lastTick = now;
            return _time;
        }

        private object OnMessage(Message message, FQID destination, FQID sender)
        {
            if (destination?.ObjectId != Fqid.ObjectId) return null;
            lock (this)
            {
                Advance();
                if (message.MessageId == "SmartClient.PlaybackSkipModeCommand")
                    _skipMode = (PlaybackSkipModeData)message.Data;
                else if (message.MessageId == MessageId.System.ModeChangeCommand && (Mode)message.Data != Mode.ClientPlayback)
                    _speed = 0;
                else if (message.MessageId == "SmartClient.PlaybackCommand")
                    Command((PlaybackCommandData)message.Data);
            }
            return null;
        }

        private void Command(PlaybackCommandData data)
        {
            DateTime minute = new DateTime(_time.Ticks - _time.Ticks % TimeSpan.TicksPerMinute, DateTimeKind.Utc);
            switch (data.Command)
            {
                case "Goto": _time = data.DateTime.ToUniversalTime(); break;
                case "PlayForward": _speed = data.Speed; break;
                case "PlayReverse": _speed = -data.Speed; break;
                case "PlayStop": _speed = 0; break;
                case "Next" when _skipMode == PlaybackSkipModeData.FixedInterval: _speed = 0; _time += FixedInterval; break;
                case "Previous" when _skipMode == PlaybackSkipModeData.FixedInterval: _speed = 0; _time -= FixedInterval; break;
                case "NextSequence": _time = minute.AddMinutes(1); break;
                case "PreviousSequence": _time = minute.AddMinutes(-1); break;
            }
        }

        private void Tick(object state)
        {
            DateTime time;
            lock (this)
            {
                if (_speed == 0) return;
                time = Advance();
            }
            EnvironmentManager.Instance.SendMessage(new Message("SmartClient.PlaybackCurrentTimeIndication", time), Fqid);
        }

        public void Dispose()
        {
            _timer.Dispose();
            EnvironmentManager.Instance.UnRegisterReceiver(_receiver);
        }
    }

    /// <summary>
    /// Paints a black frame with the camera's name, a live mark in live mode and the playback
    /// controller's time, as its options say, and raises MouseMoveEvent and ClickEvent.
    /// </summary>
    public class ImageViewerControl : UserControl
    {
        private bool _connected;

        public event MouseEventHandler MouseMoveEvent;
        public event EventHandler ClickEvent;

        public FQID CameraFQID { get; set; }
        public FQID PlaybackControllerFQID { get; set; }
        public bool EnableVisibleHeader { get; set; }
        public bool EnableVisibleCameraName { get; set; }
        public bool EnableVisibleLiveIndicator { get; set; }
        public bool EnableVisibleTimeStamp { get; set; }
        public bool EnableMouseControlledPtz { get; set; }
        public bool EnableMousePtzEmbeddedHandler { get; set; }
        public bool EnableDigitalZoom { get; set; }
        public bool MaintainImageAspectRatio { get; set; }
        public bool Selected { get; set; }

        public void Initialize()
        {
            BackColor = Color.Black;
        }

        /// <summary>
        /// This stub only sets a flag and repaints, whereas the SDK's viewer starts showing the
        /// camera's video when Connect is called.
        /// </summary>
        public void Connect()
        {
            _connected = true;
            Invalidate();
        }

        /// <summary>
        /// This stub only clears the flag and repaints, whereas the SDK's viewer stops showing the
        /// camera's video.
        /// </summary>
        public void Disconnect()
        {
            _connected = false;
            Invalidate();
        }

        public void Close()
        {
            CameraFQID = PlaybackControllerFQID = null;
        }

        /// <summary>Playback follows the controller's clock; the viewer has nothing more to start.</summary>
        public void StartBrowse()
        {
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Color.Black);
            if (!_connected || CameraFQID?.Item == null) return;
            var lines = new List<string>();
            if (EnableVisibleHeader && EnableVisibleCameraName) lines.Add(CameraFQID.Item.Name);
            if (EnableVisibleLiveIndicator && EnvironmentManager.Instance.Mode == Mode.ClientLive) lines.Add("LIVE");
            PlaybackController controller = ClientControl.Instance.Find(PlaybackControllerFQID);
            if (EnableVisibleTimeStamp && controller != null) lines.Add(controller.CurrentTime.ToLocalTime().ToString());
            TextRenderer.DrawText(e.Graphics, string.Join(System.Environment.NewLine, lines), Font, new Point(4, 4), Color.White);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            MouseMoveEvent?.Invoke(this, e);
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            ClickEvent?.Invoke(this, e);
        }
    }
}
