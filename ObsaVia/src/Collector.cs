/*
 * Runs one collector per device around a native network SDK. It reads a JSON configuration and
 * machine-protected credentials, listens for recorders that register in, logs in when the
 * registration ID and peer policy allow it, subscribes to alarms and appends decoded events to
 * daily JSONL files. Native callbacks only copy data into Signal values on a bounded concurrent
 * queue, and Run's loop drains that queue on its own thread, so session, media and live state
 * change in that loop. Each loop turn also processes file-based snapshot, video and live-stream
 * jobs and rewrites status.json. SelfTest checks parsing and policy without loading the SDK, and
 * SdkCheck tests the native listener on loopback.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using static ObsaVia.Native;

namespace ObsaVia;

public sealed class Collector
{
    /// <summary>
    /// Mutable static that every path property is built from. It starts at BaseRoot, SelectDevice
    /// moves it under devices/&lt;id&gt;, and SelfTest changes it for a while and then restores it.
    /// </summary>
    public static string Root = BaseRoot;
    /// <summary>
    /// Run rejects any configuration whose DeviceId differs from this value.
    /// </summary>
    public static string SelectedDevice = "6f9f8e7f-819a-463c-a965-2cad35e7a8d4";
    /// <summary>
    /// Stays fixed whatever device is selected, so the native SDK folder and the live lock file are
    /// shared by all devices.
    /// </summary>
    public const string BaseRoot = "/var/lib/cyvonix-netsdk";
    public static void SelectDevice(string id)
    {
        // Parsing and then formatting with "D" must give back the input exactly, so only canonical
        // lowercase hyphenated GUID text passes; "../private" fails to parse, and uppercase text
        // fails the round trip. The id a default Configuration carries is also refused.
        if (!Guid.TryParseExact(id, "D", out var parsed) || parsed.ToString("D") != id || id == new Configuration().DeviceId)
            throw new InvalidOperationException("DEVICE_ID_INVALID");
        SelectedDevice = id;
        // Only validated GUID text reaches Path.Combine, so the root stays exactly one folder
        // below devices.
        Root = Path.Combine(BaseRoot, "devices", id);
    }
    /// <summary>
    /// These paths are recomputed on every access, so they follow any later change to Root.
    /// </summary>
    public static string PrivateRoot => Path.Combine(Root, "private");
    public static string ConfigPath => Path.Combine(PrivateRoot, "v137.json");
    public static string SecretPath => Path.Combine(PrivateRoot, "v137.dpapi");
    /// <summary>
    /// If this file exists, a login was blocked: Run loads its presence into authFailed at startup,
    /// and Configure deletes it after saving new credentials.
    /// </summary>
    private static string AuthLatch => Path.Combine(PrivateRoot, "v137-auth-failed.json");
    private static readonly JavaScriptSerializer Json = new();
    /// <summary>
    /// Starts when the class loads; Stage reports milliseconds measured from then.
    /// </summary>
    private static readonly Stopwatch CheckClock = Stopwatch.StartNew();
    /// <summary>
    /// Every delegate passed to native code is added to this static list, which nothing clears, so
    /// the garbage collector cannot reclaim a callback that the SDK still holds.
    /// </summary>
    private static readonly List<Delegate> NativeRoots = new();
    /// <summary>
    /// Filled by SDK callback threads and drained only by Run's loop.
    /// </summary>
    private readonly ConcurrentQueue<Signal> signals = new();
    private Configuration config = null!;
    private Native sdk = null!;
    /// <summary>
    /// Filled by sdk.Login through a ref parameter and reset before each attempt.
    /// </summary>
    private DeviceInfo device;
    private Native.Disconnect disconnect = null!;
    private Native.Registration registration = null!;
    private Native.Message message = null!;
    /// <summary>
    /// Native session handle; zero means no session, and most loop steps and callbacks test for
    /// that.
    /// </summary>
    private long login;
    private long listener;
    private bool initialized;
    private bool subscribed;
    private bool authFailed;
    /// <summary>
    /// Set after a successful login when an ExpectedSerial is configured; the next serial mismatch
    /// consumes it and writes a retry file instead of the blocking latch.
    /// </summary>
    private bool serialRetryAvailable;
    /// <summary>
    /// Volatile because callback threads set it; Run throws on the turn after it becomes true.
    /// </summary>
    private volatile bool overflow;
    /// <summary>
    /// The last registration seen without a login attempt, used to write a registration_probe
    /// record only when one of the three values changes.
    /// </summary>
    private string observedAddress = "";
    private int observedCommand;
    private bool observedIdMatched;
    /// <summary>
    /// Kept so that Run can retry the login every 30 seconds while logged out and not latched.
    /// </summary>
    private Signal? pendingRegistration;
    /// <summary>
    /// Volatile because the registration callback reads these fields on an SDK thread to decide
    /// whether a disconnect notice concerns the current session.
    /// </summary>
    private volatile string? authenticatedPeer;
    private volatile ushort authenticatedPeerPort;
    private DateTime? lastSdkSignal;
    private DateTime lastSubscriptionAttempt = DateTime.MinValue;
    private DateTime lastLoginAttempt = DateTime.MinValue;
    private string state = "starting";
    private AlarmDecoder decoder = new();
    /// <summary>
    /// Each distinct unsupported command is logged once, up to 32 of them.
    /// </summary>
    private readonly HashSet<int> unsupportedCommands = new();
    private string? model;
    private DateTime nextLogCleanup = DateTime.MinValue;
    private DateTime nextModelQuery = DateTime.MinValue;
    /// <summary>
    /// Keys are 1-based channel numbers; nextCameraChannel is the 0-based cursor of a round-robin
    /// sweep.
    /// </summary>
    private readonly Dictionary<int, string> cameraNames = new();
    private int nextCameraChannel;
    private DateTime nextCameraQuery = DateTime.MinValue;
    /// <summary>
    /// Guards snapResult, which the snapshot callback writes on an SDK thread and MediaTick reads
    /// in the loop.
    /// </summary>
    private readonly object mediaLock = new();
    private Native.SnapCallback? snapCallback;
    private bool mediaInitialized;
    private MediaJob? currentMedia;
    private DateTime mediaDeadline;
    private DateTime nextMediaTick;
    private DateTime nextMediaCleanup;
    private long downloadHandle;
    /// <summary>
    /// Tag sent with each snapshot request; the callback ignores pictures that carry any other
    /// serial.
    /// </summary>
    private uint snapSerial;
    private byte[]? snapResult;
    private LiveJob? liveJob;
    private long liveHandle;
    private Native.LiveData? liveCallback;
    private System.Diagnostics.Process? liveEncoder;
    /// <summary>
    /// Bounded buffer between the live data callback and the writer thread that feeds ffmpeg's
    /// standard input.
    /// </summary>
    private BlockingCollection<byte[]>? liveQueue;
    private Thread? liveWriter;
    private FileStream? liveLock;
    private bool liveFailed;
    private DateTime liveLastData;

    /// <summary>
    /// Reads one channel name per call and waits at least 250 ms between calls, so a sweep over N
    /// channels takes N calls spread over several loop turns. After the last channel (capped at
    /// 256) the cursor goes back to 0 and the next sweep waits five minutes. A failed read is
    /// recorded, and the cursor still moves on so that one bad channel cannot stall the sweep.
    /// </summary>
    private void QueryCameraNames()
    {
        if (login == 0 || !subscribed || device.Channels < 1 || DateTime.UtcNow < nextCameraQuery) return;
        try
        {
            var name = ReadCameraName(sdk.GetConfig, sdk.GetNewConfig, login, nextCameraChannel);
            // Stored under channel + 1, the same 1-based numbering that media and live jobs use.
            if (name is not null) cameraNames[nextCameraChannel + 1] = name;
        }
        catch { Record("camera_name_query_failed", new { channel = nextCameraChannel + 1 }); }
        nextCameraChannel++;
        nextCameraQuery = DateTime.UtcNow.AddMilliseconds(250);
        if (nextCameraChannel >= Math.Min(device.Channels, 256))
        {
            nextCameraChannel = 0;
            nextCameraQuery = DateTime.UtcNow.AddMinutes(5);
        }
    }

    /// <summary>
    /// Makes at most one attempt every five minutes until a model is known. CloseLogin resets model
    /// and nextModelQuery, so a new session queries at once.
    /// </summary>
    private void QueryModel()
    {
        if (login == 0 || model is not null || DateTime.UtcNow < nextModelQuery) return;
        // Evita repetir uma resposta não suportada a cada segundo do loop de alarmes.
        nextModelQuery = DateTime.UtcNow.AddMinutes(5);
        // A null result leaves model null, and the query is tried again after the five-minute
        // wait.
        try { model = ReadModel(sdk.QueryState, login, device.Serial); }
        catch { Record("model_query_failed", new { }); }
    }

    /// <summary>
    /// Writes the JSON to path.tmp first and then swaps it in, so readers of path see either the
    /// old or the new full content. A crash during the write leaves only the .tmp file behind.
    /// </summary>
    public static void AtomicJson(string path, object value)
    {
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, Json.Serialize(value), new UTF8Encoding(false));
        // File.Replace needs an existing target, hence the Move for the first write; passing null
        // as the backup name keeps no copy of the old file.
        if (File.Exists(path)) File.Replace(temporary, path, null);
        else File.Move(temporary, path);
    }

    /// <summary>
    /// Called from SDK callback threads. When 512 signals are waiting, the new one is dropped and
    /// overflow is set, and Run then throws PILOT_QUEUE_OVERFLOW instead of going on with missing
    /// events.
    /// </summary>
    private void Queue(Signal signal)
    {
        if (signals.Count >= 512) { overflow = true; return; }
        signals.Enqueue(signal);
    }

    /// <summary>
    /// Copies at most 256 bytes of native memory and cuts the text at the first NUL: size 8 holding
    /// "AB\0…" gives "AB", and a buffer without a NUL is used whole. Returns null for a null
    /// pointer, a size of zero or a size above 256.
    /// </summary>
    private static string? LimitedString(IntPtr data, uint size)
    {
        if (data == IntPtr.Zero || size == 0 || size > 256) return null;
        var bytes = new byte[(int)size];
        Marshal.Copy(data, bytes, 0, bytes.Length);
        var terminator = Array.IndexOf(bytes, (byte)0);
        if (terminator < 0) terminator = bytes.Length;
        // ASCII decoding turns bytes above 127 into '?', so such an ID can never equal a
        // RegistrationId that Run has limited to letters, digits, '_' and '-'.
        return Encoding.ASCII.GetString(bytes, 0, terminator);
    }

    /// <summary>
    /// Rewrites status.json atomically from the current fields. It needs config and sdk to be set,
    /// which Run does before the first call. Serial, model and camera names are reported only while
    /// logged in, so values from a closed session never appear.
    /// </summary>
    private void Status()
    {
        AtomicJson(Path.Combine(Root, "status.json"), new
        {
            schema = 1,
            deviceId = config.DeviceId,
            deviceName = config.DeviceName,
            state,
            updatedAtUtc = DateTime.UtcNow.ToString("o"),
            lastSdkSignalAtUtc = lastSdkSignal?.ToString("o"),
            loggedIn = login != 0,
            subscribed,
            registrationId = config.RegistrationId,
            peerPolicy = config.PeerPolicy,
            authenticatedPeer,
            serial = login != 0 ? device.Serial : null,
            registrationOnly = config.RegistrationOnly,
            observedAddress,
            observedIdMatched,
            observedCommand,
            listenAddress = config.ListenAddress,
            listenPort = config.ListenPort,
            sdkVersion = "0x" + sdk.Version().ToString("X8"),
            channels = device.Channels,
            model = login != 0 ? model : null,
            cameraNames = login != 0 ? cameraNames.OrderBy(entry => entry.Key).Select(entry => new { channel = entry.Key, name = entry.Value }).ToArray() : null,
            overflow,
            limitedBroadcastActive = liveHandle != 0
        });
    }

    /// <summary>
    /// Appends one JSON line per event to events-yyyyMMdd.jsonl, named by the UTC date. Once an
    /// hour it deletes event files dated more than seven days before today: a file from eight days
    /// ago is removed, one from seven days ago is kept.
    /// </summary>
    private void Record(string kind, object data)
    {
        if (DateTime.UtcNow >= nextLogCleanup)
        {
            // Each "?" matches exactly one character, and the date parse below rejects names whose
            // eight characters are not a valid date.
            foreach (var file in Directory.GetFiles(Root, "events-????????.jsonl"))
            {
                var name = Path.GetFileName(file);
                // "events-" (7) + 8 date digits + ".jsonl" (6) makes 21 characters, and
                // name[7..15] is the date part.
                if (name.Length == 21 && DateTime.TryParseExact(name[7..15], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day) && day.Date < DateTime.UtcNow.Date.AddDays(-7)) File.Delete(file);
            }
            nextLogCleanup = DateTime.UtcNow.AddHours(1);
        }
        var path = Path.Combine(Root, $"events-{DateTime.UtcNow:yyyyMMdd}.jsonl");
        // When today's file passes 64 MiB, recording throws. From the loop that exception reaches
        // Run's catch, which sets the state to failed and ends the run.
        if (File.Exists(path) && new FileInfo(path).Length > 64 * 1024 * 1024) throw new InvalidOperationException("EVENT_STORAGE_CAPACITY");
        File.AppendAllText(path, Json.Serialize(new { id = Guid.NewGuid().ToString("D"), recordedAtUtc = DateTime.UtcNow.ToString("o"), config.DeviceId, source = "netsdk-pilot", kind, data }) + Environment.NewLine, new UTF8Encoding(false));
    }

    /// <summary>
    /// Shuts down a session in order: the live stream, any media job in progress (recorded as
    /// failed), the event subscription, then logout, all while login is still non-zero. It then
    /// clears the session-scoped fields so that the next login starts fresh. authFailed and
    /// pendingRegistration are left for callers to set.
    /// </summary>
    private void CloseLogin()
    {
        StopLive(null);
        if (currentMedia is not null) FinishMedia("Sessão encerrada durante captura");
        if (login != 0)
        {
            if (subscribed) sdk.StopEvents(login);
            sdk.Logout(login);
        }
        login = 0;
        subscribed = false;
        authenticatedPeer = null;
        authenticatedPeerPort = 0;
        model = null;
        nextModelQuery = DateTime.MinValue;
        cameraNames.Clear();
        nextCameraChannel = 0;
        nextCameraQuery = DateTime.MinValue;
    }

    /// <summary>
    /// True only for the dynamic policy with a non-empty DeviceId GUID, a RegistrationId equal to
    /// the fixed prefix plus the first 23 of the 32 hex characters of the "N" form, and an
    /// ExpectedSerial of 1 to 48 characters. The prefix (8) plus 23 gives the 31 characters that
    /// SelfTest checks.
    /// </summary>
    public static bool DynamicIdentity(Configuration value)
    {
        return value.PeerPolicy == "dynamic" && Guid.TryParseExact(value.DeviceId, "D", out var deviceId) && deviceId != Guid.Empty &&
            value.RegistrationId == "CYVONIX-" + deviceId.ToString("N")[..23] && !string.IsNullOrWhiteSpace(value.ExpectedSerial) && value.ExpectedSerial.Length <= 48;
    }

    public static bool MayAuthenticate(Configuration value, string? id, string? peer)
    {
        if (value.RegistrationOnly || !string.Equals(value.RegistrationId, id, StringComparison.Ordinal) || !IPAddress.TryParse(peer, out var address) || address.AddressFamily != AddressFamily.InterNetwork || address.Equals(IPAddress.Any) || IPAddress.IsLoopback(address) || address.GetAddressBytes()[0] >= 224) return false;
        if (value.PeerPolicy == "dynamic") return DynamicIdentity(value);
        return value.PeerPolicy == "fixed" && IPAddress.TryParse(value.AllowedPeerAddress, out var fixedAddress) && fixedAddress.AddressFamily == AddressFamily.InterNetwork && !fixedAddress.Equals(IPAddress.Any) && fixedAddress.Equals(address);
    }

    /// <summary>
    /// Permite validar o hardware antes de conceder a conexão a um IP dinâmico.
    /// Em rede fixa, o IP já é a barreira primária e o serial é opcional.
    /// </summary>
    public static bool SerialMatches(Configuration value, string? serial)
    {
        // Both sides are trimmed and compared ordinally, and a null serial counts as empty, so "
        // ABC " matches "ABC".
        if (!string.IsNullOrWhiteSpace(value.ExpectedSerial)) return string.Equals(value.ExpectedSerial.Trim(), (serial ?? "").Trim(), StringComparison.Ordinal);
        return value.PeerPolicy == "fixed";
    }

    /// <summary>
    /// One-shot read-and-clear: the first call returns the stored flag and every later call returns
    /// false until the flag is set again.
    /// </summary>
    private bool TakeSerialRetry()
    {
        var result = serialRetryAvailable;
        serialRetryAvailable = false;
        return result;
    }

    public static bool TransientLogin(uint code)
    {
        // Clears the top bit and compares the remaining value with the list: 0x8000006c becomes
        // 108 and is transient, while 0x80000064 becomes 100 and is not.
        var category = code & 0x7fffffff;
        return category is 102 or 106 or 107 or 108 or 109 or 110;
    }

    /// <summary>
    /// Attempts a login only if the peer passes MayAuthenticate, no latch is set, no session exists
    /// and 30 seconds have passed since the last attempt. A transient SDK error leaves
    /// pendingRegistration in place for Run to retry. Any other error writes the latch, which
    /// blocks further logins until Configure removes it. A serial mismatch closes the new session
    /// and either uses the single retry or latches. On success it checks the device counts,
    /// subscribes to events and queries the model.
    /// </summary>
    private void Authenticate(Signal signal)
    {
        if (!MayAuthenticate(config, signal.Id, signal.Ip) || authFailed || login != 0) return;
        if ((DateTime.UtcNow - lastLoginAttempt).TotalSeconds < 30) return;
        // Stamped before the attempt, so failed logins are throttled to one every 30 seconds as
        // well.
        lastLoginAttempt = DateTime.UtcNow;
        var protectedBytes = File.ReadAllBytes(SecretPath);
        // Uses LocalMachine scope, matching the scope Configure uses when it writes this file.
        var clearBytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.LocalMachine);
        Credentials credentials;
        try { credentials = Json.Deserialize<Credentials>(Encoding.UTF8.GetString(clearBytes))!; }
        finally { Array.Clear(clearBytes); }
        // The registration ID goes to native code as an unmanaged ANSI string, which the finally
        // block below frees.
        var parameter = Marshal.StringToHGlobalAnsi(config.RegistrationId);
        int error = 0;
        // Reset so that a failed attempt never leaves values from an earlier session in device.
        device = default;
        try { login = sdk.Login(signal.Ip, signal.Port, credentials.Username, credentials.Password, 2, parameter, ref device, ref error); }
        finally
        {
            credentials.Password = null;
            Marshal.FreeHGlobal(parameter);
        }
        if (login == 0)
        {
            var sdkError = sdk.Error();
            if (TransientLogin(sdkError))
            {
                // Falha de autenticação legítima é interrompida abaixo. Timeout,
                // sessão duplicada, usuário incompleto ou outra instabilidade do
                // gravador não deve exigir uma intervenção separada no Pi.
                state = "awaiting_reconnection";
                Record("login_failed", new { sdkError, error, authFailed = false });
                return;
            }
            authFailed = true;
            state = "login_failed_manual_restart_required";
            // The latch survives restarts because Run reads its existence into authFailed.
            AtomicJson(AuthLatch, new { failedAtUtc = DateTime.UtcNow.ToString("o") });
            Record("login_failed", new { sdkError, error, authFailed = true });
            return;
        }
        if (!SerialMatches(config, device.Serial))
        {
            var retried = TakeSerialRetry();
            var latch = new
            {
                failedAtUtc = DateTime.UtcNow.ToString("o"),
                reason = "serial_mismatch",
                retryAvailable = retried,
                expectedFingerprint = config.ExpectedSerial,
                observedSerial = device.Serial,
                serialLength = (device.Serial ?? "").Length,
                channels = device.Channels,
                inputs = device.Inputs,
                disks = device.Disks,
                observedPeer = signal.Ip,
                observedPort = signal.Port
            };
            // Cleared so that Run does not retry by itself after a mismatch.
            pendingRegistration = null;
            CloseLogin();
            authFailed = !retried;
            state = retried ? "awaiting_identity_confirmation" : "identity_mismatch_manual_review_required";
            // Only AuthLatch is read back by Run; the retry file records the mismatch details
            // without blocking a later login.
            AtomicJson(retried ? Path.Combine(PrivateRoot, "v137-serial-retry.json") : AuthLatch, latch);
            Record("login_failed", new { reason = "serial_mismatch", retryAvailable = retried });
            return;
        }
        authenticatedPeerPort = signal.Port;
        authenticatedPeer = signal.Ip;
        pendingRegistration = null;
        // Counts outside 1–256 channels or 0–256 inputs and disks close the session and throw,
        // which ends Run through its catch.
        if (device.Channels < 1 || device.Channels > 256 || device.Inputs < 0 || device.Inputs > 256 || device.Disks < 0 || device.Disks > 256)
        {
            CloseLogin();
            throw new InvalidOperationException("SDK_DEVICE_INFO_INVALID");
        }
        // Gives the next session its single serial retry again.
        serialRetryAvailable = !string.IsNullOrWhiteSpace(config.ExpectedSerial);
        // Stamped so that Run waits 30 seconds before trying to subscribe again if this attempt
        // fails.
        lastSubscriptionAttempt = DateTime.UtcNow;
        subscribed = sdk.StartEvents(login);
        state = subscribed ? "listening_events" : "subscription_failed";
        QueryModel();
        Record("authenticated", new { serial = device.Serial, channels = device.Channels, inputs = device.Inputs, disks = device.Disks, subscribed });
    }

    /// <summary>
    /// Runs on the loop thread and handles one queued signal. A registration with command -1 is a
    /// disconnect notice and is checked again against the current peer and port, because the
    /// session may have changed since the signal was queued. Other registrations are logged in
    /// registration-only mode, or lead to a login when they carry command 1 and the right ID.
    /// Disconnect and alarm signals must carry the current login handle, so signals left over from
    /// a closed session are dropped.
    /// </summary>
    private void Process(Signal signal)
    {
        if (signal.Kind == "registration")
        {
            if (signal.Command == -1)
            {
                if (login != 0 && signal.Ip == authenticatedPeer && signal.Port == authenticatedPeerPort)
                {
                    state = "disconnected";
                    Record("disconnected", new { });
                    CloseLogin();
                    // A fresh decoder forgets all remembered alarm states, so the next session's
                    // first payload is treated as a new baseline.
                    decoder = new();
                }
                return;
            }
            var validRegistration = signal.Command == 1 && signal.Id == config.RegistrationId;
            if (config.RegistrationOnly)
            {
                // Writes a probe record only when address, command or match result changes, so
                // repeated registrations do not flood the event log.
                if (observedAddress != signal.Ip || observedCommand != signal.Command || observedIdMatched != validRegistration)
                    Record("registration_probe", new { address = signal.Ip, port = signal.Port, command = signal.Command, idMatched = validRegistration, credentialsAttempted = false });
                observedAddress = signal.Ip; observedCommand = signal.Command; observedIdMatched = validRegistration;
                state = validRegistration ? "registration_observed" : "registration_unmatched";
                return;
            }
            if (!validRegistration) return;
            if (!MayAuthenticate(config, signal.Id, signal.Ip))
            {
                if (observedAddress != signal.Ip) Record("registration_probe", new { address = signal.Ip, idMatched = true, credentialsAttempted = false });
                observedAddress = signal.Ip; observedIdMatched = true; observedCommand = signal.Command;
                // The state changes only while logged out, so a session that is running is not
                // reported as needing review.
                if (login == 0) state = "peer_review_required";
                return;
            }
            lastSdkSignal = DateTime.UtcNow;
            // Stored before the attempt so that a throttled or transient failure can be retried
            // later from Run's loop.
            pendingRegistration = signal;
            Authenticate(signal);
            return;
        }
        // Also drops signals with Login 0 while no session exists.
        if (signal.Login != login || login == 0) return;
        lastSdkSignal = DateTime.UtcNow;
        if (signal.Kind == "disconnect")
        {
            state = "disconnected";
            Record("disconnected", new { });
            CloseLogin();
            decoder = new();
            return;
        }
        if (!subscribed) return;
        // The decoder returns null for a command it does not support, otherwise a list of events
        // that may be empty.
        var events = decoder.Decode(signal.Command, signal.Data, device.Channels, device.Inputs, device.Disks);
        if (events is null)
        {
            // HashSet.Add returns false for a repeat, so each command is logged once, up to 32
            // distinct commands.
            if (unsupportedCommands.Count < 32 && unsupportedCommands.Add(signal.Command)) Record("unsupported_event", new { signal.Command, signal.Size });
            return;
        }
        foreach (var item in events) Record("event", item);
    }

    /// <summary>
    /// Sets up and runs the collector. It loads and checks the configuration, loads the SDK from
    /// the shared BaseRoot/sdk folder, builds and roots the callbacks, then calls Init, SetMessage
    /// and Listen in that order before looping. The loop sleeps 100 ms per turn and ends when
    /// stop.request appears in Root or durationSeconds pass, where 0 means no time limit.
    /// </summary>
    public void Run(bool forceRegistrationOnly, int durationSeconds)
    {
        config = Json.Deserialize<Configuration>(File.ReadAllText(ConfigPath))!;
        // A latch left by an earlier process keeps this run from logging in.
        authFailed = File.Exists(AuthLatch);
        if (forceRegistrationOnly) config.RegistrationOnly = true;
        // Requires an IPv4 listen address, a port from 1 to 65535, a RegistrationId of 2–64
        // letters, digits, '_' or '-', and a DeviceId equal to SelectedDevice.
        if (!IPAddress.TryParse(config.ListenAddress, out var listenAddress) || listenAddress.AddressFamily != AddressFamily.InterNetwork || config.ListenPort is < 1 or > 65535 || !Regex.IsMatch(config.RegistrationId ?? "", "^[A-Za-z0-9_-]{2,64}$") || config.DeviceId != SelectedDevice)
            throw new InvalidOperationException("PILOT_CONFIG_INVALID");
        // Outside registration-only mode, the secret file must exist and the peer policy must be
        // consistent: a dynamic policy must pass DynamicIdentity, and otherwise MayAuthenticate
        // must accept AllowedPeerAddress, which needs the fixed policy.
        if (!config.RegistrationOnly && (!File.Exists(SecretPath) || !(config.PeerPolicy == "dynamic" ? DynamicIdentity(config) : MayAuthenticate(config, config.RegistrationId, config.AllowedPeerAddress)))) throw new InvalidOperationException("CREDENTIAL_AND_PEER_REQUIRED");
        using var sdk = new Native(Path.Combine(BaseRoot, "sdk"));
        // Stored in the field so that the instance methods use this same SDK instance, which the
        // using declaration disposes when Run returns.
        this.sdk = sdk;
        // Only queues the handle; Process compares it with the current session.
        disconnect = (login, ip, port, user) => { Queue(new() { Kind = "disconnect", Login = login }); };
        registration = (login, ip, port, command, data, size, user) =>
        {
            try
            {
                // Command -1 is queued only outside registration-only mode and only when ANSI peer
                // text and port match the authenticated peer.
                if (command == -1)
                {
                    var peer = Marshal.PtrToStringAnsi(ip);
                    if (!config.RegistrationOnly && peer == authenticatedPeer && port == authenticatedPeerPort) Queue(new() { Kind = "registration", Command = -1, Ip = peer, Port = port });
                    return 0;
                }
                var id = command == 1 ? LimitedString(data, size) : null;
                // Outside registration-only mode, anything but command 1 with the configured ID is
                // dropped here, so it never reaches the queue.
                if (!config.RegistrationOnly && (command != 1 || id != config.RegistrationId)) return 0;
                // In registration-only mode commands 1, 2 and 3 are queued for logging; an ID is
                // read only for command 1.
                if (command is 1 or 2 or 3) Queue(new() { Kind = "registration", Ip = Marshal.PtrToStringAnsi(ip), Port = port, Command = command, Id = id });
            }
            catch { overflow = true; }
            return 0;
        };
        message = (command, login, data, size, ip, port, acknowledged, eventId, user) =>
        {
            try
            {
                byte[]? bytes = null;
                // Empty payloads and payloads above 256 bytes are queued with null Data, and the
                // original size is kept for logging.
                if (data != IntPtr.Zero && size is > 0 and <= 256)
                {
                    bytes = new byte[(int)size];
                    Marshal.Copy(data, bytes, 0, bytes.Length);
                }
                Queue(new() { Kind = "alarm", Login = login, Command = command, Size = size, Data = bytes });
            }
            catch { overflow = true; }
            return true;
        };
        // Together with the GC.KeepAlive calls in finally, this keeps all three callbacks
        // reachable while the SDK can call them.
        NativeRoots.Add(disconnect);
        NativeRoots.Add(registration);
        NativeRoots.Add(message);
        try
        {
            initialized = sdk.Init(disconnect, IntPtr.Zero);
            if (!initialized) throw new InvalidOperationException("SDK_INIT_FAILED");
            sdk.SetMessage(message, IntPtr.Zero);
            listener = sdk.Listen(config.ListenAddress, (ushort)config.ListenPort, 1000, registration, IntPtr.Zero);
            if (listener == 0) throw new InvalidOperationException("SDK_LISTEN_FAILED");
            // A latched run still listens and records registrations, but Authenticate returns
            // early.
            state = authFailed ? "login_failed_manual_restart_required" : "awaiting_registration";
            Record("started", new { credentialsAttempted = false });
            Status();
            var nextStatus = DateTime.MinValue;
            var elapsed = Stopwatch.StartNew();
            while (!File.Exists(Path.Combine(Root, "stop.request")) &&
                   (durationSeconds == 0 || elapsed.Elapsed.TotalSeconds < durationSeconds))
            {
                // The post-increment allows exactly 512 dequeues per turn, the same as the queue
                // cap, so a full queue is emptied in one turn.
                for (int drained = 0; drained++ < 512 && signals.TryDequeue(out var signal);) Process(signal);
                if (overflow) throw new InvalidOperationException("PILOT_QUEUE_OVERFLOW");
                // Live and media failures end only their own job, and the loop goes on.
                try { LiveTick(); } catch { StopLive("LIVE_CAPTURE_FAILED"); }
                try { MediaTick(); } catch { if (currentMedia is not null) FinishMedia("Falha no processamento da mídia"); }
                // While logged in without a subscription, subscribing is retried every 30 seconds.
                if (login != 0 && !subscribed && (DateTime.UtcNow - lastSubscriptionAttempt).TotalSeconds >= 30)
                {
                    lastSubscriptionAttempt = DateTime.UtcNow;
                    subscribed = sdk.StartEvents(login);
                    state = subscribed ? "listening_events" : "subscription_failed";
                }
                // Retries the stored registration once the 30-second login throttle has passed.
                if (login == 0 && !authFailed && pendingRegistration is not null && (DateTime.UtcNow - lastLoginAttempt).TotalSeconds >= 30) Authenticate(pendingRegistration);
                QueryModel();
                QueryCameraNames();
                if (DateTime.UtcNow >= nextStatus)
                {
                    Status();
                    nextStatus = DateTime.UtcNow.AddSeconds(15);
                }
                Thread.Sleep(100);
            }
            state = "stopped";
        }
        catch
        {
            // The state is set to failed before rethrowing, so the final Status in finally reports
            // it.
            state = "failed";
            throw;
        }
        finally
        {
            // The session is closed before the listener stops, and status is written last so that
            // it shows the final state.
            CloseLogin();
            if (listener != 0) sdk.StopServer(listener);
            Status();
            GC.KeepAlive(disconnect);
            GC.KeepAlive(registration);
            GC.KeepAlive(message);
        }
    }

    /// <summary>
    /// Prompts for a username (empty input becomes "admin") and reads the password key by key
    /// without echo: Backspace removes the last character and control keys are ignored. The
    /// serialized credentials are encrypted with machine scope, written to a .tmp file with
    /// owner-only read and write permissions, then moved over SecretPath. Deleting the latch
    /// afterwards lets the next Run log in again.
    /// </summary>
    public static void Configure()
    {
        Console.Write("Usuario do gravador [admin]: ");
        var username = (Console.ReadLine() ?? "").Trim();
        if (username.Length == 0) username = "admin";
        Console.Write("Senha do gravador: ");
        var builder = new StringBuilder();
        while (true)
        {
            var key = Console.ReadKey(true);
            if (key.Key == ConsoleKey.Enter) break;
            if (key.Key == ConsoleKey.Backspace) { if (builder.Length > 0) builder.Length--; continue; }
            if (!char.IsControl(key.KeyChar)) builder.Append(key.KeyChar);
        }
        Console.WriteLine();
        // Limits are a username of at most 128 characters and a password of 1 to 256 characters,
        // checked before anything is written.
        if (username.Length > 128 || builder.Length is 0 or > 256) throw new InvalidOperationException("CREDENTIAL_INVALID");
        var credentials = new Credentials { Username = username, Password = builder.ToString() };
        builder.Clear();
        var clear = Encoding.UTF8.GetBytes(Json.Serialize(credentials));
        try
        {
            Directory.CreateDirectory(PrivateRoot);
            using (var stream = new FileStream(SecretPath + ".tmp", new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite })) stream.Write(ProtectedData.Protect(clear, null, DataProtectionScope.LocalMachine));
        }
        finally
        {
            // Zeroes the plaintext bytes whether or not encryption and writing succeeded.
            Array.Clear(clear);
            credentials.Password = null;
        }
        // The overwrite flag replaces any earlier secret in one step.
        File.Move(SecretPath + ".tmp", SecretPath, true);
        if (File.Exists(AuthLatch)) File.Delete(AuthLatch);
        Console.WriteLine("Credencial salva.");
    }

    /// <summary>
    /// Any failed check throws, which stops SelfTest before it writes its output file.
    /// </summary>
    private static void Assert(bool value)
    {
        if (!value) throw new InvalidOperationException("SELF_TEST_FAILED");
    }

    /// <summary>
    /// Runs without loading the native SDK and calls Assert on decoder state changes, interop
    /// struct layouts, model and camera-name parsing through fake delegates, peer policy, device
    /// selection, the serial retry, transient codes and media retention. Assert throws on the first
    /// failure, so the output file is written only after every check has passed.
    /// </summary>
    public static void SelfTest(string output)
    {
        var decoder = new AlarmDecoder();
        // One decoder is reused, so these checks follow its state: the first payload gives a
        // baseline plus a start for index 2, the same payload again gives nothing, clearing it
        // gives a stop, and a one-byte payload or one holding 2 gives no events.
        var initial = decoder.Decode(8450, [0, 1], 2, 0, 1)!;
        Assert(initial.Count == 2 && (string)initial[0]["action"] == "baseline" && (int)initial[1]["index"] == 2 && (string)initial[1]["action"] == "start");
        Assert(decoder.Decode(8450, [0, 1], 2, 0, 1)!.Count == 0);
        var clear = decoder.Decode(8450, [0, 0], 2, 0, 1)!;
        Assert(clear.Count == 1 && (string)clear[0]["action"] == "stop" && (int)clear[0]["index"] == 2);
        Assert(decoder.Decode(8450, [1], 2, 0, 1)!.Count == 0);
        Assert(decoder.Decode(8450, [1, 2], 2, 0, 1)!.Count == 0);
        // A different command returns null, which Process logs as unsupported.
        Assert(decoder.Decode(8498, [1, 0, 0, 0], 2, 0, 1) is null);
        // Fixes the native layouts: DeviceInfo is 100 bytes, and DeviceVersion is 1004 bytes with
        // Model at offset 49 and DetailedModel at 748.
        Assert(Marshal.SizeOf<DeviceInfo>() == 100);
        Assert(Marshal.SizeOf<DeviceVersion>() == 1004);
        Assert(Marshal.OffsetOf<DeviceVersion>(nameof(DeviceVersion.Model)).ToInt32() == 49);
        Assert(Marshal.OffsetOf<DeviceVersion>(nameof(DeviceVersion.DetailedModel)).ToInt32() == 748);
        Assert(ReadModel(null, 1, "SERIAL") is null);
        Assert(ModelText("  NVD 1432  ") == "NVD 1432");
        Assert(ModelText(" ") is null && ModelText("X") is null);
        Assert(ModelText("NVD\0 1432") is null && ModelText(new string('X', 101)) is null);
        int modelQueries = 0;
        // The fake checks that ReadModel asks for type 15 with a buffer the size of DeviceVersion
        // and a 1500 ms timeout.
        QueryStateFunction queryModel = (long session, int type, IntPtr buffer, int length, ref int returned, int timeout) =>
        {
            Assert(session == 1 && type == 15 && length == 1004 && timeout == 1500);
            modelQueries++;
            Marshal.StructureToPtr(new DeviceVersion { Serial = "SERIAL", Model = "NVD 1432", DetailedModel = "NVD 1432-P", Reserved = new byte[192] }, buffer, false);
            returned = length;
            return true;
        };
        // With a matching serial the detailed model is returned, and with another serial the
        // result is null, yet the query still runs.
        Assert(ReadModel(queryModel, 1, "SERIAL") == "NVD 1432-P" && modelQueries == 1);
        Assert(ReadModel(queryModel, 1, "OTHER") is null && modelQueries == 2);
        Assert(ReadModel((long session, int type, IntPtr buffer, int length, ref int returned, int timeout) =>
        {
            Marshal.StructureToPtr(new DeviceVersion { Serial = "SERIAL", Model = "NVD 1432", DetailedModel = "IGNORAR", Reserved = new byte[192] }, buffer, false);
            // A returned length of exactly 748 stops where DetailedModel begins, so only Model is
            // expected back.
            returned = 748;
            return true;
        }, 1, "SERIAL") == "NVD 1432");
        // When type 15 fails, ReadModel is expected to try type 20 with a 128-byte buffer and read
        // the reply as NUL-terminated ASCII.
        Assert(ReadModel((long session, int type, IntPtr buffer, int length, ref int returned, int timeout) =>
        {
            if (type == 15) return false;
            Assert(type == 20 && length == 128);
            var bytes = Encoding.ASCII.GetBytes("iMHDX 3032\0");
            Marshal.Copy(bytes, 0, buffer, bytes.Length);
            returned = bytes.Length;
            return true;
        }, 1, "SERIAL") == "iMHDX 3032");
        Assert(ReadModel((long session, int type, IntPtr buffer, int length, ref int returned, int timeout) => false, 1, "SERIAL") is null);
        Assert(ReadCameraName(null, null, 1, 0) is null);
        Assert(CameraName("  Portão  ") == "Portão" && CameraName("A") == "A");
        Assert(CameraName("\0Entrada") is null && CameraName(new string('X', 101)) is null);
        int cameraQueries = 0;
        // The fake checks type 1108, a 260-byte buffer whose first int holds its own length, and
        // puts the UTF-8 name at offset 4.
        GetConfigFunction cameraReader = (session, type, channel, buffer, length, timeout, reserved) =>
        {
            Assert(session == 1 && type == 1108 && channel == 1 && length == 260 && timeout == 1000 && reserved == IntPtr.Zero);
            Assert(Marshal.ReadInt32(buffer) == length);
            cameraQueries++;
            var bytes = Encoding.UTF8.GetBytes("Portão lateral\0");
            Marshal.Copy(bytes, 0, IntPtr.Add(buffer, 4), bytes.Length);
            return true;
        };
        Assert(ReadCameraName(cameraReader, null, 1, 1) == "Portão lateral" && cameraQueries == 1);
        GetConfigFunction cameraFailure = (_, _, _, _, _, _, _) => false;
        // Fallback path: a named query into a 4096-byte buffer whose JSON answer holds the name.
        GetNewConfigFunction cameraFallback = (long session, string command, int channel, IntPtr buffer, int length, ref int error, int timeout) =>
        {
            Assert(session == 1 && command == "ChannelTitle" && channel == 0 && length == 4096 && timeout == 1000);
            var bytes = Encoding.UTF8.GetBytes("{\"ChannelTitle\":{\"Name\":\"Recepção\"}}\0");
            Marshal.Copy(bytes, 0, buffer, bytes.Length);
            return true;
        };
        Assert(ReadCameraName(cameraFailure, cameraFallback, 1, 0) == "Recepção");
        Assert(ReadCameraName(cameraFailure, null, 1, 0) is null);
        // Session 0 and channel 256 must give null without calling the reader, so the call count
        // stays at 1.
        Assert(ReadCameraName(cameraReader, null, 0, 1) is null && cameraQueries == 1);
        Assert(ReadCameraName(cameraReader, null, 1, 256) is null && cameraQueries == 1);
        // Resposta SDK malformada não pode virar legenda de clipe.
        GetNewConfigFunction invalidFallback = (long session, string command, int channel, IntPtr buffer, int length, ref int error, int timeout) =>
        {
            var bytes = Encoding.UTF8.GetBytes("{invalid}\0");
            Marshal.Copy(bytes, 0, buffer, bytes.Length);
            return true;
        };
        Assert(ReadCameraName(null, invalidFallback, 1, 0) is null);
        // Builds a 64-byte record with 64 in its first int. With 1 in the int at offset 4, the int
        // at offset 56 set to 1, 2 or 0 is expected to give start, stop or pulse. Offset 4 set to
        // 3, a 12-byte buffer, or a size field of 256 must give nothing.
        var notifyFile = new byte[64];
        Buffer.BlockCopy(BitConverter.GetBytes(64), 0, notifyFile, 0, 4);
        Buffer.BlockCopy(BitConverter.GetBytes(1), 0, notifyFile, 4, 4);
        Buffer.BlockCopy(BitConverter.GetBytes(1), 0, notifyFile, 56, 4);
        var fileEvents = decoder.Decode(8591, notifyFile, 2, 0, 1)!;
        Assert(fileEvents.Count == 1 && (int)fileEvents[0]["index"] == 2 && (string)fileEvents[0]["action"] == "start");
        // After the start from the record above, the earlier bitmask payload is expected to add no
        // event, because the decoder already holds that state.
        Assert(decoder.Decode(8450, [0, 1], 2, 0, 1)!.Count == 0);
        Buffer.BlockCopy(BitConverter.GetBytes(2), 0, notifyFile, 56, 4);
        Assert((string)decoder.Decode(8591, notifyFile, 2, 0, 1)![0]["action"] == "stop");
        Buffer.BlockCopy(BitConverter.GetBytes(0), 0, notifyFile, 56, 4);
        Assert((string)decoder.Decode(8591, notifyFile, 2, 0, 1)![0]["action"] == "pulse");
        Buffer.BlockCopy(BitConverter.GetBytes(3), 0, notifyFile, 4, 4);
        Assert(decoder.Decode(8591, notifyFile, 2, 0, 1)!.Count == 0);
        Assert(decoder.Decode(8591, new byte[12], 2, 0, 1)!.Count == 0);
        Buffer.BlockCopy(BitConverter.GetBytes(0), 0, notifyFile, 4, 4);
        Buffer.BlockCopy(BitConverter.GetBytes(256), 0, notifyFile, 0, 4);
        Assert(decoder.Decode(8591, notifyFile, 2, 0, 1)!.Count == 0);
        // A 32-byte record with 32 in its first int: byte 28 set to 0 gives a storage_missing
        // start for index 0, 1 gives a stop, and 2 gives nothing, as do a size field of 33 and a
        // 31-byte buffer.
        var storage = new byte[32];
        Buffer.BlockCopy(BitConverter.GetBytes(32), 0, storage, 0, 4);
        var storageMissing = decoder.Decode(8579, storage, 2, 0, 0)!.Single();
        Assert((string)storageMissing["type"] == "storage_missing" && (int)storageMissing["index"] == 0 && (bool)storageMissing["active"] && (string)storageMissing["action"] == "start");
        storage[28] = 1;
        var storageRestored = decoder.Decode(8579, storage, 2, 0, 0)!.Single();
        Assert(!(bool)storageRestored["active"] && (string)storageRestored["action"] == "stop");
        storage[28] = 2;
        Assert(decoder.Decode(8579, storage, 2, 0, 0)!.Count == 0);
        storage[28] = 0; storage[0] = 33;
        Assert(decoder.Decode(8579, storage, 2, 0, 0)!.Count == 0);
        Assert(decoder.Decode(8579, new byte[31], 2, 0, 0)!.Count == 0);
        // These checks expect a default Configuration to be registration-only, with registration
        // ID V137 and the fixed peer policy.
        var peer = new Configuration { AllowedPeerAddress = "198.51.100.5" };
        Assert(!MayAuthenticate(peer, "V137", "198.51.100.5"));
        peer.RegistrationOnly = false;
        Assert(MayAuthenticate(peer, "V137", "198.51.100.5"));
        Assert(!MayAuthenticate(peer, "V137", "198.51.100.6"));
        Assert(!MayAuthenticate(peer, "OTHER", "198.51.100.5"));
        peer.AllowedPeerAddress = "";
        Assert(!MayAuthenticate(peer, "V137", "198.51.100.5"));
        // Two different ids must give two different roots with ConfigPath inside the current one,
        // and path text must be rejected.
        SelectDevice("00000000-0000-0000-0000-000000000001");
        var firstRoot = Root;
        SelectDevice("00000000-0000-0000-0000-000000000002");
        Assert(firstRoot != Root && ConfigPath.StartsWith(Root, StringComparison.Ordinal));
        var rejected = false;
        try { SelectDevice("../private"); } catch (InvalidOperationException) { rejected = true; }
        Assert(rejected);
        // Estado local padrão continua no NVD legado até a migração versionada.
        Root = BaseRoot;
        // The dynamic checks below build their RegistrationId from the default device id restored
        // here.
        SelectedDevice = new Configuration().DeviceId;
        var dynamic = new Configuration { RegistrationOnly = false, PeerPolicy = "dynamic", RegistrationId = "CYVONIX-" + SelectedDevice.Replace("-", "")[..23], ExpectedSerial = "SERIAL-TEST" };
        Assert(MayAuthenticate(dynamic, dynamic.RegistrationId, "198.51.100.10"));
        Assert(MayAuthenticate(dynamic, dynamic.RegistrationId, "203.0.113.20"));
        Assert(!MayAuthenticate(dynamic, "V137", "198.51.100.10"));
        Assert(!MayAuthenticate(dynamic, dynamic.RegistrationId, "0.0.0.0"));
        Assert(SerialMatches(dynamic, "SERIAL-TEST") && !SerialMatches(dynamic, "OTHER-SERIAL"));
        Assert(!SerialMatches(dynamic, null) && !SerialMatches(dynamic, "  "));
        // SelfTest is in the same class, so it can set the private flag directly.
        var collector = new Collector();
        Assert(!collector.TakeSerialRetry());
        collector.serialRetryAvailable = true;
        Assert(collector.TakeSerialRetry() && !collector.TakeSerialRetry());
        dynamic.RegistrationId = "CYVONIX-" + SelectedDevice.Replace("-", "")[..23];
        Assert(dynamic.RegistrationId.Length == 31);
        Assert(MayAuthenticate(dynamic, dynamic.RegistrationId, "203.0.113.20"));
        // A fronteira explícita do v137-register é o UUID sem hífens truncado em 23 caracteres.
        dynamic.RegistrationId = "CYVONIX-" + SelectedDevice.Replace("-", "")[..23];
        Assert(dynamic.RegistrationId.Length == 31);
        Assert(MayAuthenticate(dynamic, dynamic.RegistrationId, "203.0.113.20"));
        // An empty ExpectedSerial makes DynamicIdentity false, so a dynamic login is refused.
        dynamic.ExpectedSerial = "";
        Assert(!MayAuthenticate(dynamic, dynamic.RegistrationId, "198.51.100.10"));
        Assert(TransientLogin(0x8000006c) && !TransientLogin(0x80000064));
        // Retention is tested in a throwaway folder; the finally block restores Root and deletes
        // the folder only if it lies under the temp path.
        var originalRoot = Root; var temporaryRoot = Path.Combine(Path.GetTempPath(), "cyvonix-retention-" + Guid.NewGuid().ToString("N"));
        try
        {
            Root = temporaryRoot; Directory.CreateDirectory(Path.Combine(Root, "media"));
            string expired = Guid.NewGuid().ToString("D"), valid = Guid.NewGuid().ToString("D"), malformedExpiry = Guid.NewGuid().ToString("D");
            foreach (var id in new[] { expired, valid, malformedExpiry })
            {
                var metadata = Path.Combine(Root, "media", id + ".json");
                // Three metadata files: one that expired an hour ago, one valid for another hour,
                // and one without an expiry, each with a .dav file beside it.
                AtomicJson(metadata, new MediaJob { id = id, kind = "video", expiresAtUtc = id == malformedExpiry ? null : DateTime.UtcNow.AddHours(id == expired ? -1 : 1).ToString("o") });
                File.WriteAllText(Path.Combine(Root, "media", id + ".dav"), "test");
            }
            var malformedPath = Path.Combine(Root, "media", malformedExpiry + ".json");
            // The file without an expiry falls back to age-based retention; it dates from six days
            // ago, so the assertion expects the default MediaPolicy to keep files longer than six
            // days.
            File.SetLastWriteTimeUtc(malformedPath, DateTime.UtcNow.AddDays(-6));
            // A bare Collector works here because CleanupMedia uses only static paths and
            // currentMedia, which is null.
            new Collector().CleanupMedia();
            Assert(!File.Exists(Path.Combine(Root, "media", expired + ".dav")));
            Assert(File.Exists(Path.Combine(Root, "media", valid + ".dav")));
            Assert(File.Exists(Path.Combine(Root, "media", malformedExpiry + ".dav")));
        }
        finally { Root = originalRoot; if (temporaryRoot.StartsWith(Path.GetTempPath(), StringComparison.OrdinalIgnoreCase) && Directory.Exists(temporaryRoot)) Directory.Delete(temporaryRoot, true); }
        // sdkLoaded is false because no native call was made.
        AtomicJson(output, new { status = "self_test_passed", sdkLoaded = false, tests = 43 });
    }

    /// <summary>
    /// Same folder as LiveRoot, so media files, metadata and live status files are all stored
    /// together.
    /// </summary>
    private string MediaRoot => Path.Combine(Root, "media");

    /// <summary>
    /// Completes the current media job, whatever the outcome. It stops any download, rejects files
    /// under 4 bytes or over 64 MiB, hashes a valid file with SHA-256 as lowercase hex, and writes
    /// &lt;id&gt;.json with the status ready or failed. It deletes the file on failure and then
    /// clears currentMedia and snapResult. A 3-byte file, for example, fails with "empty or over
    /// limit".
    /// </summary>
    private void FinishMedia(string? error)
    {
        if (currentMedia is null) return;
        var job = currentMedia;
        var extension = job.kind == "video" ? "dav" : "jpg";
        var file = Path.Combine(MediaRoot, job.id + "." + extension);
        if (downloadHandle != 0) { sdk.StopDownload(downloadHandle); downloadHandle = 0; }
        if (error is null && (!File.Exists(file) || new FileInfo(file).Length is < 4 or > 64L * 1024 * 1024)) error = "Arquivo vazio ou acima do limite";
        string? digest = null; long size = 0;
        if (error is null)
        {
            using var hash = SHA256.Create(); using var input = File.OpenRead(file);
            digest = Convert.ToHexString(hash.ComputeHash(input)).ToLowerInvariant();
            size = new FileInfo(file).Length;
        }
        // expiresAtUtc is copied from the job; CleanupMedia later uses it for video metadata in
        // place of the age rule.
        AtomicJson(Path.Combine(MediaRoot, job.id + ".json"), new { id = job.id, deviceId = config.DeviceId, channel = job.channel, kind = job.kind, status = error is null ? "ready" : "failed", error, fileName = Path.GetFileName(file), byteLength = size, sha256 = digest, capturedAtUtc = DateTime.UtcNow.ToString("o"), expiresAtUtc = job.expiresAtUtc });
        if (error is not null && File.Exists(file)) File.Delete(file);
        currentMedia = null;
        // Clearing snapResult under the lock discards a picture that arrives late for the job just
        // finished.
        lock (mediaLock) snapResult = null;
    }

    /// <summary>
    /// Runs once per loop turn. It cleans media every 15 seconds, registers the snapshot callback
    /// once, then either advances the current job or, at most once per second while logged in,
    /// takes one job file from private/media-jobs. Each job file is deleted or renamed .invalid
    /// before any later turn, so it is never picked twice.
    /// </summary>
    private void MediaTick()
    {
        if (DateTime.UtcNow >= nextMediaCleanup) { nextMediaCleanup = DateTime.UtcNow.AddSeconds(15); CleanupMedia(); }
        // O lote de registro não autentica a sessão nem nunca consome este job.
        if (config.RegistrationOnly) return;
        if (!mediaInitialized)
        {
            sdk.LoadMedia();
            snapCallback = (handle, data, size, encoding, serial, user) =>
            {
                try
                {
                    // Runs on an SDK thread and keeps only pictures for the current session and
                    // request serial, from 4 bytes to 8 MiB.
                    if (handle != login || serial != snapSerial || size < 4 || size > 8 * 1024 * 1024 || data == IntPtr.Zero) return;
                    var bytes = new byte[(int)size]; Marshal.Copy(data, bytes, 0, bytes.Length);
                    // O backend permite só JPEG; não grava PNG/BMP em .jpg.
                    if (bytes[0] != 0xff || bytes[1] != 0xd8) return;
                    lock (mediaLock) snapResult = bytes;
                }
                catch { }
            };
            sdk.SetSnap(snapCallback, IntPtr.Zero); mediaInitialized = true;
        }
        if (currentMedia is not null)
        {
            if (login == 0) { FinishMedia("Gravador desconectado durante captura"); return; }
            if (currentMedia.kind != "video")
            {
                // Takes the picture and clears the slot in one locked step.
                byte[]? picture; lock (mediaLock) { picture = snapResult; snapResult = null; }
                if (picture is not null)
                {
                    File.WriteAllBytes(Path.Combine(MediaRoot, currentMedia.id + ".jpg"), picture);
                    FinishMedia(null);
                    return;
                }
            }
            else if (downloadHandle != 0)
            {
                int total = 0, position = 0;
                // The download counts as finished when the position reaches a positive total or is
                // reported as -1.
                if (sdk.DownloadPosition(downloadHandle, ref total, ref position) && ((total > 0 && position >= total) || position == -1)) { FinishMedia(null); return; }
                string partial = Path.Combine(MediaRoot, currentMedia.id + ".dav");
                if (File.Exists(partial) && new FileInfo(partial).Length > 64L * 1024 * 1024) { FinishMedia("Vídeo acima do limite de 64 MB"); return; }
            }
            // The deadline is 180 seconds for video and 20 seconds for pictures, set when the job
            // starts.
            if (DateTime.UtcNow > mediaDeadline) FinishMedia("Tempo de captura esgotado; confira suporte e gravação do canal");
            return;
        }
        if (login == 0 || DateTime.UtcNow < nextMediaTick) return;
        nextMediaTick = DateTime.UtcNow.AddSeconds(1);
        var jobs = Path.Combine(PrivateRoot, "media-jobs");
        Directory.CreateDirectory(jobs); Directory.CreateDirectory(MediaRoot);
        var policy = new MediaPolicy();
        var policyPath = Path.Combine(PrivateRoot, "media-policy.json");
        try { if (File.Exists(policyPath)) policy = Json.Deserialize<MediaPolicy>(File.ReadAllText(policyPath))!; } catch { }
        // Any day value outside 1–90 or quota outside 100–10240 MB falls back to the default
        // policy.
        if (policy.days is < 1 or > 90 || policy.quotaMb is < 100 or > 10240) policy = new MediaPolicy();
        // Only one job is looked at per tick; the order of directory listing is not defined.
        foreach (var file in Directory.GetFiles(jobs, "*.json").Take(1))
        {
            MediaJob job;
            try { job = Json.Deserialize<MediaJob>(File.ReadAllText(file))!; }
            catch { File.Move(file, file + ".invalid"); continue; }
            // A bad id, a channel outside 1..Channels or an unknown kind renames the file to
            // .invalid so that it is not retried.
            if (!Guid.TryParseExact(job.id, "D", out _) || job.channel < 1 || job.channel > device.Channels || job.kind is not ("snapshot" or "reference" or "video")) { File.Move(file, file + ".invalid"); continue; }
            // An expiry is allowed only on video jobs and at most 65 minutes ahead.
            if (job.expiresAtUtc is not null && (!DateTime.TryParse(job.expiresAtUtc, null, DateTimeStyles.RoundtripKind, out var oldExpiry) || job.kind != "video" || oldExpiry.ToUniversalTime() > DateTime.UtcNow.AddMinutes(65))) { File.Move(file, file + ".invalid"); continue; }
            // A job that has already expired is deleted without capturing anything.
            if (job.expiresAtUtc is not null && DateTime.Parse(job.expiresAtUtc, null, DateTimeStyles.RoundtripKind).ToUniversalTime() <= DateTime.UtcNow) { File.Delete(file); continue; }
            // Less than 2 GiB free on Root's drive, or media files above the quota (quotaMb 100
            // means 104,857,600 bytes), records the job as failed.
            if (new DriveInfo(Path.GetPathRoot(Root)!).AvailableFreeSpace < 2_147_483_648L || Directory.GetFiles(MediaRoot).Sum(f => new FileInfo(f).Length) > policy.quotaMb * 1024L * 1024L)
            { currentMedia = job; File.Delete(file); FinishMedia("Armazenamento do servidor cheio"); return; }
            // A video window must parse and last more than 0 and at most 60 seconds.
            if (job.kind == "video" && (!DateTime.TryParse(job.fromUtc, null, DateTimeStyles.RoundtripKind, out var start) || !DateTime.TryParse(job.toUtc, null, DateTimeStyles.RoundtripKind, out var stop) || stop <= start || (stop - start).TotalSeconds > 60)) { File.Move(file, file + ".invalid"); continue; }
            // Só toca clipes já encerrados: isso remove corrida com regravação circular.
            if (job.kind == "video" && DateTime.Parse(job.toUtc, null, DateTimeStyles.RoundtripKind).ToUniversalTime() > DateTime.UtcNow.AddSeconds(-5)) return;
            currentMedia = job; File.Delete(file);
            mediaDeadline = DateTime.UtcNow.AddSeconds(job.kind == "video" ? 180 : 20);
            if (job.kind == "video")
            {
                var clock = new Clock();
                if (!sdk.DeviceClock(login, ref clock, 3000)) { FinishMedia("Não foi possível consultar o relógio do gravador"); return; }
                // Shifts the requested window by the gap between the recorder's clock and UtcNow:
                // with the recorder two minutes ahead, 10:00:00–10:00:30 is asked for as
                // 10:02:00–10:02:30.
                var clockOffset = clock.Date() - DateTime.UtcNow;
                var sourceStart = Clock.From(DateTime.Parse(job.fromUtc!, null, DateTimeStyles.RoundtripKind).ToUniversalTime() + clockOffset);
                var sourceEnd = Clock.From(DateTime.Parse(job.toUtc!, null, DateTimeStyles.RoundtripKind).ToUniversalTime() + clockOffset);
                // Jobs number channels from 1 and the SDK from 0, hence the minus one; the file is
                // downloaded straight to <id>.dav.
                downloadHandle = sdk.Download(login, job.channel - 1, 0, ref sourceStart, ref sourceEnd, Path.Combine(MediaRoot, job.id + ".dav"), 0, 0, 0, 0, 0);
                if (downloadHandle == 0) { FinishMedia("Gravação indisponível ou sem permissão (SDK " + sdk.Error().ToString("X8") + ")"); return; }
            }
            else
            {
                // The serial wraps within 0..65534, and the callback compares it with each picture
                // it receives.
                snapSerial = (snapSerial + 1) % 65535;
                var parameters = new SnapParams { Channel = (uint)(job.channel - 1), Quality = 4, ImageSize = 2, Mode = 0, Serial = snapSerial, Reserved = new uint[4] };
                if (!sdk.Snap(login, ref parameters, 0)) { FinishMedia("Foto indisponível (SDK " + sdk.Error().ToString("X8") + ")"); return; }
            }
            // After one job has started, the rest of the listing is left for later ticks.
            break;
        }
    }

    /// <summary>
    /// Deletes all files of a media id (jpg, dav, mp4, json) once its metadata is older than the
    /// retention period in days. For video metadata with a parseable expiresAtUtc, that expiry
    /// decides instead and can keep or remove a file earlier. Names that are not GUIDs, including
    /// the "&lt;id&gt;.status" part of live status files, are skipped, as is the current job.
    /// </summary>
    private void CleanupMedia()
    {
        if (!Directory.Exists(MediaRoot)) return;
        var policy = new MediaPolicy();
        try { policy = Json.Deserialize<MediaPolicy>(File.ReadAllText(Path.Combine(PrivateRoot, "media-policy.json")))!; } catch { }
        // The null check covers a policy file that contains JSON null.
        if (policy == null || policy.days is < 1 or > 90) policy = new MediaPolicy();
        foreach (var metadata in Directory.GetFiles(MediaRoot, "*.json"))
        {
            var id = Path.GetFileNameWithoutExtension(metadata);
            if (!Guid.TryParseExact(id, "D", out _) || currentMedia?.id == id) continue;
            var expired = File.GetLastWriteTimeUtc(metadata) <= DateTime.UtcNow.AddDays(-policy.days);
            // O vencimento do clipe tem precedência sobre a retenção da mídia.
            try
            {
                var job = Json.Deserialize<MediaJob>(File.ReadAllText(metadata))!;
                if (job.kind == "video" && DateTime.TryParse(job.expiresAtUtc, null, DateTimeStyles.RoundtripKind, out var expiry)) expired = expiry.ToUniversalTime() <= DateTime.UtcNow;
            }
            catch { }
            if (!expired) continue;
            foreach (var extension in new[] { "jpg", "dav", "mp4", "json" })
            {
                var path = Path.Combine(MediaRoot, id + "." + extension);
                if (File.Exists(path)) File.Delete(path);
            }
        }
    }

    /// <summary>
    /// Live job files and their lease files live in private/media-jobs/live.
    /// </summary>
    private string LiveJobs => Path.Combine(PrivateRoot, "media-jobs", "live");
    private string LiveRoot => Path.Combine(Root, "media");

    /// <summary>
    /// Writes &lt;id&gt;.status.json beside the media files, so the live state can be read without
    /// opening status.json.
    /// </summary>
    private void LiveStatus(LiveJob job, string state, string? error) => AtomicJson(Path.Combine(LiveRoot, job.id + ".status.json"), new { id = job.id, state, error });

    /// <summary>
    /// Does nothing without an active job. It stops the SDK stream, completes the queue so the
    /// writer thread can finish, kills ffmpeg and waits up to one second each for it and for the
    /// writer, then frees the lock and writes the final status.
    /// </summary>
    private void StopLive(string? error)
    {
        if (liveJob is null) return;
        var job = liveJob; liveJob = null;
        // Interrompe o downstream antes do encoder para impedir escrita em
        // descritor já reciclado durante a finalização.
        if (liveHandle != 0) { sdk.LiveStop(liveHandle); liveHandle = 0; }
        liveQueue?.CompleteAdding();
        if (liveEncoder is not null)
        {
            try { if (!liveEncoder.HasExited) liveEncoder.Kill(); liveEncoder.WaitForExit(1000); } catch { }
        }
        liveWriter?.Join(1000);
        liveEncoder?.Dispose();
        liveEncoder = null; liveWriter = null; liveQueue?.Dispose(); liveQueue = null; liveCallback = null;
        // Disposing the stream frees the shared lock file for the next live job.
        liveLock?.Dispose(); liveLock = null;
        LiveStatus(job, error is null ? "stopped" : "failed", error);
        Status();
        // O MP4 fragmentado é efêmero; preserva apenas o status do lote.
        try { File.Delete(Path.Combine(LiveRoot, job.id + ".mp4")); } catch { }
    }

    /// <summary>
    /// With an active job, it stops normally on logout, in registration-only mode, when the lease
    /// is missing or older than 10 seconds, or when expiry is reached. It fails on a callback
    /// error, an exited encoder or 15 seconds without data, and it stops at 16 MiB of output.
    /// Without an active job, it takes one job file, takes the lock, starts ffmpeg, the writer
    /// thread, the SDK stream and its callback, and marks the job streaming.
    /// </summary>
    private void LiveTick()
    {
        if (liveJob is not null)
        {
            var lease = Path.Combine(LiveJobs, liveJob.id + ".lease");
            // The lease file's write time must stay within 10 seconds of now for the stream to go
            // on.
            if (login == 0 || config.RegistrationOnly || !File.Exists(lease) || DateTime.UtcNow - File.GetLastWriteTimeUtc(lease) > TimeSpan.FromSeconds(10) || DateTime.UtcNow >= DateTime.Parse(liveJob.expiresAtUtc).ToUniversalTime()) { StopLive(null); return; }
            if (liveFailed || liveEncoder is null || liveEncoder.HasExited || DateTime.UtcNow - liveLastData > TimeSpan.FromSeconds(15)) { StopLive("LIVE_STREAM_FAILED"); return; }
            var output = Path.Combine(LiveRoot, liveJob.id + ".mp4");
            if (File.Exists(output) && new FileInfo(output).Length > 16L * 1024 * 1024) { StopLive("LIVE_DEMO_LIMIT"); return; }
            return;
        }
        if (!Directory.Exists(LiveJobs)) return;
        Directory.CreateDirectory(LiveRoot);
        foreach (var file in Directory.GetFiles(LiveJobs, "*.json").Take(1))
        {
            LiveJob job;
            try { job = Json.Deserialize<LiveJob>(File.ReadAllText(file))!; }
            catch { File.Delete(file); return; }
            // The job file is deleted before it is checked, so a bad job can never loop.
            File.Delete(file);
            // The expiry must be in the future and at most 125 seconds ahead; a job that fails any
            // check is dropped with no status file.
            if (job is null || !Guid.TryParseExact(job.id, "D", out _) || job.deviceId != config.DeviceId || job.channel < 1 || job.channel > device.Channels || !DateTime.TryParse(job.expiresAtUtc, null, DateTimeStyles.RoundtripKind, out var expires) || expires.ToUniversalTime() <= DateTime.UtcNow || expires.ToUniversalTime() > DateTime.UtcNow.AddSeconds(125)) return;
            var lease = Path.Combine(LiveJobs, job.id + ".lease");
            if (!File.Exists(lease) || DateTime.UtcNow - File.GetLastWriteTimeUtc(lease) > TimeSpan.FromSeconds(10)) return;
            if (login == 0 || config.RegistrationOnly) { LiveStatus(job, "failed", "NVR_DISCONNECTED"); return; }
            // Exclusão global: o sender legado compartilha o mesmo destino
            // restrito e não pode ser iniciado em concorrência acidental.
            try { liveLock = new FileStream(Path.Combine(BaseRoot, "private", "live-demo.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) { LiveStatus(job, "failed", "LIVE_DEMO_BUSY"); return; }
            // liveJob is set before setup starts, so StopLive in the catch below can undo a
            // partial start.
            liveJob = job; liveFailed = false; liveLastData = DateTime.UtcNow;
            try
            {
                sdk.LoadLive();
                var ffmpeg = FfmpegPath;
                if (!File.Exists(ffmpeg)) throw new IOException("FFMPEG_REQUIRED");
                // Holds at most 32 chunks; the callback uses TryAdd, so a full queue marks the
                // stream failed and the callback never waits.
                liveQueue = new BlockingCollection<byte[]>(32);
                var queue = liveQueue;
                // Bitrate limitado para o processo sustentado ffmpeg caber na cota do VPS.
                var startInfo = new ProcessStartInfo { FileName = ffmpeg, Arguments = "-hide_banner -loglevel error -nostdin -y -probesize 262144 -analyzeduration 1000000 -i pipe:0 -an -vf scale=640:-2 -r 10 -c:v libx264 -threads 1 -preset ultrafast -tune zerolatency -b:v 350k -maxrate 450k -bufsize 900k -g 10 -movflags frag_keyframe+empty_moov+default_base_moof -frag_duration 500000 -flush_packets 1 -f mp4 \"" + Path.Combine(LiveRoot, job.id + ".mp4") + "\"", UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardError = true };
                liveEncoder = System.Diagnostics.Process.Start(startInfo)!;
                liveEncoder.ErrorDataReceived += (_, _) =>
                {
                    // Sem vídeo válido o demo termina em 15 s e não gera tráfego
                    // indefinido; os logs não contêm segredos nem dados do gravador.
                };
                // Reading stderr asynchronously keeps ffmpeg from blocking on a full stderr pipe;
                // the lines are thrown away.
                liveEncoder.BeginErrorReadLine();
                var encoder = liveEncoder;
                // A background thread so it cannot keep the process alive; it ends when the queue
                // is completed, and a write error marks the stream failed.
                liveWriter = new Thread(() =>
                {
                    try { foreach (var bytes in queue.GetConsumingEnumerable()) encoder.StandardInput.BaseStream.Write(bytes, 0, bytes.Length); }
                    catch { liveFailed = true; }
                }) { IsBackground = true };
                liveWriter.Start();
                liveHandle = sdk.LivePlay(login, job.channel - 1, IntPtr.Zero, 3);
                if (liveHandle == 0) throw new IOException("LIVE_CHANNEL_UNAVAILABLE");
                liveCallback = (handle, type, buffer, length, param, user) =>
                {
                    try
                    {
                        // Only type 0 data for this handle is used; liveHandle is set before the
                        // callback is registered.
                        if (handle != liveHandle || type != 0 || buffer == IntPtr.Zero || length == 0) return;
                        // A single chunk above 256 KiB fails the stream.
                        if (length > 256 * 1024) { liveFailed = true; return; }
                        var bytes = new byte[(int)length]; Marshal.Copy(buffer, bytes, 0, bytes.Length);
                        if (!queue.TryAdd(bytes)) liveFailed = true;
                        liveLastData = DateTime.UtcNow;
                    }
                    catch { liveFailed = true; }
                };
                // The callback is kept in liveCallback, so it stays reachable until StopLive
                // clears it.
                if (!sdk.LiveCallback(liveHandle, liveCallback, IntPtr.Zero, 1)) throw new IOException("LIVE_CALLBACK_FAILED");
                LiveStatus(job, "streaming", null);
                Status();
            }
            catch { StopLive("LIVE_START_FAILED"); }
            return;
        }
    }
    private static string FfmpegPath => "/usr/bin/ffmpeg";

    /// <summary>
    /// Writes a progress line with the milliseconds since class load to stderr and flushes it
    /// before the next step runs.
    /// </summary>
    private static void Stage(string text)
    {
        Console.Error.WriteLine($"sdk-check: {text} ({CheckClock.ElapsedMilliseconds} ms)");
        Console.Error.Flush();
    }

    /// <summary>
    /// Tries a loopback connection for up to 3 seconds; a timeout or socket error returns false,
    /// and the client is always disposed.
    /// </summary>
    private static bool TryConnect(int port)
    {
        using var client = new TcpClient();
        try
        {
            var pending = client.BeginConnect(IPAddress.Loopback, port, null, null);
            if (!pending.AsyncWaitHandle.WaitOne(3000)) return false;
            client.EndConnect(pending);
            return client.Connected;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    // Exercita o native exatamente antes do serviço de execução e fecha somente
    // seu próprio listener.
    public static void SdkCheck(string output)
    {
        // Binds to port 0 to get a free port from the system, reads it, then releases it for the
        // SDK listener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // SDK Cleanup runs only when the variable equals "1"; in every other case it is skipped
        // and reported as skipped.
        var skipCleanup = Environment.GetEnvironmentVariable("CYVONIX_NETSDK_CHECK_CLEANUP") != "1";
        Stage("carregando " + Path.Combine(BaseRoot, "sdk"));
        using (var sdk = new Native(Path.Combine(BaseRoot, "sdk")))
        {
            Stage("biblioteca carregada, versao 0x" + sdk.Version().ToString("X8"));
            // No-op callbacks, rooted like Run's, so that Init and Listen can run without touching
            // collector state.
            Disconnect disconnect = (_, _, _, _) => { };
            Registration registration = (_, _, _, _, _, _, _) => 0;
            Message message = (_, _, _, _, _, _, _, _, _) => true;
            NativeRoots.Add(disconnect);
            NativeRoots.Add(registration);
            NativeRoots.Add(message);
            bool initialized = false;
            long sdkListener = 0;
            bool connected = false;
            bool closed = false;
            try
            {
                Stage("CLIENT_Init");
                initialized = sdk.Init(disconnect, IntPtr.Zero);
                if (!initialized) throw new InvalidOperationException("SDK_INIT_FAILED");
                Stage("CLIENT_SetDVRMessCallBackEx1");
                sdk.SetMessage(message, IntPtr.Zero);
                Stage("CLIENT_ListenServer 127.0.0.1:" + port);
                sdkListener = sdk.Listen("127.0.0.1", (ushort)port, 1000, registration, IntPtr.Zero);
                if (sdkListener == 0) throw new InvalidOperationException("SDK_LISTEN_FAILED");
                Stage("conectando ao listener");
                // The connection must succeed while the SDK listener is open.
                connected = TryConnect(port);
                Stage("conexao " + (connected ? "aceita" : "recusada"));
                Thread.Sleep(1500);
                Stage("CLIENT_StopListenServer");
                sdk.StopServer(sdkListener); sdkListener = 0;
                Thread.Sleep(500);
                Stage("conferindo fechamento");
                // After StopServer, a refused connection is taken as proof that the listener
                // closed.
                closed = !TryConnect(port);
                Stage("listener " + (closed ? "fechado" : "ainda aberto"));
                // Both checks must hold; otherwise it throws and no result file is written.
                if (!(connected && closed)) throw new InvalidOperationException("SDK_LISTENER_CHECK_FAILED");
                AtomicJson(output, new
                {
                    status = "listener_verified",
                    host = "127.0.0.1",
                    port,
                    listenerClosed = closed,
                    cleanupSkipped = skipCleanup,
                    sdkVersion = "0x" + sdk.Version().ToString("X8")
                });
                Stage("resultado gravado");
            }
            finally
            {
                // Stops the listener here only if an exception came before the normal StopServer
                // call.
                if (sdkListener != 0) { Stage("CLIENT_StopListenServer (finally)"); sdk.StopServer(sdkListener); }
                // Cleanup needs a successful Init and the opt-in variable.
                if (initialized && !skipCleanup) { Stage("CLIENT_Cleanup"); sdk.Cleanup(); Stage("CLIENT_Cleanup concluido"); }
                GC.KeepAlive(disconnect); GC.KeepAlive(registration); GC.KeepAlive(message);
            }
        }
        Stage("fim");
    }
}
