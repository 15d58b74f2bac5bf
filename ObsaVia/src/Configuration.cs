namespace ObsaVia;

/// <summary>
/// The settings read from private/v137.json. The defaults are the pilot device, which only
/// observes registrations until a peer and a credential are set.
/// </summary>
public sealed class Configuration
{
    public string DeviceId { get; set; } = "6f9f8e7f-819a-463c-a965-2cad35e7a8d4";
    public string? DeviceName { get; set; }
    public string RegistrationId { get; set; } = "V137";
    public string PeerPolicy { get; set; } = "fixed";
    public string? AllowedPeerAddress { get; set; }
    public bool RegistrationOnly { get; set; } = true;
    public string? ListenAddress { get; set; }
    public int ListenPort { get; set; }
    public string? ExpectedSerial { get; set; }
}

public sealed class Credentials
{
    public string? Username { get; set; }
    public string? Password { get; set; }
}

/// <summary>
/// One SDK callback, copied on the SDK thread and handled later on the loop thread.
/// </summary>
public sealed class Signal
{
    public string Kind { get; set; } = "";
    public long Login { get; set; }
    public int Command { get; set; }
    public string? Ip { get; set; }
    public ushort Port { get; set; }
    public string? Id { get; set; }
    public uint Size { get; set; }
    public byte[]? Data { get; set; }
}
