namespace ObsaVia;

/// <summary>
/// Turns the SDK's alarm frames into events. It keeps the last state of each item, so the first
/// frame gives a "start" or "baseline" per item and later frames only what changed.
/// </summary>
public sealed class AlarmDecoder
{
    private readonly Dictionary<(string, int), bool> states = new();

    public List<Dictionary<string, object>>? Decode(int command, byte[]? data, int channels, int inputs, int disks)
    {
        var events = new List<Dictionary<string, object>>();
        switch (command)
        {
            case 8450:
                // One byte per channel, 0 or 1; a frame of another length or value changes nothing.
                if (data is null || data.Length != channels || data.Any(value => value > 1)) return events;
                for (var channel = 0; channel < channels; channel++) Change(events, "motion", channel + 1, data[channel] == 1);
                return events;
            case 8591:
                // A 64-byte motion record: its size at 0, the 0-based channel at 4, the action at 56.
                if (data is null || data.Length != 64 || BitConverter.ToInt32(data, 0) != 64) return events;
                var index = BitConverter.ToInt32(data, 4);
                var action = BitConverter.ToInt32(data, 56);
                if (index < 0 || index >= channels || action is < 0 or > 2) return events;
                if (action == 0) events.Add(Event("motion", index + 1, true, "pulse"));
                else Change(events, "motion", index + 1, action == 1);
                return events;
            case 8579:
                // A 32-byte storage record: its size at 0, the action at 28 (0 missing, 1 restored).
                if (data is null || data.Length != 32 || BitConverter.ToInt32(data, 0) != 32) return events;
                var storage = BitConverter.ToInt32(data, 28);
                if (storage is < 0 or > 1) return events;
                Change(events, "storage_missing", 0, storage == 0);
                return events;
            default:
                return null;
        }
    }

    private void Change(List<Dictionary<string, object>> events, string type, int index, bool active)
    {
        if (!states.TryGetValue((type, index), out var previous)) events.Add(Event(type, index, active, active ? "start" : "baseline"));
        else if (previous != active) events.Add(Event(type, index, active, active ? "start" : "stop"));
        states[(type, index)] = active;
    }

    private static Dictionary<string, object> Event(string type, int index, bool active, string action) => new() { ["type"] = type, ["index"] = index, ["active"] = active, ["action"] = action };
}
