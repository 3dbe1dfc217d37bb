using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace FT710Remote.OmniRig
{
    /// <summary>
    /// Per-user registry registration of the OmniRigX COM server: this program, started
    /// with the server argument, is the local server and OmniRig.tlb the type library.
    /// </summary>
    internal static class OmniRigRegistration
    {
        /// <summary>Marker value that identifies registrations we own.</summary>
        private const string Marker = "710Console";

        // Standard OLE marshalers (PSOAInterface and PSDispatch).
        private const string PsOleAutomation = "{00020424-0000-0000-C000-000000000046}";
        private const string PsDispatch = "{00020420-0000-0000-C000-000000000046}";

        /// <summary>
        /// Must match the Guid on OmniRigX and the one passed to CoRegisterClassObject.
        /// </summary>
        private static string Clsid => "{0839E8C6-ED30-4950-8087-966F970F0CAE}";
        private static string LibId => "{4FE359C5-A58F-459D-BE95-CA559FB4F270}";

        public static string TypeLibraryPath => Path.Combine(AppContext.BaseDirectory, "OmniRig", "OmniRig.tlb");

        /// <summary>True when HKCU's LocalServer32 entry already points at this program.</summary>
        public static bool IsRegistered(string exePath = null)
        {
            // ProcessPath can be null, and an unknown path counts as not registered.
            exePath ??= Environment.ProcessPath;
            if (exePath == null) return false;

            using var classes = OpenClasses(RegistryView.Registry64, writable: false);
            using var server = classes?.OpenSubKey($@"CLSID\{Clsid}\LocalServer32");
            // Uses Contains rather than equality because the stored value wraps the path in quotes
            // and adds the server argument.
            return server?.GetValue(null) is string value
                && value.Contains(exePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>True when a real OmniRig.exe process is running.</summary>
        public static bool RealOmniRigRunning()
        {
            // Any failure to list processes is reported as not running.
            try { return Process.GetProcessesByName("OmniRig").Length > 0; }
            catch { return false; }
        }

        /// <summary>
        /// Claims the OmniRigX class in HKCU: this program becomes the local server,
        /// OmniRig.tlb the typelib, and the four marshaled interfaces get the standard OLE
        /// marshalers — the dispatch marshaler for the event interface.
        /// Idempotent; every key written carries the marker so Unregister removes only ours.
        /// </summary>
        public static void Register(string exePath = null)
        {
            exePath ??= Environment.ProcessPath
                ?? throw new InvalidOperationException("710 Console's program path is unknown.");

            string tlb = TypeLibraryPath;
            if (!File.Exists(tlb))
                throw new FileNotFoundException("Omni-Rig's type library is missing from the 710 Console folder.", tlb);

            // 64-bit and 32-bit views, so 32-bit clients find the same records.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                // Opening for write creates Software\Classes when it is missing.
                using var root = OpenClasses(view, writable: true)
                    ?? throw new InvalidOperationException("Cannot open the registry.");

                // CLSID\{0839E8C6-...}
                using (var clsid = root.CreateSubKey($@"CLSID\{Clsid}"))
                {
                    clsid.SetValue(null, "OmniRigX Object (710 Console)");
                    // Marks the key as ours; DeleteIfOurs removes only keys that carry this value.
                    clsid.SetValue(Marker, "1");
                    // LocalServer32 launches this program as the server instance.
                    using (var ls32 = clsid.CreateSubKey("LocalServer32"))
                        ls32.SetValue(null, $"\"{exePath}\" {OmniRigServerHost.ServerArgument}");
                    using (var proginst = clsid.CreateSubKey("ProgID"))
                        proginst.SetValue(null, "OmniRig.OmniRigX");
                    using (var tl = clsid.CreateSubKey("TypeLib"))
                        tl.SetValue(null, LibId);
                    using (var ver = clsid.CreateSubKey("Version"))
                        ver.SetValue(null, "1.0");
                }

                // OmniRig.OmniRigX\CLSID
                using (var progId = root.CreateSubKey("OmniRig.OmniRigX"))
                {
                    progId.SetValue(null, "OmniRigX Object (710 Console)");
                    progId.SetValue(Marker, "1");
                    using var pidClsid = progId.CreateSubKey("CLSID");
                    pidClsid.SetValue(null, Clsid);
                }

                // Interface\{iid}: marshalers serializing through our typelib.
                foreach (var (iid, name, ps) in Interfaces)
                {
                    using var intf = root.CreateSubKey($@"Interface\{iid}");
                    intf.SetValue(null, name);
                    intf.SetValue(Marker, "1");
                    // Both proxy-stub value names are written with the same marshaler.
                    using (var ps32 = intf.CreateSubKey("ProxyStubClsid32"))
                        ps32.SetValue(null, ps);
                    using (var ps64 = intf.CreateSubKey("ProxyStubClsid"))
                        ps64.SetValue(null, ps);
                    using var itlb = intf.CreateSubKey("TypeLib");
                    itlb.SetValue(null, LibId);
                    itlb.SetValue("Version", "1.0");
                }

                // Type library.
                using (var lib = root.CreateSubKey($@"TypeLib\{LibId}\1.0"))
                {
                    lib.SetValue(null, "OmniRig Library");
                    lib.SetValue(Marker, "1");
                    // One type library file serves both the 32-bit and the 64-bit entries.
                    using (var win32 = lib.CreateSubKey(@"0\win32"))
                        win32.SetValue(null, tlb);
                    using (var win64 = lib.CreateSubKey(@"0\win64"))
                        win64.SetValue(null, tlb);
                    using (var flags = lib.CreateSubKey("FLAGS"))
                        flags.SetValue(null, "0");
                    using (var help = lib.CreateSubKey("HELPDIR"))
                        help.SetValue(null, Path.GetDirectoryName(tlb));
                }
            }
        }

        /// <summary>Removes only what this program registered.</summary>
        public static void Unregister()
        {
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using var root = OpenClasses(view, writable: true);
                if (root == null) continue;

                DeleteIfOurs(root, $@"CLSID\{Clsid}");
                DeleteIfOurs(root, "OmniRig.OmniRigX");
                foreach (var iface in Interfaces)
                    DeleteIfOurs(root, $@"Interface\{iface.Iid}");
                DeleteIfOurs(root, $@"TypeLib\{LibId}\1.0");

                // The TypeLib\{libid} parent has no marker of its own; drop it only when empty.
                using (var parent = root.OpenSubKey($@"TypeLib\{LibId}"))
                {
                    // A missing parent key is null and fails the pattern, so it is skipped.
                    if (parent is { SubKeyCount: 0, ValueCount: 0 })
                    {
                        // Closes the handle before the tree is deleted. The using statement then
                        // disposes the key a second time.
                        parent.Dispose();
                        try { root.DeleteSubKeyTree($@"TypeLib\{LibId}", throwOnMissingSubKey: false); }
                        catch { }
                    }
                }
            }
        }

        private static void DeleteIfOurs(RegistryKey classes, string path)
        {
            using (var key = classes.OpenSubKey(path))
            {
                // A key without the marker, such as another program's registration, is left
                // untouched.
                if (key?.GetValue(Marker) == null) return;
            }
            // A failed delete is ignored, so unregistering carries on with the remaining keys.
            try { classes.DeleteSubKeyTree(path, throwOnMissingSubKey: false); }
            catch { }
        }

        private static RegistryKey OpenClasses(RegistryView view, bool writable = false)
        {
            using var hkcu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view);
            // A read-only open returns null when Software\Classes is absent; callers handle that
            // null.
            return writable ? hkcu.CreateSubKey(@"Software\Classes") : hkcu.OpenSubKey(@"Software\Classes");
        }

        // Interface registry blocks: the four marshaled interfaces and their marshalers
        // (oleaut32 serializes marshaled calls through OmniRig.tlb).
        private static readonly (string Iid, string Name, string Marshaler)[] Interfaces =
        {
            ("{501A2858-3331-467A-837A-989FDEDACC7D}", "IOmniRigX", PsOleAutomation),
            ("{D30A7E51-5862-45B7-BFFA-6415917DA0CF}", "IRigX", PsOleAutomation),
            ("{3DEE2CC8-1EA3-46E7-B8B4-3E7321F2446A}", "IPortBits", PsOleAutomation),
            ("{2219175F-E561-47E7-AD17-73C4D8891AA1}", "IOmniRigXEvents", PsDispatch),
        };
    }
}
