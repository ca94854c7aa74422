// Stand-in for the video SDK's core types (VideoOS.Platform, .Messaging, .Login): items and their
// ids, the configuration of the logged-in site, and the message bus. Only the members that the
// control calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security;
using System.Threading;
using VideoOS.Platform.Messaging;

namespace VideoOS.Platform
{
    public enum Mode { ClientSetup, ClientLive, ClientPlayback }

    public enum FolderType { No, SystemDefined, UserDefined }

    public enum HasChildren { No, Yes }

    public static class Kind
    {
        public static readonly Guid Server = new Guid("5a1d6a1e-0000-4000-8000-000000000001");
        public static readonly Guid Camera = new Guid("5a1d6a1e-0000-4000-8000-000000000002");
        public static readonly Guid Preset = new Guid("5a1d6a1e-0000-4000-8000-000000000003");
        public static readonly Guid Folder = new Guid("5a1d6a1e-0000-4000-8000-000000000004");

        /// <summary>
        /// This stub maps only four kinds; the SDK's table also names many others, such as
        /// microphones and inputs.
        /// </summary>
        public static readonly Dictionary<Guid, string> DefaultTypeToNameTable = new Dictionary<Guid, string>
        {
            { Server, "Server" }, { Camera, "Camera" }, { Preset, "Preset" }, { Folder, "Folder" },
        };
    }

    public class FQID
    {
        /// <summary>The item this id names; null for a playback controller.</summary>
        internal Item Item;

        public Guid Kind { get; set; }
        public Guid ObjectId { get; set; }
        public string ObjectIdString => ObjectId.ToString();
        public FolderType FolderType { get; set; }

        public override string ToString() => (Item != null ? Item.Name + " " : "") + "{" + ObjectId + "}";
    }

    public class Item
    {
        internal readonly List<Item> Children = new List<Item>();

        public string Name { get; set; }
        public FQID FQID { get; set; }
        public Dictionary<string, string> Properties { get; } = new Dictionary<string, string>();
        public HasChildren HasChildren => Children.Count > 0 ? HasChildren.Yes : HasChildren.No;

        public List<Item> GetChildren() => new List<Item>(Children);
    }

    public class Configuration
    {
        public static Configuration Instance { get; } = new Configuration();

        /// <summary>The top items of the site that the last login reached; none before it.</summary>
        public List<Item> GetItems() => new List<Item>(SDK.Environment.Items);
    }

    public delegate object MessageReceiver(Message message, FQID destination, FQID sender);

    public class EnvironmentManager
    {
        private class Receiver
        {
            public MessageReceiver Handler;
            public MessageIdFilter Filter;
        }

        private readonly List<Receiver> _receivers = new List<Receiver>();

        public static EnvironmentManager Instance { get; } = new EnvironmentManager();

        public Mode Mode { get; set; }
        public bool TraceFunctionCalls { get; set; }
        public bool TraceMessageCommunication { get; set; }
        public NetworkCredential LoginNetworkCredential { get; set; }
        public string LoginAuthType { get; set; }
        public CredentialCache LoginCredentialCache { get; set; }

        public object RegisterReceiver(MessageReceiver handler, MessageIdFilter filter)
        {
            var receiver = new Receiver { Handler = handler, Filter = filter };
            lock (_receivers) _receivers.Add(receiver);
            return receiver;
        }

        public void UnRegisterReceiver(object receiver)
        {
            lock (_receivers) _receivers.Remove(receiver as Receiver);
        }

        /// <summary>
        /// Hands the message to each receiver whose filter names it, or that has no filter, before it
        /// returns.
        /// </summary>
        public void SendMessage(Message message, FQID destination)
        {
            if (TraceMessageCommunication)
                Console.Error.WriteLine($"Message {message.MessageId} {message.Data} -> {destination}");
            Receiver[] receivers;
            lock (_receivers) receivers = _receivers.Where(r => r.Filter == null || r.Filter.MessageId == message.MessageId).ToArray();
            foreach (var receiver in receivers)
                receiver.Handler(message, destination, null);
        }

        /// <summary>Queues the message and returns at once; it is delivered as SendMessage does.</summary>
        public void PostMessage(Message message, FQID destination)
        {
            ThreadPool.QueueUserWorkItem(_ => SendMessage(message, destination));
        }

        public void ExceptionHandler(string source, Exception ex)
        {
            Console.Error.WriteLine($"{source}: {ex}");
        }
    }

    public class NotAuthorizedMIPException : Exception
    {
    }

    public class NotDualAuthorizedMIPException : Exception
    {
    }
}

namespace VideoOS.Platform.Messaging
{
    public class Message
    {
        public Message(string messageId, object data = null)
        {
            MessageId = messageId;
            Data = data;
        }

        public string MessageId { get; }
        public object Data { get; }
    }

    public static class MessageId
    {
        public static class Control
        {
            public const string TriggerCommand = "Control.TriggerCommand";
        }

        public static class System
        {
            public const string ModeChangeCommand = "System.ModeChangeCommand";
        }
    }

    public class MessageIdFilter
    {
        public MessageIdFilter(string messageId)
        {
            MessageId = messageId;
        }

        public string MessageId { get; }
    }

    public class PlaybackCommandData
    {
        public string Command { get; set; }
        /// <summary>For Goto, in UTC.</summary>
        public DateTime DateTime { get; set; }
        /// <summary>For PlayForward and PlayReverse; 1 is real time.</summary>
        public double Speed { get; set; } = 1;

        public override string ToString() =>
            Command == "Goto" ? $"Goto {DateTime:u}" : Command.StartsWith("Play") && Command != "PlayStop" ? $"{Command} {Speed}x" : Command;
    }

    public enum PlaybackSkipModeData { FixedInterval }
}

namespace VideoOS.Platform.Login
{
    public enum AuthenticationType { Windows, WindowsDefault, Basic }

    public static class Util
    {
        public static SecureString ToSecureString(string text)
        {
            var secure = new SecureString();
            foreach (char c in text) secure.AppendChar(c);
            secure.MakeReadOnly();
            return secure;
        }

        /// <summary>A user name of the form DOMAIN\user is split into its domain and user.</summary>
        public static NetworkCredential BuildNetworkCredential(string userName, SecureString password, string authType)
        {
            string[] parts = userName.Split(new[] { '\\' }, 2);
            string user = parts[parts.Length - 1], domain = parts.Length == 2 ? parts[0] : "";
            return password == null ? new NetworkCredential(user, "", domain) : new NetworkCredential(user, password, domain);
        }
    }
}
