/*
 * Provides shared helpers for the collector tests. One network namespace is joined to the host by
 * a veth pair, so the collector sees a non-loopback peer. Each test device gets its own folder
 * with settings and an encrypted credential. A bash relay plays the recorder over TCP, answering
 * one text line per request. A test creates a Device, starts the collector for it with
 * Device.Start, which returns once status.json appears, and then connects a Recorder to
 * Device.Port. Device.Stop asks the service to exit by writing a stop.request file.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Xunit;

namespace ObsaVia.Tests;

/// <summary>
/// The recorder's host: a network namespace whose address, 10.77.0.2, reaches the collector at
/// 10.77.0.1, since the collector refuses loopback peers. Removed when the tests end.
/// </summary>
public sealed class RecorderHost : IDisposable
{
    /// <summary>
    /// The two addresses sit in one /30, where .1 and .2 are the only host addresses; the collector
    /// end stays on the host and the recorder end goes inside the namespace called Name.
    /// </summary>
    public const string Collector = "10.77.0.1", Recorder = "10.77.0.2", Name = "cyvonix-test";

    public RecorderHost()
    {
        // Removes any namespace or veth link still present before building them, because `ip netns
        // add` fails when the name already exists.
        Dispose();
        // The steps are joined with &&, so a failing step stops the rest. They create the pair,
        // move cyvonix-d into the namespace, and address and raise both ends.
        Harness.Shell($"ip netns add {Name} && ip link add cyvonix-h type veth peer name cyvonix-d && ip link set cyvonix-d netns {Name} && " +
            $"ip addr add {Collector}/30 dev cyvonix-h && ip link set cyvonix-h up && ip netns exec {Name} ip addr add {Recorder}/30 dev cyvonix-d && ip netns exec {Name} ip link set cyvonix-d up");
    }

    /// <summary>
    /// Errors are discarded and the final `true` makes the command succeed even when nothing exists
    /// to delete, so the constructor can call it on a clean machine.
    /// </summary>
    public void Dispose() => Harness.Shell($"ip netns del {Name} 2>/dev/null; ip link del cyvonix-h 2>/dev/null; true");
}

/// <summary>
/// Tests placed in the "collector" collection share one RecorderHost, which xUnit creates once
/// before them and disposes after the last one.
/// </summary>
[CollectionDefinition("collector")]
public sealed class CollectorCollection : ICollectionFixture<RecorderHost> { }

public static class Harness
{
    public const string BaseRoot = "/var/lib/cyvonix-netsdk";
    /// <summary>
    /// Spreads processes 10 ports apart by process id; for example, process 1234 gives 1234 % 500 =
    /// 234, and 19500 + 2340 = 21840.
    /// </summary>
    private static int nextPort = 19500 + Environment.ProcessId % 500 * 10;

    /// <summary>
    /// Interlocked gives concurrent callers distinct values, and the first value returned is the
    /// base plus one.
    /// </summary>
    public static int Port() => Interlocked.Increment(ref nextPort);

    public static void Shell(string command)
    {
        // Blocks until bash exits; the exit status is not looked at, so a failed command shows up
        // only through later assertions.
        using var process = Process.Start("bash", new[] { "-c", command })!;
        process.WaitForExit();
    }

    /// <summary>Starts the collector as the README does, with its own build.</summary>
    public static Process Start(params string[] arguments)
    {
        // Standard input is redirected too, which leaves the child with a pipe instead of the test
        // runner's console.
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ObsaVia.dll"));
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        var process = Process.Start(info)!;
        // Asynchronous reads with no handler keep the output and error pipes drained, so the child
        // does not stall on a full pipe; the text is discarded.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    public static int Run(params string[] arguments)
    {
        using var process = Start(arguments);
        // The test fails if the collector runs longer than 60 seconds, and the exit code is read
        // only after it has exited.
        Assert.True(process.WaitForExit(60000));
        return process.ExitCode;
    }

    /// <summary>
    /// Polls every 100 ms. Once the time limit has passed, the assertion fails the test with a
    /// fixed message instead of returning.
    /// </summary>
    public static void WaitFor(Func<bool> condition, int seconds = 20)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(clock.Elapsed.TotalSeconds < seconds, "condition not met in time");
            Thread.Sleep(100);
        }
    }

    public static JsonElement Json(string path) => JsonDocument.Parse(File.ReadAllText(path)).RootElement;

    public static string Hex(byte[] data) => Convert.ToHexString(data);

    /// <summary>
    /// Builds a zeroed 100-byte block: ASCII serial at offset 0, the integer 1 at offset 56 and the
    /// channel count at offset 64, each integer as four bytes in machine order.
    /// </summary>
    public static byte[] DeviceInfo(string serial, int channels)
    {
        var data = new byte[100];
        Encoding.ASCII.GetBytes(serial).CopyTo(data, 0);
        BitConverter.GetBytes(1).CopyTo(data, 56);
        BitConverter.GetBytes(channels).CopyTo(data, 64);
        return data;
    }
}

/// <summary>
/// One device folder under devices/&lt;guid&gt;, with its settings and credential; removed at the end.
/// </summary>
public sealed class Device : IDisposable
{
    public readonly string Id = Guid.NewGuid().ToString("D");
    public readonly int Port = Harness.Port();
    public string Root => Path.Combine(Harness.BaseRoot, "devices", Id);
    public string Private => Path.Combine(Root, "private");
    public Process? Service;

    /// <summary>
    /// A null peer writes allowedPeerAddress as null and sets registrationOnly to true; otherwise
    /// registrationOnly is false.
    /// </summary>
    public Device(string? peer = RecorderHost.Recorder, string listen = RecorderHost.Collector)
    {
        Directory.CreateDirectory(Private);
        File.WriteAllText(Path.Combine(Private, "v137.json"), JsonSerializer.Serialize(new { deviceId = Id, registrationId = "V137", peerPolicy = "fixed", allowedPeerAddress = peer, registrationOnly = peer is null, listenAddress = listen, listenPort = Port }));
        // The credential JSON is encrypted with DPAPI at machine scope and no extra entropy.
        File.WriteAllBytes(Path.Combine(Private, "v137.dpapi"), ProtectedData.Protect(Encoding.UTF8.GetBytes("{\"Username\":\"admin\",\"Password\":\"segredo\"}"), null!, DataProtectionScope.LocalMachine));
    }

    public Process Start(params string[] arguments)
    {
        // Deleting the old status file first makes the wait below succeed only on a file written
        // by this run.
        File.Delete(Path.Combine(Root, "status.json"));
        Service = Harness.Start(new[] { "--device", Id }.Concat(arguments).ToArray());
        // Start returns as soon as the service has written its first status; Service keeps the
        // handle for Stop and Dispose.
        Harness.WaitFor(() => File.Exists(Path.Combine(Root, "status.json")));
        return Service;
    }

    public int Stop()
    {
        // The service is expected to exit within 20 seconds of this file appearing.
        File.WriteAllText(Path.Combine(Root, "stop.request"), "");
        Assert.True(Service!.WaitForExit(20000));
        // The request is removed afterwards so the next Start on this device is not told to stop
        // straight away.
        File.Delete(Path.Combine(Root, "stop.request"));
        return Service.ExitCode;
    }

    public JsonElement Status => Harness.Json(Path.Combine(Root, "status.json"));

    /// <summary>
    /// Parses every line of every events-*.jsonl file in the device folder and keeps those whose
    /// "kind" equals the argument; a line without "kind" throws.
    /// </summary>
    public List<JsonElement> Records(string kind) => Directory.GetFiles(Root, "events-*.jsonl").SelectMany(File.ReadAllLines)
        .Select(line => JsonDocument.Parse(line).RootElement).Where(record => record.GetProperty("kind").GetString() == kind).ToList();

    public void Dispose()
    {
        // The service is killed only if it is still running, and then the whole device folder,
        // including private, is deleted.
        if (Service is { HasExited: false }) Service.Kill();
        Directory.Delete(Root, true);
    }
}

/// <summary>
/// Plays the recorder over the stand-in's line protocol through a bash relay, from the
/// namespace or from loopback. Requests are answered by the given function.
/// </summary>
public sealed class Recorder : IDisposable
{
    private readonly Process relay;
    public readonly List<string> Requests = new();

    public Recorder(int port, Func<string[], string> answer, bool fromNamespace = true)
    {
        var target = fromNamespace ? RecorderHost.Collector : "127.0.0.1";
        // Opens the TCP connection as descriptor 3 through bash's /dev/tcp. A background cat
        // copies socket data to stdout, and the foreground cat copies stdin to the socket.
        var relayCommand = $"exec 3<>/dev/tcp/{target}/{port}; cat <&3 & exec cat >&3";
        var info = fromNamespace ? new ProcessStartInfo("ip") : new ProcessStartInfo("bash");
        // Prefixes the command with `ip netns exec <Name> bash` so the connection is made from
        // inside the namespace.
        if (fromNamespace) foreach (var word in new[] { "netns", "exec", RecorderHost.Name, "bash" }) info.ArgumentList.Add(word);
        info.ArgumentList.Add("-c");
        info.ArgumentList.Add(relayCommand);
        info.RedirectStandardInput = info.RedirectStandardOutput = true;
        relay = Process.Start(info)!;
        relay.OutputDataReceived += (_, line) =>
        {
            // A null line marks the end of the relay's output.
            if (line.Data is null) return;
            lock (Requests) Requests.Add(line.Data);
            // Splits each collector line on spaces, so "CONFIG x 0" becomes three words. The
            // answer function's reply is written back at once, on the event's thread.
            Send(answer(line.Data.Split(' ')));
        };
        relay.BeginOutputReadLine();
    }

    public void Send(string line)
    {
        // Locked on the relay because replies from the output handler and direct calls from a test
        // can overlap; each write ends with a newline and is flushed.
        lock (relay) { relay.StandardInput.Write(line + "\n"); relay.StandardInput.Flush(); }
    }

    /// <summary>A recorder with two channels that answers every request it knows.</summary>
    public static string Answer(string[] request) => request[0] switch
    {
        "LOGIN" => "OK " + Harness.Hex(Harness.DeviceInfo("SERIAL-1", 2)),
        "STATE" when request[1] == "15" => "OK " + Harness.Hex(Version("SERIAL-1", "NVD 1432", "NVD 1432-P")),
        "CONFIG" => "OK " + Harness.Hex(BitConverter.GetBytes(260).Concat(Encoding.UTF8.GetBytes("Câmera " + (int.Parse(request[2]) + 1))).Concat(new byte[240]).ToArray()),
        "LISTEN" or "PLAY" => "OK",
        _ => "ERROR 0x80000017"
    };

    /// <summary>
    /// Builds a zeroed 1004-byte block: serial at offset 0, model at 49 and detailed model at 748,
    /// all ASCII.
    /// </summary>
    private static byte[] Version(string serial, string model, string detailed)
    {
        var data = new byte[1004];
        Encoding.ASCII.GetBytes(serial).CopyTo(data, 0);
        Encoding.ASCII.GetBytes(model).CopyTo(data, 49);
        Encoding.ASCII.GetBytes(detailed).CopyTo(data, 748);
        return data;
    }

    public void Dispose()
    {
        // Kill(true) ends the whole process tree, including the background cat.
        if (!relay.HasExited) relay.Kill(true);
        relay.WaitForExit();
    }
}
