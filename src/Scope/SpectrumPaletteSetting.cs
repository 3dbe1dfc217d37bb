using System.IO;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FT710Remote.Scope;

/// <summary>
/// Which waterfall palette is in use, process-wide and persisted across runs,
/// so the operator's choice survives a restart rather than snapping back to Blue.
///
/// Only the LUT derived from it is consumed on the hot path.
/// </summary>
public static class SpectrumPaletteSetting
{
    /// <summary>Fires when the active palette changes.</summary>
    public static event Action? Changed;

    /// <summary>
    /// Fires when the lookup table the floor projects through changes, which
    /// includes edits that leave the kind untouched. Distinct from
    /// <see cref="Changed"/> so listeners that do not depend on the LUT are not
    /// torn down for an edit they could not have seen.
    /// </summary>
    public static event Action? LutChanged;

    /// <summary>
    /// Volatile because the kind is read by the hot path and by Save without taking the gate;
    /// writes come from the property setter alone.
    /// </summary>
    static volatile SpectrumPaletteKind _kind = SpectrumPaletteKind.Blue;

    /// <summary>Per-kind endpoint overrides, keyed by <see cref="SpectrumPaletteKind"/>.
    /// Empty is the common case; the persisted file omits the key entirely rather than
    /// carrying a nulled-out dictionary.</summary>
    static readonly Dictionary<SpectrumPaletteKind, PaletteEndpoints> _overrides = new();

    /// <summary>Guards <see cref="_overrides"/> and <see cref="_tuning"/>.</summary>
    static readonly object _gate = new();

    /// <summary>The palette the hot path reads, effective rather than authored. Rebuilt only
    /// when an endpoint override, the tuning or the palette itself changes, never per column.</summary>
    static volatile SpectrumPalette _effective = SpectrumPalette.For(SpectrumPaletteKind.Blue);

    /// <summary>The active display feel, held on the setting beside the endpoint overrides.</summary>
    static WaterfallTuning _tuning = WaterfallTuning.Default;

    /// <summary>Where the settings file lives.</summary>
    public static string SettingsPath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FT710Remote", "spectrum.json");

