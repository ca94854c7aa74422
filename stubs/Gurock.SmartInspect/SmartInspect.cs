// Stand-in for Gurock.SmartInspect: only the members the control calls. While the tracer is
// enabled, each entry is written to standard error as one line: time, level, session, text.
using System;
using System.Drawing;

namespace Gurock.SmartInspect
{
    public class SmartInspect
    {
        public SmartInspect(string appName)
        {
        }

        public string Connections { get; set; }
        public bool Enabled { get; set; }

        public Session AddSession(string name)
        {
            return new Session(this, name);
        }
    }

    public class Session
    {
        private readonly SmartInspect _parent;

        internal Session(SmartInspect parent, string name)
        {
            _parent = parent;
            Name = name;
        }

        public string Name { get; }
        public Color Color { get; set; }

        public void LogMessage(string text) => Write("Message", text);
        public void LogMessage(string format, params object[] args) => Write("Message", string.Format(format, args));
        public void LogError(string text) => Write("Error", text);
        public void LogError(string format, params object[] args) => Write("Error", string.Format(format, args));
        public void LogException(string text, Exception ex) => Write("Error", text + " " + ex);

        private void Write(string level, string text)
        {
            if (_parent.Enabled)
                Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} [{Name}] {text}");
        }
    }
}
