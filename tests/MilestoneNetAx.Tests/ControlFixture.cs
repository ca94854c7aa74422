/*
 * Gives each test a MilestoneAxCtrl docked in a shown form, logged into the site described by
 * site.xml next to the test binaries, plus a log of platform messages matching chosen message ids.
 * Tests call Connect, then drive the control and use Record to capture messages and Pump to let
 * the UI process them until a condition holds. Dispose unregisters the receivers before
 * disconnecting and shutting down the control. Tests run one at a time because they share
 * EnvironmentManager.Instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using VideoOS.Platform;
using VideoOS.Platform.Messaging;
using Xunit;
using Message = VideoOS.Platform.Messaging.Message;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MilestoneNetAx.Tests
{
    /// <summary>
    /// A control on a shown form, logged into the sample site, and the messages sent to receivers
    /// registered through EnvironmentManager.
    /// </summary>
    public abstract class ControlFixture : IDisposable
    {
        protected const string GatePtz = "c1000000-0000-4000-8000-000000000001";
        protected const string FrontDoor = "c2000000-0000-4000-8000-000000000002";

        /// <summary>
        /// Registration handles from Record, kept so Dispose can unregister each one.
        /// </summary>
        private readonly List<object> _receivers = new List<object>();
        /// <summary>
        /// Written from receiver callbacks and read by tests, so both sides lock the list itself.
        /// </summary>
        protected readonly List<(Message Message, FQID Destination)> Sent = new List<(Message, FQID)>();
        protected readonly Form Form = new Form();
        protected readonly MilestoneAxCtrl Ctrl;

        static ControlFixture()
        {
            // Runs once, before any fixture is built, so every control instance reads the same
            // site file.
            Environment.SetEnvironmentVariable("VIDEOOS_SITE_FILE", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "site.xml"));
        }

        protected ControlFixture()
        {
            Ctrl = new MilestoneAxCtrl { Dock = DockStyle.Fill };
            Form.Controls.Add(Ctrl);
            Form.Show();
        }

        /// <summary>
        /// Passing true for ex is forwarded as the last ConnectToServer argument.
        /// </summary>
        protected bool Connect(bool ex = false) => Ctrl.ConnectToServer("localhost", "admin", "admin123", 2, ex);

        /// <summary>
        /// Searches the whole control tree and takes the first match, so it throws if no lblStatus
        /// exists.
        /// </summary>
        protected string Status => Ctrl.Controls.Find("lblStatus", true)[0].Text;

        /// <summary>
        /// One receiver per id, each filtered to that exact message id; the callback returns null.
        /// </summary>
        protected void Record(params string[] messageIds)
        {
            foreach (string id in messageIds)
                _receivers.Add(EnvironmentManager.Instance.RegisterReceiver((m, dest, sender) =>
                {
                    lock (Sent) Sent.Add((m, dest));
                    return null;
                }, new MessageIdFilter(id)));
        }

        /// <summary>
        /// Ends on the condition or after ms milliseconds without failing, so callers assert
        /// afterwards.
        /// </summary>
        protected static void Pump(Func<bool> until, int ms = 5000)
        {
            var watch = Stopwatch.StartNew();
            while (!until() && watch.ElapsedMilliseconds < ms)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            _receivers.ForEach(EnvironmentManager.Instance.UnRegisterReceiver);
            Ctrl.Disconnect();
            Ctrl.Shutdown();
            Form.Dispose();
        }
    }
}
