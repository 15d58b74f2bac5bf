/*
 * Loads the SDK shared library, binds its C exports to managed delegates, and wraps a few queries
 * that read a device's model and channel title. The constructor binds the core exports at once.
 * LoadMedia must run before the snapshot, clock and download fields are used, and LoadLive before
 * the live-view fields, because those fields start as null. Each read helper pins a managed buffer
 * for one SDK call and copies the answer out. Text then passes through ModelText or CameraName, so
 * a helper returns a trimmed, printable string of bounded length, or null.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;

namespace ObsaVia;

/// <summary>
/// The C API of the recorder vendor's NetSDK (libdhnetsdk.so), loaded from the folder given to
/// the constructor. Each member is a delegate bound to its CLIENT_* export; the media and live
/// exports are bound only when LoadMedia and LoadLive are called.
/// </summary>
public sealed class Native : IDisposable
{
    /// <summary>
    /// The SDK calls back through these signatures. While the SDK holds a delegate's function
    /// pointer, the caller must keep that delegate referenced, or the garbage collector can reclaim
    /// it.
    /// </summary>
    public delegate void Disconnect(long login, IntPtr ip, int port, IntPtr user);
    public delegate int Registration(long server, IntPtr ip, ushort port, int command, IntPtr data, uint size, IntPtr user);
    public delegate bool Message(int command, long login, IntPtr data, uint size, IntPtr ip, int port, bool acknowledged, int eventId, IntPtr user);
    public delegate void SnapCallback(long login, IntPtr data, uint size, uint encoding, uint serial, IntPtr user);
    public delegate void LiveData(long handle, uint type, IntPtr buffer, uint length, int param, IntPtr user);
    /// <summary>
    /// The SDK writes to the ref parameters. ReadModel uses QueryState's returned count to tell how
    /// far the answer reached.
    /// </summary>
    public delegate bool QueryStateFunction(long session, int type, IntPtr buffer, int length, ref int returned, int timeout);
    public delegate bool GetConfigFunction(long session, int type, int channel, IntPtr buffer, int length, int timeout, IntPtr reserved);
    public delegate bool GetNewConfigFunction(long session, string command, int channel, IntPtr buffer, int length, ref int error, int timeout);
    public delegate bool InitFunction(Disconnect callback, IntPtr user);
    public delegate void VoidFunction();
    public delegate uint NumberFunction();
    public delegate void MessageFunction(Message callback, IntPtr user);
    public delegate long ListenFunction(string ip, ushort port, int timeout, Registration callback, IntPtr user);
    public delegate bool HandleFunction(long handle);
    public delegate long LoginFunction(string? ip, ushort port, string? user, string? password, int mode, IntPtr parameter, ref DeviceInfo device, ref int error);
    public delegate void SnapFunction(SnapCallback callback, IntPtr user);
    public delegate bool SnapPictureFunction(long login, ref SnapParams parameters, IntPtr reserved);
    public delegate bool ClockFunction(long login, ref Clock clock, int timeout);
    public delegate long DownloadFunction(long login, int channel, int type, ref Clock start, ref Clock end, string file, IntPtr position, IntPtr positionUser, IntPtr data, IntPtr dataUser, IntPtr reserved);
    public delegate bool PositionFunction(long handle, ref int total, ref int position);
    public delegate long LivePlayFunction(long login, int channel, IntPtr window, int type);
    public delegate bool LiveCallbackFunction(long handle, LiveData callback, IntPtr user, int flag);

    /// <summary>
    /// Handle from NativeLibrary.Load. Every export is resolved against it, and after Dispose frees
    /// it none of the delegates may be called.
    /// </summary>
    private readonly IntPtr library;
    public readonly InitFunction Init;
    public readonly VoidFunction Cleanup;
    public readonly NumberFunction Version;
    public readonly NumberFunction Error;
    public readonly MessageFunction SetMessage;
    public readonly ListenFunction Listen;
    public readonly HandleFunction StopServer;
    public readonly LoginFunction Login;
    public readonly HandleFunction Logout;
    public readonly HandleFunction StartEvents;
    public readonly HandleFunction StopEvents;
    public readonly QueryStateFunction QueryState;
    public readonly GetConfigFunction GetConfig;
    public readonly GetNewConfigFunction GetNewConfig;
    /// <summary>
    /// These are bound only by LoadMedia. Invoking one before that throws a NullReferenceException.
    /// </summary>
    public SnapFunction SetSnap = null!;
    public SnapPictureFunction Snap = null!;
    public ClockFunction DeviceClock = null!;
    public DownloadFunction Download = null!;
    public PositionFunction DownloadPosition = null!;
    public HandleFunction StopDownload = null!;
    public LivePlayFunction LivePlay = null!;
    public LiveCallbackFunction LiveCallback = null!;
    public HandleFunction LiveStop = null!;

    public Native(string folder)
    {
        // Load throws if the file cannot be loaded, and GetExport in Bind throws if a name is
        // absent. So a constructed instance has every core delegate bound.
        library = NativeLibrary.Load(Path.Combine(folder, "libdhnetsdk.so"));
        Init = Bind<InitFunction>("CLIENT_Init");
        Cleanup = Bind<VoidFunction>("CLIENT_Cleanup");
        Version = Bind<NumberFunction>("CLIENT_GetSDKVersion");
        Error = Bind<NumberFunction>("CLIENT_GetLastError");
        SetMessage = Bind<MessageFunction>("CLIENT_SetDVRMessCallBackEx1");
        Listen = Bind<ListenFunction>("CLIENT_ListenServer");
        StopServer = Bind<HandleFunction>("CLIENT_StopListenServer");
        Login = Bind<LoginFunction>("CLIENT_LoginEx2");
        Logout = Bind<HandleFunction>("CLIENT_Logout");
        StartEvents = Bind<HandleFunction>("CLIENT_StartListenEx");
        StopEvents = Bind<HandleFunction>("CLIENT_StopListen");
        QueryState = Bind<QueryStateFunction>("CLIENT_QueryDevState");
        GetConfig = Bind<GetConfigFunction>("CLIENT_GetConfig");
        GetNewConfig = Bind<GetNewConfigFunction>("CLIENT_GetNewDevConfig");
    }

    /// <summary>
    /// T's parameter list must match the C function exactly, because the marshaller converts
    /// arguments by it.
    /// </summary>
    private T Bind<T>(string name) where T : Delegate => Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(library, name));

    public void LoadMedia()
    {
        SetSnap = Bind<SnapFunction>("CLIENT_SetSnapRevCallBack");
        Snap = Bind<SnapPictureFunction>("CLIENT_SnapPictureEx");
        DeviceClock = Bind<ClockFunction>("CLIENT_QueryDeviceTime");
        Download = Bind<DownloadFunction>("CLIENT_DownloadByTimeEx");
        DownloadPosition = Bind<PositionFunction>("CLIENT_GetDownloadPos");
        StopDownload = Bind<HandleFunction>("CLIENT_StopDownload");
    }

    public void LoadLive()
    {
        LivePlay = Bind<LivePlayFunction>("CLIENT_RealPlayEx");
        LiveCallback = Bind<LiveCallbackFunction>("CLIENT_SetRealDataCallBackEx");
        LiveStop = Bind<HandleFunction>("CLIENT_StopRealPlayEx");
    }

    public void Dispose() => NativeLibrary.Free(library);

    /// <summary>
    /// Calls the SDK with a zeroed buffer pinned for the duration of the call.
    /// </summary>
    private static bool Query(byte[] buffer, Func<IntPtr, bool> call)
    {
        // Pinning stops the GC from moving the array while native code writes into it. The finally
        // frees the pin even when the call throws.
        var handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
        try { return call(handle.AddrOfPinnedObject()); }
        finally { handle.Free(); }
    }

    private static string Text(byte[] buffer, int start, int count, Encoding encoding)
    {
        // Decoding stops at the first NUL inside the window and otherwise covers all count bytes.
        // E.g. start 4, count 256 and a NUL at index 10 decode the 6 bytes at 4..9.
        var end = Array.IndexOf(buffer, (byte)0, start, count);
        return encoding.GetString(buffer, start, (end < 0 ? start + count : end) - start);
    }

    /// <summary>
    /// The model from the version record (type 15) when its serial is the session's, preferring
    /// the detailed model when the answer reaches it; without that record, the model text of
    /// type 20.
    /// </summary>
    public static string? ReadModel(QueryStateFunction? query, long login, string? serial)
    {
        if (query is null) return null;
        var buffer = new byte[Marshal.SizeOf<DeviceVersion>()];
        var returned = 0;
        DeviceVersion version = default;
        if (Query(buffer, pointer =>
        {
            // A failed type 15 query makes the lambda return false, so the method moves on to the
            // type 20 fallback.
            if (!query(login, 15, pointer, buffer.Length, ref returned, 1500)) return false;
            version = Marshal.PtrToStructure<DeviceVersion>(pointer);
            return true;
        }))
        {
            // A serial mismatch returns null at once and does not fall through to type 20.
            if (version.Serial != serial) return null;
            // The detailed model is read only when returned passes its offset of 49+64+635 = 748.
            // So returned 700 skips it and uses Model. An invalid detailed model also drops back
            // to Model through the ??.
            return (returned > Marshal.OffsetOf<DeviceVersion>(nameof(DeviceVersion.DetailedModel)).ToInt32() ? ModelText(version.DetailedModel) : null) ?? ModelText(version.Model);
        }
        buffer = new byte[128];
        returned = 0;
        if (!Query(buffer, pointer => query(login, 20, pointer, buffer.Length, ref returned, 1500))) return null;
        // Clamping keeps a negative or oversized count from reading outside the buffer: returned
        // 200 becomes 128, and -1 becomes 0.
        return ModelText(Text(buffer, 0, Math.Clamp(returned, 0, buffer.Length), Encoding.ASCII));
    }

    /// <summary>
    /// A model is 2 to 100 characters once trimmed, with no control character.
    /// </summary>
    public static string? ModelText(string? value)
    {
        var text = value?.Trim();
        return text is { Length: >= 2 and <= 100 } && !text.Any(char.IsControl) ? text : null;
    }

    /// <summary>
    /// The channel title (config 1108: its size at 0, UTF-8 text at 4); without it, the
    /// "ChannelTitle" JSON of the new config API. The channel is 0-based, below 256.
    /// </summary>
    public static string? ReadCameraName(GetConfigFunction? config, GetNewConfigFunction? fallback, long login, int channel)
    {
        // A login of 0 is treated as no session, and the channel must fit the range given above.
        if (login == 0 || channel is < 0 or >= 256) return null;
        var buffer = new byte[260];
        // Before the call, the first four bytes hold the buffer size, 260, in the machine's byte
        // order.
        BitConverter.GetBytes(buffer.Length).CopyTo(buffer, 0);
        // A successful call reads UTF-8 from byte 4 up to the first NUL in the remaining 256
        // bytes. An empty or invalid title then returns null without trying the JSON API.
        if (config is not null && Query(buffer, pointer => config(login, 1108, channel, pointer, buffer.Length, 1000, IntPtr.Zero))) return CameraName(Text(buffer, 4, buffer.Length - 4, Encoding.UTF8));
        if (fallback is null) return null;
        buffer = new byte[4096];
        var error = 0;
        if (!Query(buffer, pointer => fallback(login, "ChannelTitle", channel, pointer, buffer.Length, ref error, 1000))) return null;
        // The answer is read as NUL-terminated JSON. A parse error, or a Name that is not a
        // string, is caught and yields null.
        try { return CameraName(JsonNode.Parse(Text(buffer, 0, buffer.Length, Encoding.UTF8))?["ChannelTitle"]?["Name"]?.GetValue<string>()); }
        catch { return null; }
    }

    /// <summary>
    /// A camera name is 1 to 100 characters once trimmed, with no control character.
    /// </summary>
    public static string? CameraName(string? value)
    {
        var text = value?.Trim();
        return text is { Length: >= 1 and <= 100 } && !text.Any(char.IsControl) ? text : null;
    }
}