    /// <summary>The palette kind as last applied. Unlike <see cref="Palette"/>, which carries
    /// whatever the active tweaks produced, this is the identity the operator chose.</summary>
    public static SpectrumPaletteKind Kind
    {
        get => _kind;
        set
        {
            // Re-assigning the current kind is a no-op, so nothing is rebuilt or saved and Changed
            // does not fire.
            if (_kind == value)
            {
                return;
            }

            // The kind must be stored before Rebuild, which reads _kind to choose the palette it
            // folds the override and tuning into.
            _kind = value;
            if (!IsExperimental(value))
            {
                // Picking a catalogued palette supersedes the persisted base; experimental
                // kinds leave it untouched.
                _basePalette = value.ToString();
            }
            // Order matters: the LUT is rebuilt and LutChanged fires before Changed, so a listener
            // on Changed that reads Palette sees the new kind already applied.
            Rebuild();
            Save();
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// True for the experimental kinds, which are not persisted as the base palette.
    /// </summary>
    static bool IsExperimental(SpectrumPaletteKind kind) =>
        kind is SpectrumPaletteKind.GreyBlue or SpectrumPaletteKind.FlexBlue;

    /// <summary>
    /// The retired colour names. A persisted name of either resolves to what they now are.
    /// </summary>
    static bool IsRetiredGreyBlue(string name) =>
        string.Equals(name, "GreyBlue", StringComparison.OrdinalIgnoreCase)
        || string.Equals(name, "FlexBlue", StringComparison.OrdinalIgnoreCase);

    /// <summary>The palette the hot path reads, with endpoint overrides and tuning already applied.</summary>
    public static SpectrumPalette Palette => _effective;

    /// <summary>Builds the effective form of any palette, not merely the active one.</summary>
    public static SpectrumPalette EffectiveFor(SpectrumPaletteKind kind)
    {
        // The override lookup and the tuning read happen under one lock, so the result never pairs
        // an endpoint set with a tuning from a different moment.
        lock (_gate)
        {
            // With no override the kind's authored palette is used as it stands.
            var atKind = _overrides.TryGetValue(kind, out var ov)
                ? SpectrumPalette.For(kind).WithEndpoints(ov) : SpectrumPalette.For(kind);
            return atKind.WithTuning(_tuning);
        }
    }

    /// <summary>The active display feel. Already folded into <see cref="Palette"/>, so the
    /// renderer that projects through the LUT inherits it with no further work.</summary>
    public static WaterfallTuning Tuning
    {
        get { lock (_gate) return _tuning; }
    }

    /// <summary>Replaces the display feel. Rebuilds the LUT exactly once for the whole change.
    /// The value is clamped before it is applied.</summary>
    public static void SetTuning(WaterfallTuning tuning)
    {
        // Clamping happens before the equality test, so two out-of-range values that clamp to the
        // same tuning count as no change.
        tuning = tuning.Clamp();
        lock (_gate)
        {
            // An unchanged tuning returns early, so no rebuild is done and LutChanged does not
            // fire.
            if (_tuning == tuning) { return; }
            _tuning = tuning;
        }
        // Rebuild runs outside the lock because it calls EffectiveFor, which takes the same gate.
        // SetTuning does not save; ResetTuning does.
        Rebuild();
    }

    /// <summary>Restores the default tuning.</summary>
    public static void ResetTuning()
    {
        lock (_gate)
        {
            // Already at the default, so there is nothing to rebuild or save.
            if (_tuning.IsDefault) { return; }
            _tuning = WaterfallTuning.Default;
        }
        Rebuild();
        Save();
    }

    /// <summary>True when <paramref name="kind"/> carries an endpoint override rather than
    /// running on its authored defaults.</summary>
    public static bool HasOverride(SpectrumPaletteKind kind)
    {
        lock (_gate)
        {
            return _overrides.ContainsKey(kind);
        }
    }

    /// <summary>Replaces the endpoints for <paramref name="kind"/>. Passing the exact defaults
    /// collapses back to "no override", so dragging a control onto its resting position leaves
    /// no residue behind to persist or to mark the palette as modified.</summary>
    public static void SetEndpoints(SpectrumPaletteKind kind, PaletteEndpoints endpoints)
    {
        // Both sides are quantized before they are compared, so a value that only differs below
        // the stored precision still counts as the default and removes the override.
        endpoints = SpectrumPalette.Quantize(endpoints);
        lock (_gate)
        {
            var defaults = SpectrumPalette.For(kind).DefaultEndpoints;
            if (endpoints == SpectrumPalette.Quantize(defaults))
            {
                _overrides.Remove(kind);
            }
            else
            {
                _overrides[kind] = endpoints;
            }
        }

        // Rebuild runs even when an absent override is removed again; SetEndpoints does not save.
        Rebuild();
    }

    /// <summary>Drops the override for <paramref name="kind"/>, returning it to its authored
    /// endpoints. Rebuilds and saves only when there was something to reset.</summary>
    public static void ResetOverride(SpectrumPaletteKind kind)
    {
        bool removed;
        lock (_gate)
        {
            // Remove reports whether an entry existed, which decides the early return below.
            removed = _overrides.Remove(kind);
        }

        if (!removed)
        {
            return;
        }

        Rebuild();
        Save();
    }

    /// <summary>Folds the active palette, its endpoint override and the display tuning into the
    /// cached body, then bumps the version and notifies LUT listeners.</summary>
    static void Rebuild()
    {
        // _effective is swapped in whole, so a reader of Palette sees either the old palette or
        // the new one, never a mix.
        _effective = EffectiveFor(_kind);
        // The version is bumped after the new palette is published, so a reader who sees the new
        // number also sees the new palette.
        Interlocked.Increment(ref _lutVersion);
        LutChanged?.Invoke();
    }

    static int _lutVersion;

    /// <summary>Bumped every time the LUT is replaced. A listener that holds the bytes it took
    /// from one read must not trust that those bytes still match this value: the properties are
    /// separate reads, and a rebuild can land between them. Compare with the version the bytes
    /// came from and read again on a mismatch.</summary>
    public static int LutVersion => Volatile.Read(ref _lutVersion);

    /// <summary>Maps a persisted/menu name back to a kind, falling back to the authored default
    /// rather than throwing on a name written by a future build. A retired colour name resolves
    /// to the instrument definition, which is what it is now.</summary>
    public static SpectrumPaletteKind Parse(string name) => TryParse(name, out var k) ? k : SpectrumPaletteKind.Blue;

    /// <summary>As <see cref="Parse"/>, but reports whether the name was one this build knows,
    /// for the places that need to tell "absent" from "future".</summary>
    internal static bool TryParse(string name, out SpectrumPaletteKind kind)
    {
        // Retired names are checked first because they also parse as enum members; without this
        // they would resolve to the experimental kinds instead of InstrumentBlue.
        if (IsRetiredGreyBlue(name))
        {
            kind = SpectrumPaletteKind.InstrumentBlue;
            return true;
        }
        // IsDefined rejects numeric strings such as "42", which Enum.TryParse accepts for any
        // integer.
        return Enum.TryParse(name, ignoreCase: true, out kind) && Enum.IsDefined(kind);
    }

    /// <summary>
    /// One palette's endpoint overrides on disk, as hex rather than float triples, so the file
    /// stays readable. Parsing goes through <see cref="SpectrumPalette.TryParseHex"/>.
    /// </summary>
    public sealed record EndpointOverride(string ADark, string ALight, string BDark, string BLight)
    {
        /// <summary>
        /// Four hex strings in the order ADark, ALight, BDark, BLight; ToEndpoints reads them back
        /// in the same order.
        /// </summary>
        public static EndpointOverride From(PaletteEndpoints e) => new(
            SpectrumPalette.ToHex(e.ADark), SpectrumPalette.ToHex(e.ALight),
            SpectrumPalette.ToHex(e.BDark), SpectrumPalette.ToHex(e.BLight));

        /// <summary>Null when any of the four is not a parseable colour, which sends the caller
        /// back to the palette's own defaults rather than a half-decoded one.</summary>
        public PaletteEndpoints? ToEndpoints() =>
            SpectrumPalette.TryParseHex(ADark, out var a)
            && SpectrumPalette.TryParseHex(ALight, out var b)
            && SpectrumPalette.TryParseHex(BDark, out var c)
            && SpectrumPalette.TryParseHex(BLight, out var d)
                ? new PaletteEndpoints(a, b, c, d) : null;
    }

    /// <summary>
    /// The display tuning on disk.
    /// </summary>
    public sealed record WaterfallOverride(float Floor, float BlackWidth);

    /// <summary>
    /// What lands on disk. <c>WhenWritingNull</c> applies to the dictionary as a whole, so a
    /// palette with no overrides simply omits the key.
    /// </summary>
    sealed record Preferences(
        string Palette,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        Dictionary<string, EndpointOverride>? Overrides = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        WaterfallOverride? Waterfall = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        string? Experimental = null);

    /// <summary>
    /// Reads the persisted choice back: the stored experimental kind, else the catalogued palette,
    /// with the endpoint overrides and the tuning. A missing or bad file gives Blue and the
    /// defaults; an unknown name reads as Blue and an override that doesn't parse is dropped.
    /// Rebuilds the LUT once and does not save.
    /// </summary>
    public static void Load()
    {
        Preferences? prefs = null;
        try
        {
            prefs = JsonSerializer.Deserialize<Preferences>(File.ReadAllText(SettingsPath));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
        }

        lock (_gate)
        {
            _overrides.Clear();
            foreach (var (name, stored) in prefs?.Overrides ?? new())
            {
                if (TryParse(name, out var kind) && stored?.ToEndpoints() is { } endpoints)
                {
                    _overrides[kind] = endpoints;
                }
            }
            _tuning = prefs?.Waterfall is { } w ? new WaterfallTuning(w.Floor, w.BlackWidth).Clamp() : WaterfallTuning.Default;
        }

        _basePalette = Parse(prefs?.Palette ?? "Blue").ToString();
        _kind = Parse(prefs?.Experimental ?? _basePalette);
        Rebuild();
    }

    public static void Save()
    {
        try
        {
            // A snapshot is taken under the gate, and serialising and file I/O happen after the
            // lock is released.
            Dictionary<string, EndpointOverride>? overrides;
            WaterfallTuning tuning;
            lock (_gate)
            {
                // Empty serialises through the same null path the property omits, so a file
                // with nothing to say does not gain an "overrides": {} line.
                overrides = _overrides.Count == 0
                    ? null
                    : _overrides.ToDictionary(p => p.Key.ToString(), p => EndpointOverride.From(p.Value));
                tuning = _tuning;
            }

            // Read from the volatile _kind outside the gate, so it may be the value set just
            // before a concurrent change.
            string? experimental = null;
            if (IsExperimental(_kind))
            {
                experimental = _kind.ToString();
            }

            // Palette stays at its last catalogued choice; an experimental kind is written
            // in its own field.
            var prefs = new Preferences(_basePalette, overrides,
                tuning.IsDefault ? null : new WaterfallOverride(tuning.Floor, tuning.BlackWidth),
                experimental);

            // Creates the FT710Remote folder on first save; this does nothing if the folder
            // already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            // The write is best-effort: I/O and access failures are swallowed and the in-memory
            // settings still apply.
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(prefs));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Holds the last catalogued kind by name; experimental kinds never overwrite it.
    /// </summary>
    static string _basePalette = "Blue";
}
