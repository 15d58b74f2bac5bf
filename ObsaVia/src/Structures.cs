using System.Runtime.InteropServices;

namespace ObsaVia;

/// <summary>
/// NET_DEVICEINFO_Ex as CLIENT_LoginEx2 fills it: 100 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct DeviceInfo
{
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 48)] public string Serial;
    public int Inputs;
    public int Outputs;
    public int Disks;
    public int Type;
    public int Channels;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] Reserved;
}

/// <summary>
/// The version record of CLIENT_QueryDevState type 15: 1004 bytes, the model at 49 and the
/// detailed model at 748.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct DeviceVersion
{
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 49)] public string Serial;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string Model;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 635)] public byte[] Versions;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string DetailedModel;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 192)] public byte[] Reserved;
}

/// <summary>
/// NET_TIME: the recorder's own clock, without a time zone.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct Clock
{
    public uint Year;
    public uint Month;
    public uint Day;
    public uint Hour;
    public uint Minute;
    public uint Second;

    public DateTime Date() => new((int)Year, (int)Month, (int)Day, (int)Hour, (int)Minute, (int)Second, DateTimeKind.Utc);

    public static Clock From(DateTime value) => new() { Year = (uint)value.Year, Month = (uint)value.Month, Day = (uint)value.Day, Hour = (uint)value.Hour, Minute = (uint)value.Minute, Second = (uint)value.Second };
}

/// <summary>
/// SNAP_PARAMS for CLIENT_SnapPictureEx; Serial comes back with the picture.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct SnapParams
{
    public uint Channel;
    public uint Quality;
    public uint ImageSize;
    public uint Mode;
    public uint InterSnap;
    public uint Serial;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public uint[] Reserved;
}
