/*
 * A WinForms user control, exposed to COM through the events interface and registration hooks,
 * that logs into a video server through the VideoOS Platform SDK, lists its cameras and shows live
 * or archived video in an image viewer docked inside videoPanel. The host calls ConnectToServer
 * first. The camera list is scanned lazily by the first view or lookup that finds it empty, and
 * the static MilestoneEx flag chooses a flat scan or a folder-tree scan. ViewLiveVideo and
 * ViewArchiveVideo each dispose the current viewer, switch the SDK mode and build a new one; the
 * playback methods then send commands to a shared playback controller. Playback-time messages
 * arrive through a registered receiver and are marshalled to the UI thread, and reaching the end
 * time stops playback, calls Disconnect and raises OnVideoDisconn. Instances share the static log
 * session, the SdkRefCount guarded by LockRef, and MilestoneEx.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Gurock.SmartInspect;
using MilestoneNetAx.Common;
using MilestoneNetAx.Model;
using VideoOS.Platform;
using VideoOS.Platform.Client;
using VideoOS.Platform.Messaging;
using VideoOS.Platform.Login;
using System.Net;
using System.Windows.Forms;
using System.Drawing;
using System.Globalization;
using Message = VideoOS.Platform.Messaging.Message;

// ReSharper disable ExpressionIsAlwaysNull
// ReSharper disable SuggestVarOrType_SimpleTypes
namespace MilestoneNetAx
{
    [ClassInterface(ClassInterfaceType.None), ComSourceInterfaces(typeof(IMilestoneAxCtrlEvents))]
    [Guid("B744B5A8-80BB-4A7E-A7F3-24599FC0243A")]
    public partial class MilestoneAxCtrl : UserControl, IMilestoneAxIf
    {
        /// <summary>
        /// Called during COM registration of the assembly; the work is done by ActiveXCtrlHelper,
        /// and any failure is written to the console and rethrown, so the registration itself
        /// fails.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [ComRegisterFunction]
        public static void Register(Type t)
        {
            try
            {
                ActiveXCtrlHelper.RegasmRegisterControl(t);
            }
            catch (Exception ex)
            {
                // Registration runs with no log session yet, so the console is the only place this
                // message goes before the rethrow.
                Console.WriteLine(ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Counterpart of Register, called during COM unregistration; failures are printed and
        /// rethrown in the same way.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [ComUnregisterFunction]
        public static void Unregister(Type t)
        {
            try
            {
                ActiveXCtrlHelper.RegasmUnregisterControl(t);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                throw;
            }
        }

        #region private members
        // Configuration
        private string _hostAddr;
        /// <summary>
        /// The user name and password are kept so that later lazy camera scans started by a view or
        /// a preset lookup can be called with the same arguments.
        /// </summary>
        private string _usrName;
        private string _usrPassword;
        /// <summary>
        /// Raw value from ConnectToServer: 0 means Windows, 2 means Basic, anything else means
        /// WindowsDefault; the scan methods receive it as their port argument, which they only log.
        /// </summary>
        private int _authType;

        // session management
        private bool _bLogin = false;

        // session management
        private bool _bPtz = false;

        /// <summary>
        /// Limits mouse-move logging to the first five events; Disconnect sets it back to zero.
        /// </summary>
        private int _mouseMoveLogCount = 0;

        // Camera / Views
        private MilestoneCamera _camera = null;
        /// <summary>
        /// Created once by the first archive view, reused by later archive views, and released and
        /// cleared only by Disconnect.
        /// </summary>
        private FQID _playbackFqid = null;
        /// <summary>
        /// Handle returned by RegisterReceiver; it must be kept so Disconnect or the next view can
        /// unregister the time receiver while in playback mode.
        /// </summary>
        private object _playbackTimeReceiver;
        private ImageViewerControl _imageViewer;
        private DateTime? _startDateTime = null;
        /// <summary>
        /// HandleTimeChanged stops and disconnects once a playback-time indication reaches this
        /// value; null means no archive view is active.
        /// </summary>
        private DateTime? _endDateTime = null;
        /// <summary>
        /// The current playback rate that PlayForward and PlayReverse double or halve; StopPlayback
        /// sets it to 0 and the archive view sets it to 1.
        /// </summary>
        private double _speed = 0.0;
        private PlayDirection _direction = PlayDirection.Forward;
        /// <summary>
        /// True before any archive view and after StopPlayback; while true, PlayForward and
        /// PlayReverse send single-step commands instead of play commands.
        /// </summary>
        private bool _stopped = true;

        // Tracing
        private static SmartInspect _si = null;
        /// <summary>
        /// One log session shared by all instances; it is created by the first constructor and used
        /// everywhere else without a null check.
        /// </summary>
        public static Session Silog = null;

        // Synchronization
        private static readonly object LockRef = new object();
        /// <summary>
        /// Count of connections held across all instances; ConnectToServer raises it, Disconnect
        /// lowers it, the constructor initializes the SDK whenever it is zero, and Shutdown removes
        /// servers only while it is zero or less.
        /// </summary>
        public static int SdkRefCount { get; private set; } = 0;
        /// <summary>
        /// This instance's part of SdkRefCount, so that Disconnect gives back no more than it took.
        /// </summary>
        private int _instanceRefCount = 0;
        /// <summary>
        /// Static, so the value passed by the latest ConnectToServer decides, for every instance,
        /// whether lazy scans build the flat list or the folder tree.
        /// </summary>
        public static bool MilestoneEx { get; set; } = false;

        /// <summary>
        /// Filled only by appending from the scan methods and emptied by Disconnect; lookups scan
        /// only when it is empty, so a full list is never rescanned.
        /// </summary>
        private MilestoneCameraColl Cameras { get; set; }
        /// <summary>
        /// Created on the first GetPtzList call; stays null until then, which is why Disconnect
        /// clears it with a null check.
        /// </summary>
        private MilestonePresets Presets { get; set; }
        #endregion

        #region events

        /// <summary>
        /// Marked not COM-visible so the delegate type stays out of the COM type library while the
        /// event itself can still be used from .NET.
        /// </summary>
        [ComVisible(false)]
        public delegate void OnMouseMoveHandler(int x, int y);
        /// <summary>
        /// Raised with viewer coordinates only while a live view opened with bPtz is showing.
        /// </summary>
        public event OnMouseMoveHandler OnMouseMove = null;
        /// <summary>
        /// Raised after HandleTimeChanged has stopped playback at the end time and disconnected
        /// this control.
        /// </summary>
        public event Action OnVideoDisconn = null;

        #endregion

        /// <summary>
        /// The log session must exist before InitializeComponent and logging run, and the SDK is
        /// set up here when no connection is currently counted, so it runs again for every instance
        /// built while the count is zero.
        /// </summary>
        public MilestoneAxCtrl()
        {
            Cameras = new MilestoneCameraColl();
            
            // Only the first instance creates the SmartInspect object; it sends its output over a
            // named-pipe connection.
            if (_si == null)
            {
                _si = new SmartInspect("MilestoneAxCtrl");
                Silog = _si.AddSession("MilestoneAxCtrl");
                Silog.Color = Color.DarkTurquoise;
                _si.Connections = @"pipe()";
                _si.Enabled = true;
            }

            InitializeComponent();

            Silog.LogMessage($"MilestoneAxCtrl Init: Ref = {SdkRefCount}");

            // The count is read without LockRef here, so instances built at the same time may both
            // see zero and both initialize.
            if (SdkRefCount == 0) InitializeSDK();
        }

        ~MilestoneAxCtrl()
        {
        }

        /// <summary>
        /// Initializes the core, UI and export SDK environments in that order, sets a 5000 ms
        /// configuration refresh, turns on SDK call and message tracing, and finally puts the SDK
        /// in ClientSetup mode.
        /// </summary>
        private void InitializeSDK()
        {
            Silog.LogMessage("MilestoneAxCtrl: Before calling 'SDK.Environment.Initialize'... this={0}", RuntimeHelpers.GetHashCode(this).ToString("X"));

            VideoOS.Platform.SDK.Environment.Initialize();

            Silog.LogMessage("MilestoneAxCtrl: Before calling UI init... 'UI.Environment.Initialize'");
            VideoOS.Platform.SDK.UI.Environment.Initialize();

            VideoOS.Platform.SDK.Environment.Properties.ConfigurationRefreshIntervalInMs = 5000;

            VideoOS.Platform.EnvironmentManager.Instance.TraceFunctionCalls = true;
            VideoOS.Platform.EnvironmentManager.Instance.TraceMessageCommunication = true;
            Silog.LogMessage("MilestoneAxCtrl: Before calling UI init... 'Export.Environment.Initialize'");
            VideoOS.Platform.SDK.Export.Environment.Initialize();
            // ClientControl.Instance is checked for null only so the log line itself cannot throw
            // while reporting initialization.
            Silog.LogMessage("MilestoneAxCtrl: after calling UI init... ClientControl Initialized={0}; Mode={1}", (ClientControl.Instance != null) ? ClientControl.Instance.Initialized : false, EnvironmentManager.Instance.Mode);

            // ClientSetup is the mode until ViewLiveVideo switches to ClientLive or
            // ViewArchiveVideo switches to ClientPlayback.
            EnvironmentManager.Instance.Mode = Mode.ClientSetup;
        }

        /// <summary>
        /// Receiver registered by ViewArchiveVideo for playback-time indications; the message data
        /// is a DateTime converted to local time, to match _endDateTime, which is kept in the
        /// host's local form.
        /// </summary>
        private object OnPlaybackTimeChanged(Message message, FQID dest, FQID sender)
        {
            DateTime time = ((DateTime)message.Data).ToLocalTime();

            // The receiver can be called off the UI thread, and HandleTimeChanged touches
            // controls, so the work is queued with BeginInvoke rather than run here.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => HandleTimeChanged(time)));
            }
            else
                HandleTimeChanged(time);

            // No reply is sent back for this message.
            return null;
        }

        /// <summary>
        /// Repaints the viewer for each time indication and ends playback once the end is reached;
        /// for example, with start 10:00:00 and the default end 10:01:00, the first indication at
        /// or after 10:01:00 sends PlayStop, disconnects and raises OnVideoDisconn.
        /// </summary>
        private void HandleTimeChanged(DateTime time)
        {
            // Disconnect may already have disposed the viewer before a queued BeginInvoke call
            // runs.
            if (_imageViewer == null) return;

            _imageViewer.Invalidate();

            if (_endDateTime.HasValue && time >= _endDateTime.Value)
            {
                // PlayStop is sent before Disconnect because Disconnect releases _playbackFqid and
                // sets it to null.
                EnvironmentManager.Instance.SendMessage(new Message("SmartClient.PlaybackCommand", new PlaybackCommandData()
                {
                    Command = "PlayStop"
                }), _playbackFqid);

                Disconnect();
                OnVideoDisconn?.Invoke();
            }
        }

        /// <summary>
        /// Turns the chosen authentication type into an HTTP scheme and credential, registers the
        /// server as the only one in the SDK, and logs in; on success it stores the credentials on
        /// EnvironmentManager and sets _bLogin, and on any failure it removes all servers, shows a
        /// status message and returns false.
        /// </summary>
        private bool ValidateLoginCallback(string svrAddr, string DomainName, string UserName, string Password, VideoOS.Platform.Login.AuthenticationType AuthType)
        {
            Silog.LogMessage($"MilestoneAxCtrl: ValidateLoginCallback: {svrAddr} - Auth={AuthType}");
            try
            {
                string method = "Basic";
                string displayName = string.Empty;
                string username = UserName;
                // A malformed address throws here; the outer handler catches it, so the method
                // still returns false.
                Uri uri = new Uri(svrAddr);
                // An empty or null password becomes a null SecureString rather than an empty one.
                System.Security.SecureString SPwd = !string.IsNullOrEmpty(Password) ? VideoOS.Platform.Login.Util.ToSecureString(Password) : null;

                if (AuthType == VideoOS.Platform.Login.AuthenticationType.Windows)
                {
                    method = "Negotiate";
                    if (!string.IsNullOrEmpty(DomainName) && !username.Contains("\\"))
                        username = DomainName + @"\" + UserName;
                }
                else if (AuthType == VideoOS.Platform.Login.AuthenticationType.WindowsDefault)
                {
                    // WindowsDefault sends no user name and no password, even when the host
                    // supplied them.
                    method = "Negotiate";
                    username = "";
                    SPwd = null;
                }

                Silog.LogMessage("MilestoneAxCtrl: ValidateLoginCallback: {0}; UN='{1}'/SP={2}", method, username, (SPwd != null) ? "Not null" : "null");

                NetworkCredential credentials = VideoOS.Platform.Login.Util.BuildNetworkCredential(username, SPwd, method);
                CredentialCache credentialCache = new CredentialCache();
                credentialCache.Add(uri, method, credentials);

                // Clearing first leaves this server as the only one registered, so the login below
                // and later configuration reads refer to it.
                VideoOS.Platform.SDK.Environment.RemoveAllServers();
                bool acceptEula = true;
                bool bLoadSubSites = true;
                // Sub-sites are loaded after login, so their servers can appear in the
                // configuration items the scans walk.
                VideoOS.Platform.SDK.Environment.Properties.LoadSubSitesAfterwards = bLoadSubSites;
                VideoOS.Platform.SDK.Environment.AddServer(uri, credentialCache, acceptEula);

                try
                {
                    VideoOS.Platform.SDK.Environment.Login(uri, acceptEula);

                    // These are set only after Login returns without throwing; a failed login
                    // leaves the previous values in place.
                    EnvironmentManager.Instance.LoginNetworkCredential = credentials;
                    EnvironmentManager.Instance.LoginAuthType = method;
                    EnvironmentManager.Instance.LoginCredentialCache = credentialCache;
                    // _bLogin is read by ViewLiveVideo to choose between a login-failure message
                    // and an empty-list message.
                    _bLogin = true;

                    return true;
                }
                catch (VideoOS.Platform.SDK.Platform.ServerNotFoundMIPException ex)
                {
                    // Each failure branch removes the server again so a half-registered server
                    // does not remain; the branches differ only in their log text.
                    VideoOS.Platform.SDK.Environment.RemoveAllServers();
                    Silog.LogError("MilestoneAxCtrl: Exception LoginErrorServerNotFound - : {0}", ex.Message);
                }
                catch (VideoOS.Platform.SDK.Platform.InvalidCredentialsMIPException ex)
                {
                    VideoOS.Platform.SDK.Environment.RemoveAllServers();
                    Silog.LogError("MilestoneAxCtrl: Exception LoginErrorUserNotOk - : {0}", ex.Message);
                }
                catch (NotAuthorizedMIPException ex)
                {
                    VideoOS.Platform.SDK.Environment.RemoveAllServers();
                    Silog.LogError("MilestoneAxCtrl: Exception LoginErrorUserNotOk - : {0}", ex.Message);
                }
                catch (NotDualAuthorizedMIPException ex)
                {
                    VideoOS.Platform.SDK.Environment.RemoveAllServers();
                    Silog.LogError("MilestoneAxCtrl: Exception LoginErrorDualLoginRequiredOk - : {0}", ex.Message);
                }
                catch (Exception ex)
                {
                    VideoOS.Platform.SDK.Environment.RemoveAllServers();
                    Silog.LogError("MilestoneAxCtrl: Exception LoginErrorUnknown - : {0}", ex.Message);
                }
            }
            catch (Exception ex)
            {
                // Catches failures from building the Uri, credentials or server entry, before any
                // login attempt.
                Silog.LogError("MilestoneAxCtrl: Grand exception handler - : {0}", ex.Message);
            }

            // Reached from every failure path, inner or outer, so the user always sees a status
            // message when false is returned.
            SDKHelper.ShowStatusMsg(lblStatus, null, "MilestoneAxCtrl: Cannot login to server. Please verify your credentials for '" + svrAddr + "'");
            VideoOS.Platform.SDK.Environment.RemoveAllServers();

            return false;
        }

        /// <summary>
        /// Hooked only when ViewLiveVideo is called with bPtz; it logs the first five moves per
        /// connection and forwards each position to OnMouseMove.
        /// </summary>
        private void OnViewMouseMoveEvent(object sender, MouseEventArgs e)
        {
            if (_mouseMoveLogCount < 5)
            {
                _mouseMoveLogCount++;
                Silog.LogMessage("MilestoneAxCtrl: OnViewMouseMoveEvent: ({0}, {1}), mouse handler={2}; this={3}", e.Location.X, e.Location.Y, OnMouseMove == null ? "null" : "not null", RuntimeHelpers.GetHashCode(this).ToString("X"));
            }

            OnMouseMove?.Invoke(e.Location.X, e.Location.Y);
        }

        private string ValidateSvrAddr(string svrAddr)
        {
            svrAddr = svrAddr.Trim(new char[] { ' ' });

            if (svrAddr.Contains("http://"))
            {
                if (svrAddr.IndexOf("http://", StringComparison.Ordinal) == 0)
                    return svrAddr;

                SDKHelper.ShowStatusMsg(lblStatus, null, "MilestoneAxCtrl: Invalid servers address: '" + svrAddr + "'");
                // The status label is set before throwing, so the host sees the message even if it
                // ignores the exception.
                throw new ArgumentException("MilestoneAxCtrl: http:// cannot be in the middle of address", "MilestoneAxCtrl");
            }

            if (svrAddr.Contains("https://"))
            {
                if (svrAddr.IndexOf("https://", StringComparison.Ordinal) == 0)
                    return svrAddr;

                SDKHelper.ShowStatusMsg(lblStatus, null, "MilestoneAxCtrl: Invalid servers address: '" + svrAddr + "'");
                throw new ArgumentException("MilestoneAxCtrl: https:// cannot be in the middle of address", "MilestoneAxCtrl");
            }

            return "http://" + svrAddr;
        }

        /// <summary>
        /// The counts are raised before any check, so a call that returns false or throws still
        /// holds a count and needs a matching Disconnect to give it back.
        /// </summary>
        public bool ConnectToServer(string svrAddress, string userName, string password, int nAuthType, bool bMilestoneEx)
        {
            lock (LockRef)
            {
                SdkRefCount++;
                _instanceRefCount++;
            }
            MilestoneEx = bMilestoneEx;
            Silog.LogMessage($"MilestoneAxCtrl: ConnectToServer: instance={SdkRefCount}; AuthType={nAuthType}");
            // ValidateSvrAddr can throw ArgumentException here, after the counts have already been
            // raised.
            _hostAddr = ValidateSvrAddr(svrAddress);

            _usrName = userName;
            _usrPassword = password;
            VideoOS.Platform.Login.AuthenticationType AuthType = VideoOS.Platform.Login.AuthenticationType.WindowsDefault;

            // Windows (0) and Basic (2) need both a user name and a password; any other value uses
            // WindowsDefault and skips this check.
            if (nAuthType == 0 || nAuthType == 2)
            {
                AuthType = (nAuthType == 0) ? VideoOS.Platform.Login.AuthenticationType.Windows : VideoOS.Platform.Login.AuthenticationType.Basic;

                if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password))
                {
                    Silog.LogError("MilestoneAxCtrl: User name or password cannot be empty if Authentication Type is Windows User: UN=" + userName);
                    // Returns before any login attempt, so no server is registered and _bLogin is
                    // unchanged.
                    return false;
                }
            }

            Silog.LogMessage($"MilestoneAxCtrl:...ConnectToServer: {svrAddress} - Auth={AuthType}");

            this._authType = nAuthType;
            Silog.LogMessage($"MilestoneAxCtrl: ConnectToServer: Check {this._hostAddr}...ulen={userName?.Length ?? 0}; plen={password?.Length ?? 0}; AT={AuthType}");

            return ValidateLoginCallback(this._hostAddr, "", userName, password, AuthType);
        }

        /// <summary>
        /// Builds the flat camera list from the SDK configuration of the servers already logged in;
        /// the address is only normalized and logged, and the credentials and port are only logged.
        /// It returns false only when the configuration has no items, and true otherwise, even when
        /// exceptions were caught.
        /// </summary>
        public bool ScanForCameras(string svrAddress, string userName, string password, int port)
        {
            Silog.LogMessage($"MilestoneAxCtrl: ScanForCameras: : svrAddress={string.IsNullOrEmpty(svrAddress)}");
            Silog.LogMessage($"MilestoneAxCtrl: ScanForCameras: : userName={string.IsNullOrEmpty(userName)}");
            Silog.LogMessage($"MilestoneAxCtrl: ScanForCameras: : password={string.IsNullOrEmpty(password)}");
            Silog.LogMessage($"MilestoneAxCtrl: ScanForCameras: : port={port}");

            // Camera IDs already added in this scan, used to skip a camera that appears under more
            // than one group.
            var cameraIds = new SortedDictionary<string, bool>();

            svrAddress = ValidateSvrAddr(svrAddress);
            Silog.LogMessage("MilestoneAxCtrl: ScanForCameras: servers: " + svrAddress);
            // Waits half a second before reading the configuration items.
            System.Threading.Thread.Sleep(500);

            List<Item> svrItems = Configuration.Instance.GetItems();
            Silog.LogMessage($"MilestoneAxCtrl: ScanForCameras: number of servers: {svrItems.Count}");
            // An empty configuration leaves Cameras unchanged and reports false.
            if (svrItems.Count == 0)
            {
                return false;
            }

            try
            {
                foreach (Item svrItem in svrItems)
                {
                    // Only server items are walked; other top-level kinds are logged and skipped.
                    if (svrItem.FQID.Kind != Kind.Server)
                    {
                        Silog.LogMessage($"MilestoneAxCtrl: ScanForCameras: Name={svrItem.Name}; Skipping non-Server type: {Kind.DefaultTypeToNameTable[svrItem.FQID.Kind]}");
                        continue;
                    }

                    try
                    {
                        List<Item> cameraGroupItems = svrItem.GetChildren();
                        Silog.LogMessage($"MilestoneAxCtrl: ScanForCameras: Name={svrItem.Name}/{svrItem.FQID}; number of camera groups: {cameraGroupItems.Count}; type: {Kind.DefaultTypeToNameTable[svrItem.FQID.Kind]}");

                        foreach (var cameraGroup in cameraGroupItems)
                        {
                            // At the group level only items of camera kind are walked; other kinds
                            // are skipped.
                            if (cameraGroup.FQID.Kind != Kind.Camera)
                            {
                                Silog.LogMessage($"MilestoneAxCtrl: ScanForCameras: Grp Name={cameraGroup.Name}; Skipping type: {Kind.DefaultTypeToNameTable[cameraGroup.FQID.Kind]}");
                                continue;
                            }

                            List<Item> bankCameraItems = cameraGroup.GetChildren();
                            Silog.LogMessage($"MilestoneAxCtrl: ScanForCameras: Grp Name={cameraGroup.Name}; type: {Kind.DefaultTypeToNameTable[cameraGroup.FQID.Kind]}; number of camera groups: {bankCameraItems.Count}");

                            foreach (var bankCamera in bankCameraItems)
                            {
                                // Groups reported as having no children are skipped without
                                // calling GetChildren.
                                if (bankCamera.HasChildren == VideoOS.Platform.HasChildren.No)
                                {
                                    Silog.LogMessage($"MilestoneAxCtrl: ScanForCameras: Grp Name={cameraGroup.Name}; Skipping type due to no children: {Kind.DefaultTypeToNameTable[cameraGroup.FQID.Kind]}");
                                    continue;
                                }

                                List<Item> cameraItems = bankCamera.GetChildren();

                                Silog.LogMessage($"MilestoneAxCtrl: ScanForCameras: Server={svrItem.Name} Camera Group={bankCamera.Name}; number of cameras: {cameraItems.Count}");

                                foreach (var cameraItem in cameraItems)
                                {
                                    if (cameraItem.FQID.Kind != Kind.Camera)
                                    {
                                        Silog.LogMessage($"MilestoneAxCtrl: ScanForCameras: Server={svrItem.Name}; Skipping non-Server type: {Kind.DefaultTypeToNameTable[svrItem.FQID.Kind]}");
                                        continue;
                                    }

                                    string str = cameraItem.FQID.ObjectId.ToString();
                                    // The first occurrence of an ID wins; later copies from other
                                    // groups are skipped.
                                    if (cameraIds.ContainsKey(str))
                                    {
                                        Silog.LogMessage($"MilestoneAxCtrl: ScanForCameras: Server={svrItem.Name}; Skipping due to duplicate camera string ({str}): {Kind.DefaultTypeToNameTable[svrItem.FQID.Kind]}");
                                        continue;
                                    }

                                    var cam = new MilestoneCamera();
                                    var szName = cameraItem.Name;
                                    // Apostrophes are stripped from the display name; the ID and
                                    // the item keep the original values.
                                    if (szName.IndexOf('\'') >= 0)
                                    {
                                        // remove the apostrophe to avoid breaking javascript
                                        szName = cameraItem.Name.Replace("'","");
                                    }
                                    cam.ID = str;
                                    cameraIds[cam.ID] = true;
                                    cam.Name = szName;
                                    // A camera counts as PTZ when its folder type is anything but
                                    // No, or when its "PTZ" property equals "Yes" ignoring case.
                                    cam.IsPTZ = (cameraItem.FQID.FolderType != FolderType.No || (cameraItem.Properties.ContainsKey("PTZ") && string.Compare(cameraItem.Properties["PTZ"], "Yes", StringComparison.OrdinalIgnoreCase) == 0));
                                    cam.Item = cameraItem;

                                    Silog.LogMessage($"MilestoneAxCtrl: ScanForCameras: Server={svrItem.Name}, Adding Camera: ID={{{cam.ID}}} - Name='{cam.Name}': {cam.IsPTZ}; Children?={cameraItem.HasChildren}; FT={cameraItem.FQID.FolderType}; T={Kind.DefaultTypeToNameTable[cameraItem.FQID.Kind]}");
                                    Cameras.Add(cam);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Caught per server, so a failure in one server's subtree is reported to
                        // the SDK handler and the loop moves on to the next server.
                        EnvironmentManager.Instance.ExceptionHandler("MilestoneAxCtrl: ScanForCameras", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                EnvironmentManager.Instance.ExceptionHandler("MilestoneAxCtrl: ScanForCameras", ex);
            }

            return true;
        }
        /// <summary>
        /// Builds a tree instead of a flat list: each camera group under a server is added as a
        /// Type 1 entry with ParentID 9999, and each of its children is handed to
        /// MilestoneGroupSearch with that group's ObjectID as parent. Return values and server
        /// filtering match ScanForCameras.
        /// </summary>
        public bool ScanForCamerasEx(string svrAddress, string userName, string password, int port)
        {
            Silog.LogMessage($"MilestoneAxCtrl: ScanForCamerasEx: : svrAddress={string.IsNullOrEmpty(svrAddress)}");
            Silog.LogMessage($"MilestoneAxCtrl: ScanForCamerasEx: : userName={string.IsNullOrEmpty(userName)}");
            Silog.LogMessage($"MilestoneAxCtrl: ScanForCamerasEx: : password={string.IsNullOrEmpty(password)}");
            Silog.LogMessage($"MilestoneAxCtrl: ScanForCamerasEx: : port={port}");

            // IDs are recorded in this dictionary but not used to skip anything, so a camera
            // reachable through two folders is added twice.
            var cameraIds = new SortedDictionary<string, bool>();

            svrAddress = ValidateSvrAddr(svrAddress);
            Silog.LogMessage("MilestoneAxCtrl: ScanForCamerasEx: servers: " + svrAddress);
            System.Threading.Thread.Sleep(500);

            List<Item> svrItems = Configuration.Instance.GetItems();
            Silog.LogMessage($"MilestoneAxCtrl: ScanForCamerasEx: number of servers: {svrItems.Count}");
            if (svrItems.Count == 0)
            {
                return false;
            }

            try
            {
                foreach (Item svrItem in svrItems)
                {
                    if (svrItem.FQID.Kind != Kind.Server)
                    {
                        Silog.LogMessage($"MilestoneAxCtrl: ScanForCamerasEx: Name={svrItem.Name}; Skipping non-Server type: {Kind.DefaultTypeToNameTable[svrItem.FQID.Kind]}");
                        continue;
                    }

                    try
                    {
                        List<Item> cameraGroupItems = svrItem.GetChildren();
                        Silog.LogMessage($"MilestoneAxCtrl: ScanForCamerasEx: Name={svrItem.Name}/{svrItem.FQID}; number of camera groups: {cameraGroupItems.Count}; type: {Kind.DefaultTypeToNameTable[svrItem.FQID.Kind]}");

                        foreach (var cameraGroup in cameraGroupItems)
                        {
                            if (cameraGroup.FQID.Kind != Kind.Camera)
                            {
                                Silog.LogMessage($"MilestoneAxCtrl: ScanForCamerasEx: Grp Name={cameraGroup.Name}; Skipping type: {Kind.DefaultTypeToNameTable[cameraGroup.FQID.Kind]}");
                                continue;
                            }

                            List<Item> bankCameraItems = cameraGroup.GetChildren();
                            Silog.LogMessage($"MilestoneAxCtrl: ScanForCamerasEx: Grp Name={cameraGroup.Name}; type: {Kind.DefaultTypeToNameTable[cameraGroup.FQID.Kind]}; number of camera groups: {bankCameraItems.Count}");

                            foreach (var bankCamera in bankCameraItems)
                            {
                                if (bankCamera.HasChildren == VideoOS.Platform.HasChildren.No)
                                {
                                    Silog.LogMessage($"MilestoneAxCtrl: ScanForCamerasEx: Grp Name={cameraGroup.Name}; Skipping type due to no children: {Kind.DefaultTypeToNameTable[cameraGroup.FQID.Kind]}");
                                    continue;
                                }

                                MilestoneCamera cam = new MilestoneCamera();
                                cam.ID = bankCamera.FQID.ObjectId.ToString();
                                // The Int32 is read from the first four bytes of the GUID's
                                // ToByteArray, and is what ParentID of child entries refers to.
                                cam.ObjectID = BitConverter.ToInt32(bankCamera.FQID.ObjectId.ToByteArray(), 0);
                                cam.ParentID = 9999; // special server object ID to know this is the server.
                                cam.Name = bankCamera.Name;
                                cam.Type = 1; // group
                                Cameras.Add(cam);

                                List<Item> cameraItems = bankCamera.GetChildren();

                                Silog.LogMessage($"MilestoneAxCtrl: ScanForCamerasEx: Server={svrItem.Name} Camera Group={bankCamera.Name}; number of cameras: {cameraItems.Count}");

                                foreach (var cameraItem in cameraItems)
                                {
                                    // Children of the group are searched here; the group entry
                                    // itself was already added above.
                                    MilestoneGroupSearch(cameraItem, svrItem, cam.ObjectID, cameraIds);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        EnvironmentManager.Instance.ExceptionHandler("MilestoneAxCtrl: ScanForCamerasEx", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                EnvironmentManager.Instance.ExceptionHandler("MilestoneAxCtrl: ScanForCamerasEx", ex);
            }

            return true;
        }

        /// <summary>
        /// Adds cameraItem if it is a camera, or as a group if it is a user-defined folder, then
        /// goes through its children. Camera children are added under it, and other children are
        /// searched in turn only inside user-defined folders. cameraIds records IDs but is not
        /// checked here.
        /// </summary>
        public void MilestoneGroupSearch(Item cameraItem, Item svrItem, Int64 parentObjectID, SortedDictionary<string, bool> cameraIds)
        {
            // str is this item's GUID text; cam is filled and added only when the item is a
            // user-defined folder, and its ObjectID is then the parent passed down to nested
            // folders.
            var str = cameraItem.FQID.ObjectId.ToString();
            MilestoneCamera cam = new MilestoneCamera();
            // Check if this is a camera, append if so.
            List<Item> cameras;
            // A camera item is added as Type 2 under parentObjectID, and its own children are
            // still examined below.
            if (cameraItem.FQID.Kind == Kind.Camera)
            {
                MilestoneCamera cur_camera = new MilestoneCamera();
                var szName = cameraItem.Name;
                if (szName.IndexOf('\'') >= 0)
                {
                    // remove the apostrophe to avoid breaking javascript
                    szName = cameraItem.Name.Replace("'", "");
                }
                cur_camera.ID = str;
                cameraIds[cur_camera.ID] = true;
                cur_camera.Name = szName;
                cur_camera.ObjectID = BitConverter.ToInt32(cameraItem.FQID.ObjectId.ToByteArray(), 0);
                cur_camera.ParentID = parentObjectID;
                cur_camera.IsPTZ = (cameraItem.FQID.FolderType != FolderType.No || (cameraItem.Properties.ContainsKey("PTZ") && string.Compare(cameraItem.Properties["PTZ"], "Yes", StringComparison.OrdinalIgnoreCase) == 0));
                cur_camera.Item = cameraItem;
                cur_camera.Type = 2; // cameras
                Silog.LogMessage($"MilestoneAxCtrl: ScanForCamerasEx: Server={svrItem.Name}, Adding Camera: ID={{{cur_camera.ID}}} - Name='{cur_camera.Name}': {cur_camera.IsPTZ}; Children?={cameraItem.HasChildren}; FT={cameraItem.FQID.FolderType}; T={Kind.DefaultTypeToNameTable[cameraItem.FQID.Kind]}");
                Cameras.Add(cur_camera);
            }
            else
            {
                // Non-camera items that are not user-defined folders add no entry, but their
                // direct camera children are still added below.
                if (cameraItem.FQID.FolderType == FolderType.UserDefined)
                {
                    cam.ObjectID = BitConverter.ToInt32(cameraItem.FQID.ObjectId.ToByteArray(), 0);
                    cam.ParentID = parentObjectID;
                    cam.Name = cameraItem.Name;
                    cam.ID = str;
                    cam.Type = 1; // group
                    Cameras.Add(cam);
                }
            }

            // Resolve any children here by parsing apart group objects
            cameras = cameraItem.GetChildren();
            // Camera children get ParentID from this item's GUID, read the same way as ObjectID,
            // so they hang under this item even when it added no entry of its own.
            if (cameras.Count > 0)
            {
                foreach (var camitem in cameras)
                {
                    if (camitem.FQID.Kind == Kind.Camera)
                    {
                        MilestoneCamera cur_camera = new MilestoneCamera();
                        var szName = camitem.Name;
                        if (szName.IndexOf('\'') >= 0)
                        {
                            // remove the apostrophe to avoid breaking javascript
                            szName = camitem.Name.Replace("'", "");
                        }
                        cur_camera.ID = camitem.FQID.ObjectId.ToString();
                        cameraIds[cur_camera.ID] = true;
                        cur_camera.Name = szName;
                        cur_camera.ObjectID = BitConverter.ToInt32(camitem.FQID.ObjectId.ToByteArray(), 0);
                        cur_camera.ParentID = BitConverter.ToInt32(cameraItem.FQID.ObjectId.ToByteArray(), 0);
                        cur_camera.IsPTZ = (camitem.FQID.FolderType != FolderType.No || (camitem.Properties.ContainsKey("PTZ") && string.Compare(camitem.Properties["PTZ"], "Yes", StringComparison.OrdinalIgnoreCase) == 0));
                        cur_camera.Item = camitem;
                        cur_camera.Type = 2; // cameras
                        Silog.LogMessage($"MilestoneAxCtrl: ScanForCamerasEx: Server={svrItem.Name}, Adding Camera: ID={{{cur_camera.ID}}} - Name='{cur_camera.Name}': {cur_camera.IsPTZ}; Children?={camitem.HasChildren}; FT={camitem.FQID.FolderType}; T={Kind.DefaultTypeToNameTable[camitem.FQID.Kind]}");
                        Cameras.Add(cur_camera);
                    } else
                    {
                        // Only when this item is a user-defined folder are its non-camera children
                        // searched in turn, with this folder's ObjectID as their parent.
                        if (cameraItem.FQID.FolderType == FolderType.UserDefined)
                        {
                            MilestoneGroupSearch(camitem, svrItem, cam.ObjectID, cameraIds);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns Cameras as held, without scanning, so it is empty until one of the scan methods
        /// has run and again after Disconnect.
        /// </summary>
        public MilestoneCameraColl GetCameraList()
        {
            return Cameras;
        }

        /// <summary>
        /// Releases the viewer, the playback controller and the camera and preset lists, and lowers
        /// SdkRefCount by one while this instance holds a connection. It runs both from the host and
        /// from HandleTimeChanged at the end of playback.
        /// </summary>
        public void Disconnect()
        {
            Silog.LogMessage($"MilestoneAxCtrl.Disconnect '{this._hostAddr}'");

            if (_imageViewer != null)
            {
                // In live mode the mouse handler is unhooked only if ViewLiveVideo hooked it; in
                // playback mode the time receiver is unregistered instead.
                if (EnvironmentManager.Instance.Mode == Mode.ClientLive)
                {
                    Silog.LogMessage($"MilestoneAxCtrl: Disconnect: AllowDrop={_imageViewer.AllowDrop}");
                    Silog.LogMessage("MilestoneAxCtrl: Unregister MouseMove");
                    if (_bPtz)
                        _imageViewer.MouseMoveEvent -= new MouseEventHandler(OnViewMouseMoveEvent);
                }
                else if (EnvironmentManager.Instance.Mode == Mode.ClientPlayback)
                {
                    Silog.LogMessage("MilestoneAxCtrl: Unregister events for Playback...");
                    EnvironmentManager.Instance.UnRegisterReceiver(_playbackTimeReceiver);
                }

                // The viewer leaves the panel before it is disconnected, closed and disposed, so
                // the panel never holds a disposed control.
                videoPanel.Controls.Remove(_imageViewer);
                _imageViewer.Disconnect();
                _imageViewer.Close();
                _imageViewer.Dispose();
                _imageViewer = null;
            }

            if (_playbackFqid != null)
            {
                // Releasing the controller makes the next archive view generate a new one.
                ClientControl.Instance.ReleasePlaybackController(_playbackFqid);
                _playbackFqid = null;
            }

            _camera = null;
            this._startDateTime = null;
            this._endDateTime = null;

            // _bLogin is cleared even though the SDK still has the server registered; Shutdown is
            // what removes servers.
            _bLogin = false;
            _bPtz = false;
            Cameras.Clear();
            Presets?.Clear();

            // Playback's end disconnects before the host does, and only the first of the two gives
            // the connection back.
            lock (LockRef)
            {
                if (_instanceRefCount > 0)
                {
                    _instanceRefCount--;
                    SdkRefCount--;
                }
            }
            Silog.LogMessage($"MilestoneAxCtrl: Disconnect: ref={SdkRefCount}");
            // Lets the next connection log its first five mouse moves again.
            _mouseMoveLogCount = 0;
        }

        /// <summary>
        /// Servers are removed only when no instance still holds a connection. A count below zero is
        /// set back to zero.
        /// </summary>
        public void Shutdown()
        {
            Silog.LogMessage($"MilestoneAxCtrl.Shutdown: Shutdown connection to '{this._hostAddr}'; Ref = {SdkRefCount}");

            // With zero or fewer connections held by any instance, all servers are removed from
            // the SDK.
            if (SdkRefCount <= 0)
            {
                VideoOS.Platform.SDK.Environment.RemoveAllServers();

                lock (LockRef)
                {
                    if (SdkRefCount < 0)
                        SdkRefCount = 0;
                }
            }
        }

        /// <summary>
        /// Hooked only by archive views; a click selects the viewer.
        /// </summary>
        private void _imageViewer_ClickEvent(object sender, EventArgs e)
        {
            if (_imageViewer != null) _imageViewer.Selected = true;
        }

        /// <summary>
        /// Returns the first entry whose ID matches camID exactly and case-sensitively; when none
        /// matches, it logs, shows the message on lblStatus and returns null. It never scans.
        /// </summary>
        private MilestoneCamera FindCamera(string camID)
        {
            var cam = Cameras.Where(c => c.ID.Equals(camID));
            if (cam == null || cam.Count() < 1)
            {
                string szMsg = "Camera '" + camID + "' cannot be found on the server!";
                Silog.LogError(szMsg);
                SDKHelper.ShowStatusMsg(lblStatus, null, szMsg);
                return null;
            }
            return cam.First();
        }

        /// <summary>
        /// Scans first if the list is empty, then needs exactly one entry with the ID; two entries
        /// with the same ID, as the tree scan can produce, count as not found and return null after
        /// showing the message.
        /// </summary>
        private Item FindCameraItem(string camID)
        {
            if (Cameras.Count == 0)
            {
                if (MilestoneEx)
                {
                    ScanForCamerasEx(_hostAddr, _usrName, _usrPassword, _authType);
                }
                else
                {
                    ScanForCameras(_hostAddr, _usrName, _usrPassword, _authType);
                }
            }

            var cam = Cameras.Where(c => c.ID.Equals(camID));
            if (cam == null || cam.Count() != 1)
            {
                string szMsg = "MilestoneAxCtrl: Camera '" + camID + "' cannot be found on the server!";
                Silog.LogError(szMsg);
                SDKHelper.ShowStatusMsg(lblStatus, null, szMsg);
                return null;
            }

            return cam.First().Item;
        }

        /// <summary>
        /// Must run after the viewer is created and before Initialize; the timestamp shows only in
        /// playback mode and digital zoom only in live mode, so the SDK mode has to be switched
        /// before this call.
        /// </summary>
        private void SetupImageViewer(MilestoneCamera cam)
        {
            _imageViewer.CameraFQID = cam.Item.FQID;
            _imageViewer.EnableVisibleHeader = true;
            _imageViewer.EnableVisibleLiveIndicator = true;
            _imageViewer.EnableMouseControlledPtz = false;
            // Both mouse-driven PTZ options are off; PTZ moves go through the explicit move
            // commands below.
            _imageViewer.EnableMousePtzEmbeddedHandler = false;
            _imageViewer.MaintainImageAspectRatio = true;
            _imageViewer.EnableVisibleCameraName = true;
            _imageViewer.EnableVisibleTimeStamp = EnvironmentManager.Instance.Mode == Mode.ClientPlayback;
            _imageViewer.EnableDigitalZoom = EnvironmentManager.Instance.Mode == Mode.ClientLive;
        }

        /// <summary>
        /// Shows live video from one camera: an empty ID returns false, an empty list is scanned
        /// first, and the current viewer is torn down before a new one is built in ClientLive mode.
        /// Returns true only once the new viewer is initialized and connected.
        /// </summary>
        public bool ViewLiveVideo(string camID, bool bPtz)
        {
            Silog.LogMessage("MilestoneAxCtrl: ViewLiveVideo");

            if (string.IsNullOrEmpty(camID))
            {
                Silog.LogError("MilestoneAxCtrl: ViewLiveVideo: empty/null camera ID");
                return false;
            }

            if (Cameras == null)
                Silog.LogMessage("MilestoneAxCtrl: cameras are null (camera='" + camID + "')!!!");
            else
                Silog.LogMessage($"MilestoneAxCtrl.ViewLiveVideo: camera='{camID}'; cam#={Cameras.Count}");

            if (Cameras != null && Cameras.Count < 1)
            {
                Silog.LogMessage("MilestoneAxCtrl: before calling ScanForCameras");
                if (MilestoneEx)
                {
                    ScanForCamerasEx(_hostAddr, _usrName, _usrPassword, _authType);
                }
                else
                {
                    ScanForCameras(_hostAddr, _usrName, _usrPassword, _authType);
                }

                // Still empty after scanning: _bLogin decides whether the user is told the login
                // failed or that the list is empty.
                if (Cameras.Count < 1)
                {
                    if (!_bLogin)
                    {
                        Silog.LogError("MilestoneAxCtrl: ViewLiveVideo: you failed to login!");
                        SDKHelper.ShowStatusMsg(lblStatus, null, "You failed to login to server '" + this._hostAddr + "'");
                    }
                    else
                    {
                        Silog.LogError("MilestoneAxCtrl: ViewLiveVideo: empty camera list");
                        SDKHelper.ShowStatusMsg(lblStatus, null, "Camera list is empty");
                    }
                    return false;
                }
            }

            Silog.LogMessage("MilestoneAxCtrl: before calling FindCamera");
            MilestoneCamera cam = FindCamera(camID);
            // A camera from the tree scan's group entries has no Item, so it cannot be viewed and
            // returns false here.
            if (cam == null || cam.Item == null)
            {
                Silog.LogError($"MilestoneAxCtrl: ViewLiveVideo: Camera ({camID}) cannot be found out of {Cameras.Count}!");
                return false;
            }

            Silog.LogMessage("MilestoneAxCtrl: ViewLiveVideo: '" + cam.Item.FQID.ObjectIdString + "'; " + cam.Name + "; " + cam.ToString());
            if (_imageViewer != null)
            {
                // The time receiver is unregistered only if the SDK is still in playback mode,
                // matching how Disconnect unhooks it.
                if (EnvironmentManager.Instance.Mode == Mode.ClientPlayback)
                    EnvironmentManager.Instance.UnRegisterReceiver(_playbackTimeReceiver);
                _imageViewer.Disconnect();
                _imageViewer.Close();
                _imageViewer.Dispose();
                _imageViewer = null;
            }

            // Clearing the panel removes the old viewer and also the status label and playback
            // panel that InitializeComponent placed there.
            videoPanel.Controls.Clear();
            try
            {
                // The mode changes before the viewer is created, so SetupImageViewer sees
                // ClientLive when it reads the mode.
                if (EnvironmentManager.Instance.Mode != Mode.ClientLive)
                    EnvironmentManager.Instance.Mode = Mode.ClientLive;

                _imageViewer = ClientControl.Instance.GenerateImageViewerControl();

                Silog.LogMessage("MilestoneAxCtrl: An image viewer instance is created for '" + cam.Name + "'");

                _imageViewer.Dock = DockStyle.Fill;

                // Drops are enabled on the viewer; OnDragEnter_imageViewer accepts them as Copy
                // and OnDragDrop_imageViewer only logs.
                _imageViewer.AllowDrop = true;
                _imageViewer.DragEnter += new DragEventHandler(OnDragEnter_imageViewer);
                _imageViewer.DragDrop += new DragEventHandler(OnDragDrop_imageViewer);

                videoPanel.Controls.Add(_imageViewer);

                SetupImageViewer(cam);
                // _bPtz records whether the handler was hooked, so Disconnect unhooks it only in
                // that case.
                if (bPtz) _imageViewer.MouseMoveEvent += new MouseEventHandler(OnViewMouseMoveEvent);
                _bPtz = bPtz;

                Silog.LogMessage($"MilestoneAxCtrl: Before An image viewer instance is initialized for '{cam.Name}'; Mode={EnvironmentManager.Instance.Mode}");
                // Initialize must come before Connect; SetupImageViewer has already set the camera
                // FQID it uses.
                _imageViewer.Initialize();
                Silog.LogMessage("MilestoneAxCtrl: After the image viewer instance is initialized for '" + cam.Name + "'");

                _imageViewer.Connect();
                Silog.LogMessage("MilestoneAxCtrl: An image viewer instance is connected for '" + cam.Name + "'");

                // _camera is set only after a successful connect; the PTZ methods and the
                // camera-name getters read it.
                _camera = cam;
                _imageViewer.Selected = true;
                return true;
            }
            catch (Exception ex)
            {
                // On failure the error is logged and false returned; a viewer created before the
                // exception stays in _imageViewer and in the panel.
                Silog.LogMessage("MilestoneAxCtrl: ViewLiveVideo: {0}", ex);
            }

            return false;
        }

        private void OnDragEnter_imageViewer(object sender, DragEventArgs e)
        {
            Silog.LogMessage("MilestoneAxCtrl: OnDragEnter_imageViewer");
            // Accepting Copy is what allows a drop on the viewer at all.
            e.Effect = DragDropEffects.Copy;
        }

        private void OnDragDrop_imageViewer(object sender, DragEventArgs e)
        {
            Silog.LogMessage("MilestoneAxCtrl: OnDragDrop_imageViewer");
        }

        /// <summary>
        /// Plays recorded video from startDateTime: the viewer is rebuilt in ClientPlayback mode
        /// and tied to the shared playback controller, which is told to switch mode, jump to the
        /// start and play forward at speed 1. A time receiver is then registered so
        /// HandleTimeChanged can stop at endDateTime. Returns false if the list stays empty, the
        /// camera or its item is missing, or an exception is thrown.
        /// </summary>
        public bool ViewArchiveVideo(string camId, DateTime startDateTime, DateTime endDateTime)
        {
            Silog.LogMessage("MilestoneAxCtrl: ViewArchiveVideo camera='" + camId + "' between " + startDateTime.ToString(CultureInfo.CurrentCulture) + " and " + endDateTime.ToString(CultureInfo.CurrentCulture));

            if (Cameras.Count < 1)
            {
                if (MilestoneEx)
                {
                    ScanForCamerasEx(_hostAddr, _usrName, _usrPassword, _authType);
                }
                else
                {
                    ScanForCameras(_hostAddr, _usrName, _usrPassword, _authType);
                }

                if (Cameras.Count < 1)
                {
                    Silog.LogError("MilestoneAxCtrl: ViewArchiveVideo: empty camera list");
                    return false;
                }
            }

            MilestoneCamera cam = FindCamera(camId);
            if (cam == null || cam.Item == null)
            {
                Silog.LogError($"MilestoneAxCtrl: ViewArchiveVideo: Camera ({camId}) cannot be found out of {Cameras.Count}!");
                return false;
            }

            Silog.LogMessage("MilestoneAxCtrl: ViewArchiveVideo: '" + cam.Item.FQID.ObjectIdString + "'; " + cam.Name + "; " + cam.ToString());
            if (_imageViewer != null)
            {
                // Unregisters the previous archive view's receiver before a new one is registered
                // further down.
                if (EnvironmentManager.Instance.Mode == Mode.ClientPlayback)
                    EnvironmentManager.Instance.UnRegisterReceiver(_playbackTimeReceiver);
                _imageViewer.Disconnect();
                _imageViewer.Close();
                _imageViewer.Dispose();
                _imageViewer = null;
            }

            videoPanel.Controls.Clear();

            try
            {
                // The mode changes before the viewer is created, so SetupImageViewer enables the
                // timestamp and leaves digital zoom off.
                if (EnvironmentManager.Instance.Mode != Mode.ClientPlayback)
                    EnvironmentManager.Instance.Mode = Mode.ClientPlayback;

                _imageViewer = ClientControl.Instance.GenerateImageViewerControl();

                Silog.LogMessage("MilestoneAxCtrl: An image viewer instance is created for '" + cam.Name + "'");

                _imageViewer.Dock = DockStyle.Fill;

                // Archive viewers select themselves on click; live viewers get the drag handlers
                // instead.
                _imageViewer.ClickEvent += new EventHandler(_imageViewer_ClickEvent);
                videoPanel.Controls.Add(_imageViewer);

                SetupImageViewer(cam);

                // A new controller is created only on the first archive view after Disconnect and
                // is set to fixed-interval skipping; later views reuse it as it is.
                if (_playbackFqid == null)
                {
                    _playbackFqid = ClientControl.Instance.GeneratePlaybackController();
                    EnvironmentManager.Instance.SendMessage(
                        new Message("SmartClient.PlaybackSkipModeCommand", PlaybackSkipModeData.FixedInterval), _playbackFqid);
                }

                // The controller must be set before Initialize and Connect so the viewer follows
                // it.
                _imageViewer.PlaybackControllerFQID = _playbackFqid;

                _imageViewer.Initialize();
                _imageViewer.Connect();

                // The mode change, the jump to the start (sent in UTC) and the play command are
                // sent in that order to the same controller.
                EnvironmentManager.Instance.SendMessage(new Message(MessageId.System.ModeChangeCommand, Mode.ClientPlayback), _playbackFqid);
                EnvironmentManager.Instance.SendMessage(new Message("SmartClient.PlaybackCommand", new PlaybackCommandData
                {
                    Command = "Goto",
                    DateTime = startDateTime.ToUniversalTime(),
                }), _playbackFqid);

                EnvironmentManager.Instance.SendMessage(new Message("SmartClient.PlaybackCommand", new PlaybackCommandData
                    {
                        Command = "PlayForward",
                        Speed = 1,
                    }), _playbackFqid);

                // The handle is kept so that Disconnect, or the next view, can unregister it in
                // playback mode. Each archive view registers a new receiver.
                _playbackTimeReceiver =
                    EnvironmentManager.Instance.RegisterReceiver(
                        OnPlaybackTimeChanged,
                        new MessageIdFilter("SmartClient.PlaybackCurrentTimeIndication"));

                // The viewer starts browsing only after the time receiver is registered.
                _imageViewer.StartBrowse();

                _camera = cam;
                _imageViewer.Selected = true;

                // Kept only on success; _endDateTime is what HandleTimeChanged compares each time
                // indication against.
                this._startDateTime = startDateTime;
                this._endDateTime = endDateTime;
                this._speed = 1.0;
                this._direction = PlayDirection.Forward;

                // Marks playback as running, so the next PlayForward doubles the speed instead of
                // stepping.
                this._stopped = false;

                return true;
            }
            catch (Exception ex)
            {
                Silog.LogException("MilestoneAxCtrl: ViewArchiveVideo: " + ex.Message, ex);
            }

            return false;
        }

        /// <summary>
        /// ViewArchiveVideo
        /// </summary>
        /// <param name="camId"></param>
        /// <param name="szStartDateTime"></param>
        /// <param name="szEndDateTime"></param>
        /// <returns></returns>
        public bool ViewArchiveVideo2(string camId, string szStartDateTime, string szEndDateTime)
        {
            // Parses the start and end with DateTime.TryParse in the current culture; a missing or
            // unreadable start returns false, and a missing or unreadable end becomes start plus
            // one minute, so start 10:00:00 with no end plays until 10:01:00.
            DateTime endDateTime;

            if (string.IsNullOrEmpty(szStartDateTime) || !DateTime.TryParse(szStartDateTime, out DateTime startDateTime))
            {
                Silog.LogError($"MilestoneAxCtrl: ViewArchiveVideo: Invalid start time: {szStartDateTime}");
                return false;
            }

            Silog.LogMessage($"MilestoneAxCtrl: Stream start time: {szStartDateTime}");
            if (string.IsNullOrEmpty(szEndDateTime))
                endDateTime = startDateTime + new TimeSpan(0, 1, 0);
            else
            {
                Silog.LogMessage($"MilestoneAxCtrl: Stream end time: {szEndDateTime}");
                if (!DateTime.TryParse(szEndDateTime, out endDateTime))
                {
                    Silog.LogError($"MilestoneAxCtrl: ViewArchiveVideo: Invalid end time: {szEndDateTime}");
                    endDateTime = startDateTime + new TimeSpan(0, 1, 0);
                }
                Silog.LogMessage($"MilestoneAxCtrl: Stream end time used: {endDateTime.ToString(CultureInfo.CurrentCulture)}");
            }

            return ViewArchiveVideo(camId, startDateTime, endDateTime);
        }

        public void ResumeVideo()
        {
            // Like all playback controls, it does nothing unless a camera has been viewed and the
            // SDK is in playback mode.
            if (_camera == null || EnvironmentManager.Instance.Mode != Mode.ClientPlayback) return;

            this._speed = 1.0;
            string cmd = "PlayForward";

            // Plays forward without a Speed value and sets _speed to 1; _direction is left as it
            // was.
            var msg = new Message("SmartClient.PlaybackCommand", new PlaybackCommandData
            {
                Command = cmd,
            });

            EnvironmentManager.Instance.SendMessage(msg, _playbackFqid);
            this._stopped = false;
        }

        /// <summary>
        /// Steps when stopped and otherwise plays forward faster, or slows reverse play until it
        /// turns forward. Stopped: "Next" at speed 1, and _stopped stays true, so each further call
        /// steps again. Playing forward at 1: speed 2, then 4. Playing in reverse at 4: halves to
        /// 2, then 1, both sent as PlayReverse; the next halving gives 0.5, at most 0.51, so the
        /// direction becomes Forward at speed 1.
        /// </summary>
        public void PlayForward()
        {
            if (_camera == null || EnvironmentManager.Instance.Mode != Mode.ClientPlayback) return;

            string cmd = (this._stopped) ? "Next" : "PlayForward";

            if (this._direction != PlayDirection.Forward && !this._stopped)
            {
                this._speed /= 2;
                if (this._speed <= 0.51)
                {
                    this._direction = PlayDirection.Forward;
                    this._speed = 1;
                }
                cmd = (this._direction == PlayDirection.Forward) ? "PlayForward" : "PlayReverse";
            }
            else
            {
                // A speed below 1, or a stopped state, restarts at 1 instead of doubling.
                if (this._speed < 1.0 || this._stopped)
                    this._speed = 1.0;
                else
                {
                    this._speed *= 2;
                }
            }

            Message msg = new Message("SmartClient.PlaybackCommand", new PlaybackCommandData()
            {
                Command = cmd,
                Speed = this._speed,
            });

            Silog.LogMessage($"MilestoneAxCtrl: PlayForward: Camera ({_camera.Name}), {cmd}, Speed={this._speed}, Direction={this._direction}");
            EnvironmentManager.Instance.SendMessage(msg, _playbackFqid);
        }

        /// <summary>
        /// Mirror of PlayForward with the directions swapped: "Previous" steps while stopped,
        /// forward play is halved until it turns reverse at speed 1, and reverse play doubles.
        /// Unlike PlayForward it writes no log line.
        /// </summary>
        public void PlayReverse()
        {
            if (_camera == null || EnvironmentManager.Instance.Mode != Mode.ClientPlayback) return;

            string cmd = (this._stopped) ? "Previous" : "PlayReverse";

            if (this._direction != PlayDirection.Reverse && !this._stopped)
            {
                this._speed /= 2;
                if (this._speed <= 0.51)
                {
                    this._direction = PlayDirection.Reverse;
                    this._speed = 1;
                }
                cmd = (this._direction == PlayDirection.Forward) ? "PlayForward" : "PlayReverse";
            }
            else
            {
                if (this._speed < 1.0 || this._stopped)
                    this._speed = 1.0;
                else
                {
                    this._speed *= 2;
                }
            }

            Message msg = new Message("SmartClient.PlaybackCommand", new PlaybackCommandData()
            {
                Command = cmd,
                Speed = this._speed,
            });

            EnvironmentManager.Instance.SendMessage(msg, _playbackFqid);
        }

        /// <summary>
        /// Jumps to the previous sequence and sets the direction to Reverse without touching speed
        /// or _stopped, so a following PlayForward while playing starts halving from the current
        /// speed.
        /// </summary>
        public void PreviousSegment()
        {
            if (_camera == null || EnvironmentManager.Instance.Mode != Mode.ClientPlayback) return;

            Message msg = new Message("SmartClient.PlaybackCommand", new PlaybackCommandData()
            {
                Command = "PreviousSequence"
            });

            this._direction = PlayDirection.Reverse;

            EnvironmentManager.Instance.SendMessage(msg, _playbackFqid);
        }

        /// <summary>
        /// Jumps to the next sequence; direction, speed and _stopped are left unchanged.
        /// </summary>
        public void NextSegment()
        {
            if (_camera == null || EnvironmentManager.Instance.Mode != Mode.ClientPlayback) return;

            Message msg = new Message("SmartClient.PlaybackCommand", new PlaybackCommandData()
            {
                Command = "NextSequence"
            });

            EnvironmentManager.Instance.SendMessage(msg, _playbackFqid);
        }

        /// <summary>
        /// Sends PlayStop and resets the state so the next PlayForward or PlayReverse single-steps
        /// at speed 1; the mode is set to ClientPlayback again, which the guard above has already
        /// required.
        /// </summary>
        public void StopPlayback()
        {
            if (_camera == null || EnvironmentManager.Instance.Mode != Mode.ClientPlayback) return;

            var msg = new Message("SmartClient.PlaybackCommand", new PlaybackCommandData()
            {
                Command = "PlayStop"
            });

            EnvironmentManager.Instance.SendMessage(msg, _playbackFqid);

            EnvironmentManager.Instance.Mode = Mode.ClientPlayback;

            _speed = 0.0;
            this._direction = PlayDirection.Forward;
            this._stopped = true;
        }

        /// <summary>
        /// Posts a move message to the camera being viewed; camId and speed are not used, and
        /// nothing happens before a view has set _camera. The other pan, tilt and zoom methods
        /// below differ only in the direction string.
        /// </summary>
        public void PanLeft(string camId, short speed)
        {
            if (_camera == null)
                return;

            var msg = new Message("Control.PTZMoveCommand", "Left");
            EnvironmentManager.Instance.PostMessage(msg, _camera.Item.FQID);
        }

        public void PanRight(string camId, short speed)
        {
            if (_camera == null)
                return;

            var msg = new Message("Control.PTZMoveCommand", "Right");
            EnvironmentManager.Instance.PostMessage(msg, _camera.Item.FQID);
        }

        public void DownLeft(string camId, short speed)
        {
            if (_camera == null)
                return;

            var msg = new Message("Control.PTZMoveCommand", "DownLeft");
            EnvironmentManager.Instance.PostMessage(msg, _camera.Item.FQID);
        }

        public void TiltDown(string camId, short speed)
        {
            if (_camera == null)
                return;

            var msg = new Message("Control.PTZMoveCommand", "Down");
            EnvironmentManager.Instance.PostMessage(msg, _camera.Item.FQID);
        }

        public void TiltUp(string camId, short speed)
        {
            if (_camera == null)
                return;

            var msg = new Message("Control.PTZMoveCommand", "Up");
            EnvironmentManager.Instance.PostMessage(msg, _camera.Item.FQID);
        }

        public void UpLeft(string camId, short speed)
        {
            if (_camera == null)
                return;

            var msg = new Message("Control.PTZMoveCommand", "UpLeft");
            EnvironmentManager.Instance.PostMessage(msg, _camera.Item.FQID);
        }

        public void UpRight(string camId, short speed)
        {
            if (_camera == null)
                return;

            var msg = new Message("Control.PTZMoveCommand", "UpRight");
            EnvironmentManager.Instance.PostMessage(msg, _camera.Item.FQID);
        }

        public void DownRight(string camId, short speed)
        {
            if (_camera == null)
                return;

            var msg = new Message("Control.PTZMoveCommand", "DownRight");
            EnvironmentManager.Instance.PostMessage(msg, _camera.Item.FQID);
        }

        /// <summary>
        /// Zoom uses the same move message with "ZoomIn"; like the others it targets the viewed
        /// camera, not camId.
        /// </summary>
        public void ZoomIn(string camId, short speed)
        {
            if (_camera == null)
                return;

            var msg = new Message("Control.PTZMoveCommand", "ZoomIn");
            EnvironmentManager.Instance.PostMessage(msg, _camera.Item.FQID);
        }

        public void ZoomOut(string camId, short speed)
        {
            if (_camera == null)
                return;

            var msg = new Message("Control.PTZMoveCommand", "ZoomOut");
            EnvironmentManager.Instance.PostMessage(msg, _camera.Item.FQID);
        }

        /// <summary>
        /// "(n/a)" is returned until a view succeeds and again after Disconnect.
        /// </summary>
        public string GetCameraId()
        {
            return (_camera != null) ? _camera.ID : "(n/a)";
        }

        public string GetCameraName()
        {
            return (_camera != null) ? _camera.Name : "(n/a)";
        }

        /// <summary>
        /// Get a count of the number of presets this camera has.
        /// </summary>
        /// <param name="camID"></param>
        /// <returns></returns>
        public int GetNumberOfPtz(string camID)
        {
            // Counts the children of the camera's item as its presets; it may start a scan through
            // FindCameraItem and returns 0 when the camera is not found or has no child list.
            var cam = FindCameraItem(camID);
            if (cam == null)
            {
                Silog.LogError($"MilestoneAxCtrl: GetNumberOfPtz: Camera ({camID}) cannot be found out of {Cameras.Count}!");
                return 0;
            }

            List<Item> ptzPresetItems = cam.GetChildren();
            return ptzPresetItems?.Count ?? 0;
        }

        /// <summary>
        /// Refresh the presets per camera. Call this first before doing any operation on presets. It will load it into the master list Presets.
        /// </summary>
        /// <param name="camID"></param>
        /// <returns></returns>
        public MilestonePresets GetPtzList(string camID)
        {
            // Returns null without touching Presets when the camera is not found; otherwise
            // Presets holds this camera's presets, each with its GUID text as ID, which is what
            // GotoPresetIndex matches.
            var cam = FindCameraItem(camID);
            if (cam == null)
            {
                Silog.LogError($"MilestoneAxCtrl: GetPtzList: Camera ({camID}) cannot be found out of {Cameras.Count}!");
                return null;
            }

            // Each call replaces the presets held with this camera's.
            if (Presets == null)
                Presets = new MilestonePresets();
            Presets.Clear();

            var ptzPresetItems = cam.GetChildren();
            foreach (var ptz in ptzPresetItems)
            {
                var p = new MilestonePreset
                {
                    ID = ptz.FQID.ObjectId.ToString(),
                    Name = ptz.Name
                };

                Presets.Add(p);
            }

            Silog.LogMessage($"MilestoneAxCtrl: GetPtzList: {Presets.Count}");
            return Presets;
        }

        /// <summary>
        /// Seek to the specified preset index for a particular camera.
        /// </summary>
        /// <param name="camId">The camera to operate on</param>
        /// <param name="presetId">The presedt index</param>
        public void GotoPresetIndex(string camId, string presetId)
        {
            // Matches presetId exactly, with case, against the GUID text of each preset under the
            // camera, and triggers the preset only when exactly one matches; no match or several
            // matches do nothing.
            var cam = FindCameraItem(camId);
            if (cam == null)
            {
                Silog.LogError($"MilestoneAxCtrl: GetPtzList: Camera ({camId}) cannot be found out of {Cameras.Count}!");
                return;
            }

            List<Item> ptzPresetItems = cam.GetChildren();
            var foundItem = ptzPresetItems?.Where(c => presetId.Equals(c.FQID.ObjectId.ToString()));

            int count = 0;
            // ReSharper disable once UnusedVariable
            foreach (var _ in foundItem) count++;
            if (count != 1) return;

            // The trigger is sent to the preset item's FQID, not to the camera.
            var msg = new Message(MessageId.Control.TriggerCommand);
            EnvironmentManager.Instance.SendMessage(msg, foundItem.First().FQID);
        }
    }
}
