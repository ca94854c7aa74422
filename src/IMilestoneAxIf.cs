/*
 * Declares what MilestoneAxCtrl exposes over COM: the methods a host calls by name (the example
 * host does this through reflection, converting each argument from text), the dispatch interface
 * that carries the OnMouseMove and OnVideoDisconn events to the host, and a playback direction
 * enum. The fixed Guid attributes give the interfaces their COM identities.
 */
using System;
using System.Runtime.InteropServices;
using MilestoneNetAx.Model;

namespace MilestoneNetAx
{
    /// <summary>
    /// The calls that a COM host makes on MilestoneAxCtrl.
    /// </summary>
    [ComVisible(true)]
    [Guid("3F0E9C5D-6B1A-4E27-9A43-2D8C7B51E604")]
    public interface IMilestoneAxIf
    {
        /// <summary>
        /// In the tests, nAuthType 2 checks userName and password against the site, and 1 logs in
        /// as the current user with both null. A wrong or empty password, or another host, gives
        /// false, but an address that holds a URL throws ArgumentException.
        /// </summary>
        bool ConnectToServer(string svrAddress, string userName, string password, int nAuthType, bool bMilestoneEx);
        bool ScanForCameras(string svrAddress, string userName, string password, int port);
        /// <summary>
        /// ScanForCameras lists each camera once, but this fills GetCameraList with groups (Type 1)
        /// and cameras (Type 2) linked by ParentID, so a camera that sits in two groups appears
        /// twice.
        /// </summary>
        bool ScanForCamerasEx(string svrAddress, string userName, string password, int port);
        MilestoneCameraColl GetCameraList();
        void Disconnect();
        void Shutdown();
        bool ViewLiveVideo(string camID, bool bPtz);
        bool ViewArchiveVideo(string camId, DateTime startDateTime, DateTime endDateTime);
        bool ViewArchiveVideo2(string camId, string szStartDateTime, string szEndDateTime);
        void ResumeVideo();
        void PlayForward();
        void PlayReverse();
        void PreviousSegment();
        void NextSegment();
        void StopPlayback();
        void PanLeft(string camId, short speed);
        void PanRight(string camId, short speed);
        void DownLeft(string camId, short speed);
        void TiltDown(string camId, short speed);
        void TiltUp(string camId, short speed);
        void UpLeft(string camId, short speed);
        void UpRight(string camId, short speed);
        void DownRight(string camId, short speed);
        void ZoomIn(string camId, short speed);
        void ZoomOut(string camId, short speed);
        string GetCameraId();
        string GetCameraName();
        /// <summary>
        /// In the tests this counts the camera's presets: 2 for the PTZ camera, whose GetPtzList
        /// has Gate and Road. An unknown id gives 0 and a status message, and GetPtzList gives null
        /// for it.
        /// </summary>
        int GetNumberOfPtz(string camID);
        MilestonePresets GetPtzList(string camID);
        /// <summary>
        /// presetId is the preset's object id as a Guid string; the tests see exactly one
        /// Control.TriggerCommand sent to that id.
        /// </summary>
        void GotoPresetIndex(string camId, string presetId);
    }

    /// <summary>
    /// The events that MilestoneAxCtrl raises to a COM host.
    /// </summary>
    [ComVisible(true)]
    [Guid("8D27A1F4-0C6E-4B95-B3D2-71E5A9C40F18")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IMilestoneAxCtrlEvents
    {
        /// <summary>
        /// Dispatch hosts bind their event handlers by these ids.
        /// </summary>
        [DispId(1)]
        void OnMouseMove(int x, int y);

        [DispId(2)]
        void OnVideoDisconn();
    }

    public enum PlayDirection
    {
        Forward,
        Reverse
    }
}
