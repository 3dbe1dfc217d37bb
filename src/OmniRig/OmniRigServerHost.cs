/*
 * Hosts the OmniRig emulation as a COM local server and handles the register and unregister
 * switches. Run starts a dedicated MTA thread that opens one OmniRigBridge on the CAT port,
 * registers ClassFactory for the OmniRigX CLSID in suspended form and then resumes it so clients
 * can activate. Each activation builds a new OmniRigX on that shared bridge and records a weak
 * reference to it, and bridge status and parameter events are fanned out to every object still
 * alive. A polling loop leaves once no object has been alive for longer than IdleExit, revoking
 * the class object before the bridge is disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using FT710Remote.Cat;
using static FT710Remote.OmniRig.RigAccess;

namespace FT710Remote.OmniRig
{
    /// <summary>
    /// OmniRig emulation server: 710 Console.exe started with -omnirig-server registers
    /// the OmniRigX class object as a local COM server, serves every client from one
    /// CAT bridge and exits once no OmniRigX object has been alive for a while.
    /// </summary>
    internal static class OmniRigServerHost
    {
        /// <summary>
        /// OmniRigRegistration writes this argument into the LocalServer32 command line, so a
        /// process that COM starts always carries it.
        /// </summary>
        public const string ServerArgument = "-omnirig-server";
        public const string PortArgument = "-port";
        public const string RegisterArgument = "-omnirig-register";
        public const string UnregisterArgument = "-omnirig-unregister";

        /// <summary>Exit after this long with no live OmniRigX object.</summary>
        private static readonly TimeSpan IdleExit = TimeSpan.FromSeconds(15);

        // CoRegisterClassObject context and flags.
        private const int CLSCTX_LOCAL_SERVER = 0x4;
        private const int REGCLS_MULTIPLEUSE = 0x1;
        private const int REGCLS_SUSPENDED = 0x4;

        /// <summary>
        /// Non-null only while RunServer is running; Create reads it to build objects.
        /// </summary>
        private static OmniRigBridge _bridge;
        private static readonly object Sync = new();
        /// <summary>
        /// Weak references, so this list never keeps alive an object that clients have released;
        /// the idle loop prunes the dead entries.
        /// </summary>
        private static readonly List<WeakReference<OmniRigX>> Objects = new();

        [DllImport("ole32.dll")]
        private static extern int CoRegisterClassObject(ref Guid clsid,
            [MarshalAs(UnmanagedType.IUnknown)] object factory, int context, int flags, out uint cookie);

        [DllImport("ole32.dll")]
        private static extern int CoRevokeClassObject(uint cookie);

        [DllImport("ole32.dll")]
        private static extern int CoResumeClassObjects();

        public static bool IsServerLaunch(string[] args)
            => args.Contains(ServerArgument, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Handles -omnirig-register / -omnirig-unregister. True when consumed.
        /// </summary>
        public static bool TryRunCommandLine(string[] args, out int exitCode)
        {
            exitCode = 0;
            bool register = args.Contains(RegisterArgument, StringComparer.OrdinalIgnoreCase);
            bool unregister = args.Contains(UnregisterArgument, StringComparer.OrdinalIgnoreCase);
            if (!register && !unregister) return false;

            try
            {
                // When both switches are present, unregister wins. Any exception from either call
                // turns into exit code 1.
                if (unregister)
                {
                    OmniRigRegistration.Unregister();
                }
                else
                {
                    OmniRigRegistration.Register();
                }
            }
            catch { exitCode = 1; }
            return true;
        }

        /// <summary>The CAT port: -port wins, else the TCP port the console is using.</summary>
        public static int PortFrom(string[] args)
        {
            // The value after -port is used only if it parses and lies within 1024–65535. For
            // example, "-port 80" falls through to the saved settings, and a fixed default is used
            // if loading them throws.
            int idx = Array.FindIndex(args, a => a.Equals(PortArgument, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0 && idx + 1 < args.Length && int.TryParse(args[idx + 1], out int arg)
                && arg is >= 1024 and <= 65535) return arg;

            try { return CatShareSettings.Load().RawTcpPort; }
            catch { return 4533; }
        }

        /// <summary>
        /// Runs the COM server until the idle timeout. Returns the process exit code.
        /// </summary>
        public static int Run(int rawCatPort)
        {
            int exitCode = 0;
            // The lambda writes exitCode through the closure, and Join makes sure it is set before
            // it is read.
            var thread = new Thread(() => exitCode = RunServer(rawCatPort)) { Name = "Omni-Rig server" };
            // Free-threaded: the server thread needs no message pump while it sleeps.
            thread.SetApartmentState(ApartmentState.MTA);
            thread.Start();
            thread.Join();
            return exitCode;
        }

        private static int RunServer(int rawCatPort)
        {
            using var bridge = new OmniRigBridge(rawCatPort);
            // The bridge is published before the class object is registered, so a normal
            // activation never finds it null.
            _bridge = bridge;

            // Bridge events reach every live object.
            bridge.StatusChanged += () => ForEachObject(o => o.FireStatus(1));
            // The rig number is always 1 because only Rig1 is bound to the bridge.
            bridge.ParamsChanged += bits => ForEachObject(o => o.FireParams(1, bits));

            var clsid = new Guid("0839E8C6-ED30-4950-8087-966F970F0CAE");
            // With MULTIPLEUSE, this one process serves every client through the same factory.
            // SUSPENDED keeps activations waiting until CoResumeClassObjects runs.
            int hr = CoRegisterClassObject(ref clsid, new ClassFactory(), CLSCTX_LOCAL_SERVER,
                REGCLS_MULTIPLEUSE | REGCLS_SUSPENDED, out uint cookie);
            // On failure the method exits with code 2, and the using declaration still disposes
            // the bridge.
            if (hr < 0) return 2;
            CoResumeClassObjects();

            try
            {
                // The idle clock starts at launch, so a server that no client ever reaches also
                // exits after the timeout.
                DateTime idleSince = DateTime.UtcNow;
                while (true)
                {
                    Thread.Sleep(2000);

                    // Collect so objects the clients have released drop out of the list.
                    GC.Collect();
                    // Waiting for finalizers lets released objects clear their weak references
                    // before the live count below is taken.
                    GC.WaitForPendingFinalizers();

                    bool alive;
                    lock (Sync)
                    {
                        Objects.RemoveAll(w => !w.TryGetTarget(out _));
                        alive = Objects.Count > 0;
                    }

                    // Example: if the last object is found dead at a poll, exit happens at the
                    // first poll more than 15 s later, which is about 16 s after that poll.
                    if (alive) idleSince = DateTime.UtcNow;
                    else if (DateTime.UtcNow - idleSince > IdleExit) break;
                }
            }
            finally
            {
                // The class object is revoked and _bridge cleared before the using disposes the
                // bridge. A late CreateInstance then throws in Create, and the factory turns that
                // into a failure HRESULT.
                CoRevokeClassObject(cookie);
                _bridge = null;
            }
            return 0;
        }

        private static OmniRigX Create()
        {
            var bridge = _bridge ?? throw new InvalidOperationException("The Omni-Rig server is not running.");
            var obj = new OmniRigX(bridge);
            lock (Sync) Objects.Add(new WeakReference<OmniRigX>(obj));
            return obj;
        }

        private static void ForEachObject(Action<OmniRigX> action)
        {
            // Live objects are copied under the lock and the handlers are called outside it, so
            // client callbacks never run while Sync is held.
            List<OmniRigX> live = new();
            lock (Sync)
            {
                foreach (var w in Objects)
                    if (w.TryGetTarget(out var o)) live.Add(o);
            }
            foreach (var o in live) action(o);
        }

        // ---------------- COM class factory ----------------

        [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
        private sealed class ClassFactory : IClassFactory
        {
            private const int CLASS_E_NOAGGREGATION = unchecked((int)0x80040110);

            public int CreateInstance(IntPtr outer, ref Guid riid, out IntPtr ppv)
            {
                ppv = IntPtr.Zero;
                // Aggregation is not supported.
                if (outer != IntPtr.Zero) return CLASS_E_NOAGGREGATION;

                try
                {
                    // GetIUnknownForObject returns a counted reference. QueryInterface adds the
                    // caller's own reference, and the finally block releases the temporary one.
                    IntPtr unk = Marshal.GetIUnknownForObject(Create());
                    try { return Marshal.QueryInterface(unk, in riid, out ppv); }
                    finally { Marshal.Release(unk); }
                }
                catch (Exception ex)
                {
                    // An exception with a zero HResult is reported as E_FAIL, so failure is never
                    // returned as success.
                    return ex.HResult != 0 ? ex.HResult : unchecked((int)0x80004005);
                }
            }

            /// <summary>
            /// Lock requests are ignored; the idle loop alone decides when the process ends.
            /// </summary>
            public int LockServer(bool lockServer) => 0;
        }

        [ComImport]
        [Guid("00000001-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IClassFactory
        {
            [PreserveSig]
            int CreateInstance(IntPtr outer, ref Guid riid, out IntPtr ppv);

            [PreserveSig]
            int LockServer([MarshalAs(UnmanagedType.Bool)] bool lockServer);
        }
    }
}
