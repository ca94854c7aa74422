using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace MilestoneNetAx.Common
{
    /// <summary>
    /// Writes and removes the registry keys that make a COM class an ActiveX control, beside the
    /// ones regasm writes.
    /// </summary>
    public static class ActiveXCtrlHelper
    {
        // OLEMISC_RECOMPOSEONRESIZE | CANTLINKINSIDE | INSIDEOUT | ACTIVATEWHENVISIBLE | SETCLIENTSITEFIRST
        private const int OleMiscStatus = 131457;

        public static void RegasmRegisterControl(Type t)
        {
            using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(ClsidKey(t)))
            {
                key.CreateSubKey("Control").Close();
                using (RegistryKey misc = key.CreateSubKey("MiscStatus"))
                    misc.SetValue("", OleMiscStatus.ToString());
                // GetTypeLibGuidForAssembly isn't implemented under Mono; the typelib takes the
                // assembly's Guid.
                using (RegistryKey typeLib = key.CreateSubKey("TypeLib"))
                    typeLib.SetValue("", "{" + t.Assembly.GetCustomAttribute<GuidAttribute>().Value + "}");
                Version version = t.Assembly.GetName().Version;
                using (RegistryKey ver = key.CreateSubKey("Version"))
                    ver.SetValue("", $"{version.Major}.{version.Minor}");
            }
        }

        public static void RegasmUnregisterControl(Type t)
        {
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(ClsidKey(t), true))
            {
                if (key == null) return;
                foreach (string name in new[] { "Control", "MiscStatus", "TypeLib", "Version" })
                    key.DeleteSubKey(name, false);
            }
        }

        private static string ClsidKey(Type t) => @"CLSID\" + t.GUID.ToString("B");
    }
}
