/*
 * Parses the command line and hands one-shot commands to Collector. Otherwise it runs Collector
 * under a named mutex, so only one instance runs per selected device. An exception from Run is
 * recorded in failure.json with the time and the exception type name, and the process then ends
 * through libc _exit with the computed code. Code 0 means success, 1 a caught failure, and 2 a bad
 * argument or an instance already running.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;
using System.Threading;

namespace ObsaVia
{
    public static class Program
    {
        /// <summary>
        /// _exit ends the process at once, skipping .NET shutdown and exit handlers, which is why
        /// Main flushes the console first.
        /// </summary>
        [DllImport("libc", EntryPoint = "_exit")]
        private static extern void ExitImmediately(int status);

        [STAThread]
        public static int Main(string[] args)
        {
            int code = Run(args);
            try { Console.Out.Flush(); Console.Error.Flush(); } catch { }
            ExitImmediately(code);
            // Only satisfies the signature, because _exit does not return.
            return code;
        }

        private static int Run(string[] args)
        {
            try
            {
                // --device must come first. It is stripped here so the checks below see the same
                // argument shapes with or without it.
                if (args.Length >= 2 && args[0] == "--device") { Collector.SelectDevice(args[1]); var forwarded = new string[args.Length - 2]; Array.Copy(args, 2, forwarded, 0, forwarded.Length); args = forwarded; }
                if (args.Length == 1 && args[0] == "--configure") { Collector.Configure(); return 0; }
                if (args.Length == 2 && args[0] == "--self-test") { Collector.SelfTest(args[1]); return 0; }
                if (args.Length == 2 && args[0] == "--sdk-check") { Collector.SdkCheck(args[1]); return 0; }
                int seconds = 0; bool register = false;
                // The value must be between 30 and 600 inclusive. For example, 45 passes, while 20
                // or a non-number returns 2.
                if (args.Length == 2 && args[0] == "--registration-test")
                {
                    if (!int.TryParse(args[1], out seconds) || seconds < 30 || seconds > 600) return 2;
                    register = true;
                }
                else if (args.Length != 0) return 2;
                // The default device keeps a fixed mutex name and any other device gets a
                // per-device name. The Global prefix makes the name machine-wide.
                using (var mutex = new Mutex(false, Collector.SelectedDevice == new Configuration().DeviceId ? "Global\\CyvoNixNetSdkV137Pilot" : "Global\\CyvoNixNetSdk-" + Collector.SelectedDevice))
                {
                    bool locked = false;
                    try
                    {
                        // A zero timeout means a second instance returns 2 at once instead of
                        // waiting.
                        locked = mutex.WaitOne(0);
                        if (!locked) return 2;
                        new Collector().Run(register, seconds);
                    }
                    finally { if (locked) mutex.ReleaseMutex(); }
                }
                return 0;
            }
            catch (Exception ex)
            {
                // The nested try keeps an error while writing this record from replacing exit code
                // 1.
                try { Collector.AtomicJson(Path.Combine(Collector.Root, "failure.json"), new { failedAtUtc = DateTime.UtcNow.ToString("o"), reason = ex.GetType().Name }); } catch { }
                return 1;
            }
        }
    }

    public sealed class MediaJob { public string id, kind; public int channel; public string fromUtc,toUtc,expiresAtUtc; }
    /// <summary>
    /// These defaults stay when the JSON omits a field: 7 days and 5120 MB.
    /// </summary>
    public sealed class MediaPolicy { public int days = 7; public int quotaMb = 5120; }
    public sealed class LiveJob { public string id,deviceId,expiresAtUtc; public int channel; }
}
