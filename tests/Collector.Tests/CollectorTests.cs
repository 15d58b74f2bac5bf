/*
 * End-to-end tests that start the collector as its own process, with a temporary device folder and
 * a scripted recorder. They check exit codes, the JSON files the collector writes, and the
 * requests the recorder receives. Cases cover the self-test and SDK check modes, storing a
 * credential through an interactive configure run, login and alarm recording, the login-failure
 * latch, the registration probe, argument errors, and snapshot, clip and live jobs dropped into
 * the media-jobs folders. The tests poll with WaitFor instead of sleeping a fixed time before
 * checking results.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using Xunit;
using static ObsaVia.Tests.Harness;

namespace ObsaVia.Tests;

/// <summary>
/// Tests in one xUnit collection run one after another. That matters because some of them use the
/// shared BaseRoot and its settings file.
/// </summary>
[Collection("collector")]
public sealed class CollectorTests
{
    [Fact]
    public void SelfTestPassesItsPinnedRules()
    {
        // A fresh GUID name keeps each run from reading another run's output.
        var output = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        Assert.Equal(0, Run("--self-test", output));
        Assert.Equal("self_test_passed", Json(output).GetProperty("status").GetString());
        // 43 is the number of self-tests the collector reports, so this changes whenever a
        // self-test is added or removed.
        Assert.Equal(43, Json(output).GetProperty("tests").GetInt32());
        File.Delete(output);
    }

    [Fact]
    public void SdkCheckVerifiesTheListener()
    {
        var output = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        Assert.Equal(0, Run("--sdk-check", output));
        Assert.Equal("listener_verified", Json(output).GetProperty("status").GetString());
        File.Delete(output);
    }

    private static int Configure(Device device, string password)
    {
        // The collector runs under the script utility so that it has a terminal for its prompts.
        // -q keeps it quiet, -e passes the child's exit code through, -c gives the command, and
        // /dev/null discards the typescript.
        var info = new ProcessStartInfo("script") { RedirectStandardInput = true };
        foreach (var word in new[] { "-qec", $"dotnet {Path.Combine(AppContext.BaseDirectory, "ObsaVia.dll")} --device {device.Id} --configure", "/dev/null" }) info.ArgumentList.Add(word);
        using var process = Process.Start(info)!;
        // Fixed pauses let the process reach each prompt. The first prompt gets an empty line, and
        // the second gets the password.
        Thread.Sleep(1500);
        process.StandardInput.Write("\r");
        process.StandardInput.Flush();
        Thread.Sleep(500);
        process.StandardInput.Write(password + "\r");
        process.StandardInput.Flush();
        // The 30-second cap makes a stuck prompt fail the test instead of hanging it.
        Assert.True(process.WaitForExit(30000));
        return process.ExitCode;
    }

    [Fact]
    public void ConfigureStoresTheCredentialAndRemovesTheLatch()
    {
        using var device = new Device();
        var secret = Path.Combine(device.Private, "v137.dpapi");
        var latch = Path.Combine(device.Private, "v137-auth-failed.json");
        // The latch file is created first so the test can see configure delete it.
        File.WriteAllText(latch, "{}");
        Assert.Equal(0, Configure(device, "nova-senha"));
        // Only the owner may read and write the secret, and its text must not contain the
        // password.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(secret));
        Assert.DoesNotContain("nova-senha", File.ReadAllText(secret));
        Assert.False(File.Exists(latch));

        // An empty password is refused and the stored credential stays.
        var stored = File.ReadAllBytes(secret);
        // An empty password exits 1, and failure.json names the exception type.
        Assert.Equal(1, Configure(device, ""));
        Assert.Equal("InvalidOperationException", Json(Path.Combine(device.Root, "failure.json")).GetProperty("reason").GetString());
        Assert.Equal(stored, File.ReadAllBytes(secret));

        // The service logs in with the stored credential.
        device.Start();
        using (var recorder = new Recorder(device.Port, Recorder.Answer))
        {
            recorder.Send("REGISTER V137");
            WaitFor(() => device.Records("authenticated").Count == 1);
            // The request log shows that the login used the newly stored password.
            Assert.Contains("LOGIN admin nova-senha", recorder.Requests);
        }
        Assert.Equal(0, device.Stop());
    }

    [Fact]
    public void ServiceLogsInTheRegisteredRecorderAndRecordsItsAlarms()
    {
        using var device = new Device();
        device.Start();
        using (var recorder = new Recorder(device.Port, Recorder.Answer))
        {
            recorder.Send("REGISTER V137");
            WaitFor(() => device.Records("authenticated").Count == 1);
            recorder.Send("ALARM 8450 0001");
            // With two channels, the payload 0001 is the bytes 0 and 1. On this first frame the
            // decoder gives channel 1 a baseline and channel 2 a start, so there are two events
            // and the second is start.
            WaitFor(() => device.Records("event").Count == 2);
            Assert.Equal("start", device.Records("event")[1].GetProperty("data").GetProperty("action").GetString());
            // A second collector for the same device gives up at once.
            Assert.Equal(2, Run("--device", device.Id));
            // The status file is polled because the login state and both camera names appear in it
            // asynchronously.
            WaitFor(() => device.Status.GetProperty("loggedIn").GetBoolean() && device.Status.GetProperty("cameraNames").GetArrayLength() == 2);
            Assert.Equal("SERIAL-1", device.Status.GetProperty("serial").GetString());
            Assert.Equal("NVD 1432-P", device.Status.GetProperty("model").GetString());
            Assert.Equal("Câmera 2", device.Status.GetProperty("cameraNames")[1].GetProperty("name").GetString());
            Assert.Contains("LOGIN admin segredo", recorder.Requests);
        }
        // Disposing the recorder ends its connection, which must show up as exactly one
        // disconnected record.
        WaitFor(() => device.Records("disconnected").Count == 1);
        Assert.Equal(0, device.Stop());
        Assert.Equal("stopped", device.Status.GetProperty("state").GetString());
    }

    [Fact]
    public void ServiceWithoutArgumentsRunsTheDefaultDevice()
    {
        // This test overwrites the real settings file, so it saves the contents first and restores
        // or deletes the file in finally.
        var settings = Path.Combine(BaseRoot, "private", "v137.json");
        var saved = File.Exists(settings) ? File.ReadAllText(settings) : null;
        var shipped = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "../../../../../ObsaVia/v137.json"));
        File.WriteAllText(settings, shipped.Replace("\"0.0.0.0\"", "\"127.0.0.1\"").Replace("9500", Port().ToString()));
        try
        {
            var started = DateTime.UtcNow;
            using var service = Harness.Start();
            // Requiring a write after the start time rules out a status.json left over from an
            // earlier run.
            WaitFor(() => File.Exists(Path.Combine(BaseRoot, "status.json")) && File.GetLastWriteTimeUtc(Path.Combine(BaseRoot, "status.json")) >= started);
            // A second run without arguments exits 2 while the default service is running.
            Assert.Equal(2, Run());
            // The stop.request file asks the service to stop. It must exit 0 within 20 seconds
            // with its state recorded as stopped.
            File.WriteAllText(Path.Combine(BaseRoot, "stop.request"), "");
            Assert.True(service.WaitForExit(20000));
            Assert.Equal(0, service.ExitCode);
            Assert.Equal("stopped", Json(Path.Combine(BaseRoot, "status.json")).GetProperty("state").GetString());
        }
        finally
        {
            File.Delete(Path.Combine(BaseRoot, "stop.request"));
            if (saved is null) File.Delete(settings); else File.WriteAllText(settings, saved);
        }
    }

    [Fact]
    public void LoginErrorsLatchUnlessTransient()
    {
        using var device = new Device();
        var latch = Path.Combine(device.Private, "v137-auth-failed.json");
        // Code 0x8000006C must not latch, and 100 must. The non-latching case waits for one
        // login_failed record and the latching case for two.
        foreach (var (code, latched) in new[] { ("0x8000006C", false), ("100", true) })
        {
            device.Start();
            using (var recorder = new Recorder(device.Port, request => request[0] == "LOGIN" ? "ERROR " + code : Recorder.Answer(request)))
            {
                recorder.Send("REGISTER V137");
                WaitFor(() => device.Records("login_failed").Count == (latched ? 2 : 1));
            }
            // Both the last record's authFailed flag and the latch file's presence must match the
            // case.
            Assert.Equal(latched, device.Records("login_failed").Last().GetProperty("data").GetProperty("authFailed").GetBoolean());
            Assert.Equal(latched, File.Exists(latch));
            Assert.Equal(0, device.Stop());
        }
        // The latch survives a restart.
        device.Start();
        Assert.Equal("login_failed_manual_restart_required", device.Status.GetProperty("state").GetString());
        Assert.Equal(0, device.Stop());
    }

    [Fact]
    public void RegistrationTestRecordsAProbeFromLoopback()
    {
        using var device = new Device(null, "127.0.0.1");
        // 30 is the registration test argument. The usage checks below refuse 29 and 601, so 30
        // sits at the low edge of the accepted values.
        device.Start("--registration-test", "30");
        using (var recorder = new Recorder(device.Port, Recorder.Answer, fromNamespace: false))
        {
            recorder.Send("REGISTER V137");
            WaitFor(() => device.Records("registration_probe").Count == 1);
        }
        var probe = device.Records("registration_probe")[0].GetProperty("data");
        Assert.Equal("127.0.0.1", probe.GetProperty("address").GetString());
        // The probe matched the registration ID but attempted no credentials.
        Assert.True(probe.GetProperty("idMatched").GetBoolean());
        Assert.False(probe.GetProperty("credentialsAttempted").GetBoolean());
        Assert.Equal(0, device.Stop());
    }

    [Fact]
    public void UsageErrorsEndTheProgram()
    {
        // Usage errors exit 2, and 29 and 601 lie just outside the accepted window.
        Assert.Equal(2, Run("--registration-test", "29"));
        Assert.Equal(2, Run("--registration-test", "601"));
        Assert.Equal(2, Run("--unknown"));
        // These two are refused with exit 1 rather than the usage exit 2.
        Assert.Equal(1, Run("--device", "../private", "--self-test", "out.json"));
        Assert.Equal(1, Run("--device", "6f9f8e7f-819a-463c-a965-2cad35e7a8d4"));
    }

    /// <summary>Writes a job whole, so the collector never reads half of it.</summary>
    private static void Job(string jobs, string id, object job)
    {
        Directory.CreateDirectory(jobs);
        File.WriteAllText(Path.Combine(jobs, id + ".tmp"), System.Text.Json.JsonSerializer.Serialize(job));
        // Renaming within one folder changes the name in one step, so the .json name exists only
        // once its contents are complete.
        File.Move(Path.Combine(jobs, id + ".tmp"), Path.Combine(jobs, id + ".json"));
    }

    [Fact]
    public void MediaJobsCaptureSnapshotsAndClips()
    {
        byte[] picture = [0xff, 0xd8, 0xff, 0xe0, 1, 2, 3, 4], clip = [0x44, 0x48, 0x41, 0x56, 9, 8, 7];
        using var device = new Device();
        device.Start();
        using var recorder = new Recorder(device.Port, request => request[0] switch
        {
            "SNAP" => request[1] == "0" ? "OK " + Hex(picture) : "ERROR 0x80000017",
            "TIME" => "OK " + Hex(new[] { DateTime.UtcNow.Year, DateTime.UtcNow.Month, DateTime.UtcNow.Day, DateTime.UtcNow.Hour, DateTime.UtcNow.Minute, DateTime.UtcNow.Second }.SelectMany(BitConverter.GetBytes).ToArray()),
            "DOWNLOAD" => "OK " + Hex(clip),
            _ => Recorder.Answer(request)
        });
        recorder.Send("REGISTER V137");
        WaitFor(() => device.Records("authenticated").Count == 1);
        string snapshot = Guid.NewGuid().ToString(), video = Guid.NewGuid().ToString(), failing = Guid.NewGuid().ToString();
        var jobs = Path.Combine(device.Private, "media-jobs");
        Job(jobs, snapshot, new { id = snapshot, kind = "snapshot", channel = 1 });
        // The clip window covers 30 to 10 seconds ago, and the job expires in 30 minutes.
        Job(jobs, video, new { id = video, kind = "video", channel = 1, fromUtc = DateTime.UtcNow.AddSeconds(-30).ToString("o"), toUtc = DateTime.UtcNow.AddSeconds(-10).ToString("o"), expiresAtUtc = DateTime.UtcNow.AddMinutes(30).ToString("o") });
        Job(jobs, failing, new { id = failing, kind = "snapshot", channel = 2 });
        var media = Path.Combine(device.Root, "media");
        WaitFor(() => new[] { snapshot, video, failing }.All(id => File.Exists(Path.Combine(media, id + ".json"))));
        var metadata = Json(Path.Combine(media, snapshot + ".json"));
        Assert.Equal("ready", metadata.GetProperty("status").GetString());
        // The metadata sha256 is the lowercase hex SHA-256 of the exact picture bytes.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(picture)).ToLowerInvariant(), metadata.GetProperty("sha256").GetString());
        Assert.Equal(picture, File.ReadAllBytes(Path.Combine(media, snapshot + ".jpg")));
        Assert.Equal("ready", Json(Path.Combine(media, video + ".json")).GetProperty("status").GetString());
        Assert.Equal(clip, File.ReadAllBytes(Path.Combine(media, video + ".dav")));
        var failed = Json(Path.Combine(media, failing + ".json"));
        Assert.Equal("failed", failed.GetProperty("status").GetString());
        // The message gives the SDK code as hex digits without the 0x prefix, and no .jpg is left
        // behind.
        Assert.Equal("Foto indisponível (SDK 80000017)", failed.GetProperty("error").GetString());
        Assert.False(File.Exists(Path.Combine(media, failing + ".jpg")));
        Assert.Contains(recorder.Requests, request => request.StartsWith("DOWNLOAD 0 0 ", StringComparison.Ordinal));
    }

    [Fact]
    public void LiveJobStreamsThroughFfmpegUntilItsLeaseGoesStale()
    {
        // ffmpeg encodes a 12-second 640x480 test pattern at 10 fps into raw H.264 on stdout. The
        // output is read fully before WaitForExit so that a full pipe cannot block the encoder.
        var encoder = Process.Start(new ProcessStartInfo("/usr/bin/ffmpeg", "-loglevel error -f lavfi -i testsrc2=size=640x480:rate=10 -t 12 -c:v libx264 -b:v 600k -f h264 -") { RedirectStandardOutput = true })!;
        using var stream = new MemoryStream();
        encoder.StandardOutput.BaseStream.CopyTo(stream);
        encoder.WaitForExit();
        var video = stream.ToArray();
        using var device = new Device();
        device.Start();
        using var recorder = new Recorder(device.Port, Recorder.Answer);
        recorder.Send("REGISTER V137");
        WaitFor(() => device.Records("authenticated").Count == 1);
        var id = Guid.NewGuid().ToString();
        var jobs = Path.Combine(device.Private, "media-jobs", "live");
        Directory.CreateDirectory(jobs);
        // The lease file's write time acts as the keep-alive. It is refreshed with each chunk and
        // later moved a minute into the past to make it stale.
        var lease = Path.Combine(jobs, id + ".lease");
        File.WriteAllText(lease, "");
        Job(jobs, id, new { id, deviceId = device.Id, channel = 1, expiresAtUtc = DateTime.UtcNow.AddSeconds(100).ToString("o") });
        var status = Path.Combine(device.Root, "media", id + ".status.json");
        var output = Path.Combine(device.Root, "media", id + ".mp4");
        WaitFor(() => File.Exists(status) && Json(status).GetProperty("state").GetString() == "streaming");
        // 4096-byte chunks are sent until the .mp4 has content or the video runs out. E.g. a
        // 20000-byte video goes out as four full chunks and one of 3616 bytes.
        for (var offset = 0; offset < video.Length && !(File.Exists(output) && new FileInfo(output).Length > 0); offset += 4096)
        {
            recorder.Send("STREAM " + Hex(video[offset..Math.Min(offset + 4096, video.Length)]));
            File.SetLastWriteTimeUtc(lease, DateTime.UtcNow);
            Thread.Sleep(10);
        }
        WaitFor(() => File.Exists(output) && new FileInfo(output).Length > 0);
        Assert.Contains("PLAY 0 3", recorder.Requests);
        // Once the lease is stale, the status must turn stopped and the .mp4 must be deleted.
        File.SetLastWriteTimeUtc(lease, DateTime.UtcNow.AddMinutes(-1));
        WaitFor(() => Json(status).GetProperty("state").GetString() == "stopped");
        Assert.False(File.Exists(output));
    }
}
