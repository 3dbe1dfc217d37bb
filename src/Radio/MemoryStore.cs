/*
 * Stores the six memory slots as indented JSON, by default under the user's local application data
 * folder. Load and Save both run the array through Validate, so a slot count or setting out of
 * range raises InvalidDataException instead of being returned or written. Empty slots are null and
 * pass.
 */
using System.IO;
using System.Text.Json;
using FT710Remote.Cat;

namespace FT710Remote.Radio;

public sealed record RadioMemoryChannel(int Number, long FrequencyHz, string Mode, string Name);

public sealed class MemoryStore
{
    private readonly string _path;

    public MemoryStore(string? path = null)
    {
        _path = path ?? Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "FT710Remote", "memories.json");
    }

    public MemoryChannel[] Load()
    {
        // A missing file yields six null slots, the same shape Validate accepts for an empty
        // store.
        if (!File.Exists(_path)) return new MemoryChannel[6];
        // A file holding the JSON literal null still deserializes to null, and Validate then
        // rejects it as not having six slots.
        var loaded = JsonSerializer.Deserialize<MemoryChannel[]>(File.ReadAllText(_path))!;
        Validate(loaded);
        return loaded;
    }

    public void Save(MemoryChannel[] channels)
    {
        Validate(channels);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        var temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(channels,
                new JsonSerializerOptions { WriteIndented = true }));
            // The unique temporary file is moved over the target, so the target is replaced whole.
            File.Move(temporary, _path, overwrite: true);
        }
        finally
        {
            // This only matches when the write or the move failed; the exception still propagates
            // after the cleanup.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    // A foreign file could hold anything; reject slot counts, ranges and modes that
    // no later step of the configuration restore could apply.
    private static void Validate(MemoryChannel[]? channels)
    {
        if (channels is null || channels.Length != 6)
            throw new InvalidDataException($"The memory file must contain six slots.");
        foreach (var channel in channels)
        {
            if (channel is null) continue;
            // Width and shift are optional because null matches no range pattern and null % 20 is
            // null. For example, ShiftHz 30 fails since 30 % 20 is 10. Modes other than USB and
            // LSB must leave both null.
            if (channel.FrequencyHz is < 30000L or > 75000000L
                || string.IsNullOrEmpty(channel.Mode)
                || !CatCommands.ModeToCode.ContainsKey(channel.Mode)
                || channel.ReceiveWidthIndex is < 0 or > 23
                || channel.ShiftHz is < -1200 or > 1200 || channel.ShiftHz % 20 is not (0 or null)
                || channel.Mode is not ("USB" or "LSB") && (channel.ReceiveWidthIndex is not null || channel.ShiftHz is not null))
                throw new InvalidDataException("The memory file contains an invalid radio setting.");
        }
    }
}
