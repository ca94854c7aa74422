// The example host: a form that holds MilestoneAxCtrl and does what a script host does. Each line of
// standard input names a call of IMilestoneAxIf and its arguments; the call is made by name on the
// form's thread and what came back is printed, with the control's events.
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace MilestoneNetAx.Example
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            var form = new Form { Text = "MilestoneNetAx example", Width = 640, Height = 400 };
            var ctrl = new MilestoneAxCtrl { Dock = DockStyle.Fill };
            form.Controls.Add(ctrl);
            ctrl.OnMouseMove += (x, y) => Console.WriteLine($"OnMouseMove {x} {y}");
            ctrl.OnVideoDisconn += () => Console.WriteLine("OnVideoDisconn");
            form.Shown += (sender, e) => new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                    if (line.Trim() != "") form.Invoke(new Action(() => Call(ctrl, line)));
                form.BeginInvoke(new Action(form.Close));
            }) { IsBackground = true }.Start();
            Application.Run(form);
        }

        /// <summary>Arguments are separated by spaces; one in double quotes may hold spaces.</summary>
        private static void Call(MilestoneAxCtrl ctrl, string line)
        {
            Console.WriteLine("> " + line);
            string[] words = Regex.Matches(line, "\"([^\"]*)\"|\\S+").Cast<Match>()
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToArray();
            try
            {
                MethodInfo method = typeof(IMilestoneAxIf).GetMethod(words[0]) ?? throw new MissingMethodException(nameof(IMilestoneAxIf), words[0]);
                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length != words.Length - 1)
                    throw new ArgumentException($"{method.Name} takes {string.Join(", ", parameters.Select(p => p.ParameterType.Name + " " + p.Name))}");
                object[] args = parameters.Select((p, i) => Convert.ChangeType(words[i + 1], p.ParameterType, CultureInfo.CurrentCulture)).ToArray();
                object result = method.Invoke(ctrl, args);
                if (result is IEnumerable items && !(result is string))
                    foreach (object item in items) Console.WriteLine("  " + item);
                else if (method.ReturnType != typeof(void))
                    Console.WriteLine(result ?? "null");
            }
            catch (Exception ex)
            {
                Exception error = (ex as TargetInvocationException)?.InnerException ?? ex;
                Console.WriteLine($"{error.GetType().Name}: {error.Message}");
            }
        }
    }
}
