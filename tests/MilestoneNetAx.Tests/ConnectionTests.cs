/*
 * xUnit tests that drive MilestoneAxCtrl through the members of ControlFixture (Ctrl, Connect,
 * Status, Record, Sent, GatePtz). They cover the COM registration keys, login with right and wrong
 * credentials, the flat and tree camera scans, presets, and teardown through Disconnect and
 * Shutdown.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using MilestoneNetAx.Model;
using Xunit;

namespace MilestoneNetAx.Tests
{
    public class ConnectionTests : ControlFixture
    {
        [Fact]
        public void RegisterWritesTheControlKeysAndUnregisterRemovesThem()
        {
            // The control's CLSID key, with a trailing backslash so that each subkey name can be
            // appended to it.
            string clsid = @"CLSID\{B744B5A8-80BB-4A7E-A7F3-24599FC0243A}\";

            MilestoneAxCtrl.Register(typeof(MilestoneAxCtrl));
            Assert.NotNull(Registry.ClassesRoot.OpenSubKey(clsid + "Control"));
            // ActiveXCtrlHelper writes the assembly's Guid as the TypeLib value and the assembly
            // version's major.minor as Version.
            Assert.Equal("{6C1F4B2E-93A7-4D58-8E0B-F27A35D9C1B6}", Registry.ClassesRoot.OpenSubKey(clsid + "TypeLib").GetValue(""));
            Assert.Equal("1.0", Registry.ClassesRoot.OpenSubKey(clsid + "Version").GetValue(""));
            // Only the presence of MiscStatus is checked, not its value.
            Assert.NotNull(Registry.ClassesRoot.OpenSubKey(clsid + "MiscStatus").GetValue(""));

            MilestoneAxCtrl.Unregister(typeof(MilestoneAxCtrl));
            // Unregister deletes just these four subkeys, so the CLSID key itself is not checked
            // here.
            Assert.All(new[] { "Control", "MiscStatus", "TypeLib", "Version" }, key => Assert.Null(Registry.ClassesRoot.OpenSubKey(clsid + key)));
        }

        [Fact]
        public void ConnectToServerLogsInOnlyWithTheSitesCredentials()
        {
            // Auth type 2 sends the name and password; a wrong password gives false and leaves the
            // login failure in the status label.
            Assert.False(Ctrl.ConnectToServer("localhost", "admin", "wrong", 2, false));
            Assert.Contains("Cannot login to server", Status);
            // A host other than the site's address fails as well, even with the right credentials.
            Assert.False(Ctrl.ConnectToServer("otherhost", "admin", "admin123", 2, false));
            Assert.False(Ctrl.ConnectToServer("localhost", "admin", "", 2, false));
            // An address with a URL appended throws instead of returning false.
            Assert.Throws<ArgumentException>(() => Ctrl.ConnectToServer("localhost/http://x", "admin", "admin123", 2, false));
            Assert.True(Connect());
            // Any other type logs in as the current user, with no user name or password; the site
            // knows root.
            Assert.Equal(Environment.UserName == "root", Ctrl.ConnectToServer("localhost", null, null, 1, false));
            // Every call counts a connection, a failed one too; Dispose takes back one.
            for (int i = 0; i < 5; i++) Ctrl.Disconnect();
        }

        [Fact]
        public void ScanForCamerasListsEachCameraOnce()
        {
            Assert.True(Connect());
            Assert.True(Ctrl.ScanForCameras("localhost", "admin", "admin123", 80));

            MilestoneCameraColl cameras = Ctrl.GetCameraList();
            // Parking and Reception sit in two groups each in the tree test, yet each is listed
            // once here.
            Assert.Equal(new[] { "Front door", "Gate PTZ", "Loading bay", "Parking", "Reception" }, cameras.Select(c => c.Name).OrderBy(n => n));
            // Each ID is unique, so no camera appears twice.
            Assert.Equal(cameras.Count, cameras.Select(c => c.ID).Distinct().Count());
            Assert.Equal(new[] { "Gate PTZ", "Parking" }, cameras.Where(c => c.IsPTZ).Select(c => c.Name).OrderBy(n => n));
        }

        [Fact]
        public void ScanForCamerasExKeepsTheGroupTree()
        {
            Assert.True(Connect(ex: true));
            Assert.True(Ctrl.ScanForCamerasEx("localhost", "admin", "admin123", 80));

            MilestoneCameraColl tree = Ctrl.GetCameraList();
            var groups = tree.Where(c => c.Type == 1).ToDictionary(c => c.Name);
            // Top groups have 9999 as their ParentID, and a nested group has its parent's
            // ObjectID.
            Assert.Equal(9999, groups["Entrance"].ParentID);
            Assert.Equal(9999, groups["Yard"].ParentID);
            Assert.Equal(groups["Entrance"].ObjectID, groups["Lobby"].ParentID);
            // Single pairs each camera with its group by ParentID, which requires the groups'
            // ObjectIDs to be unique. A camera placed in two groups gives two entries.
            string[] placed = tree.Where(c => c.Type == 2).Select(c => c.Name + " in " + groups.Values.Single(g => g.ObjectID == c.ParentID).Name).OrderBy(n => n).ToArray();
            Assert.Equal(new[] { "Front door in Entrance", "Gate PTZ in Entrance", "Loading bay in Yard", "Parking in Entrance", "Parking in Yard", "Reception in Lobby", "Reception in Yard" }, placed);
        }

        [Fact]
        public void PresetsAreListedAndTriggered()
        {
            // Recording starts before Connect, so Sent holds every TriggerCommand sent after it.
            Record("Control.TriggerCommand");
            Assert.True(Connect());

            Assert.Equal(2, Ctrl.GetNumberOfPtz(GatePtz));
            Assert.Equal(new[] { "Gate", "Road" }, Ctrl.GetPtzList(GatePtz).Select(p => p.Name));
            Ctrl.GotoPresetIndex(GatePtz, "d2000000-0000-4000-8000-000000000002");
            Assert.Equal(new Guid("d2000000-0000-4000-8000-000000000002"), Assert.Single(Sent).Destination.ObjectId);

            // An unknown camera gives 0 here, and null from GetPtzList, instead of throwing.
            Assert.Equal(0, Ctrl.GetNumberOfPtz("no-such-camera"));
            Assert.Null(Ctrl.GetPtzList("no-such-camera"));
            Assert.Contains("'no-such-camera' cannot be found", Status);
        }

        [Fact]
        public void DisconnectClearsTheListsAndShutdownRemovesTheServers()
        {
            Assert.True(Connect());
            Assert.True(Ctrl.ScanForCameras("localhost", "admin", "admin123", 80));
            // The count is taken after the connection, so Disconnect must lower it by exactly one.
            int references = MilestoneAxCtrl.SdkRefCount;

            Ctrl.Disconnect();
            Assert.Empty(Ctrl.GetCameraList());
            Assert.Equal(references - 1, MilestoneAxCtrl.SdkRefCount);

            Ctrl.Shutdown();
            // After Shutdown the servers are removed, so a scan fails even with the right
            // credentials.
            Assert.False(Ctrl.ScanForCameras("localhost", "admin", "admin123", 80));
        }
    }
}
