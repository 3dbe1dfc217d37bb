using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using FT710Remote.Radio;

namespace FT710Remote.Cat;

/// <summary>
/// An in-process <see cref="ITransport"/> that impersonates the FT-710: it parses the CAT commands
/// this application sends and answers with plausible, internally-consistent replies, wiggling the
/// S-meter and holding VFOs, keyer values etc. Pure simulation — no serial, no network.
/// </summary>
public sealed class MockTransport : ITransport, IInstrumentedCatTransport
{
    private bool _open;

    /// <summary>Test hook: artificial latency added to each Command() — lets the UI/queue tests feel realistic.</summary>
    public int CommandDelayMs { get; set; }

    /// <summary>The last CW playback the app asked the (simulated) radio to start: "<c>STOP:n</c>", "<c>PLAY:n:m</c>", or null — for tests.</summary>
    public string? LastCwPlayback { get; private set; }

    /// <summary>Test hook: when false, a "6" write to EX010113 is ignored.</summary>
    public bool AllowWideTxBpf { get; set; }

    /// <summary>Test hook: what the processor-level (PL) read reports; null = the stored level.</summary>
    public int? ProcLevelReadOverride { get; set; }

    /// <summary>Test hook: when set, a "PR0" write also rewrites the stored PL level to this value.
    /// Null = the level stays put.</summary>
    public int? ProcessorSwitchReloadsLevelTo { get; set; }

    /// <summary>Test hook: the simulator's stored transmit-filter setting (EX010113).</summary>
    public int StoredTxBpf
    {
        get => _txBpf;
        set => _txBpf = value;
    }

    /// <summary>Test hook: seed what the radio holds under a mode's own filter slots.</summary>
    public void SetModeFilter(string modeCode, int shIndex) => _modeFilter[modeCode] = shIndex;

    /// <summary>Test hook: when set, "MD0" writes are ignored — simulates a radio that refuses mode sets.</summary>
    public bool IgnoreModeWrites { get; set; }

    /// <summary>Timing stamp captured when the last command was received.</summary>
    public CatTimingStamp? LastWriteStamp { get; private set; }

    public CatTimingStamp? LastReplyStamp { get; private set; }

    /// <summary>Test hook: the simulator's EX030102 register.</summary>
    public int RfSqlVr { get; set; }

    /// <summary>Test hook: one USB-mod gain register's stored value.</summary>
    public int UsbModGain(string address) => _usbModGain[address];

    /// <summary>Test hook: one TX-EQ register's stored value (EX030302..EX030319).</summary>
    public int TxEqRegister(string address) => _txEqRegisters[address];

    /// <summary>Test hook: seed / reset a TX-EQ band register's stored value.</summary>
    public void SetTxEqRegister(string address, int value) => _txEqRegisters[address] = value;

    /// <summary>Test hook: when set, reads of the TX-EQ registers get no reply; a write still stores.</summary>
    public bool DropTxEqReads { get; set; }

    /// <summary>Test hook: when set, writes to the TX-EQ registers are dropped without being stored.</summary>
    public bool IgnoreTxEqWrites { get; set; }

    /// <summary>Test hook: when set, reads of the USB-mod gain registers get no reply.</summary>
    public bool DropUsbModGainReads { get; set; }

    /// <summary>Test hook: seed / reset one USB-mod gain register's stored value.</summary>
    public void SetStoredUsbModGain(string address, int value) => _usbModGain[address] = value;

    /// <summary>Test hook: one per-mode mod-input source register's stored value.</summary>
    public int ModSource(string address) => _modSource[address];

    /// <summary>Test hook: seed / reset one per-mode mod-input source register's stored value.</summary>
    public void SetStoredModSource(string address, int value) => _modSource[address] = value;

    /// <summary>Test hook: the front-panel mode (MD) slot this session starts on.</summary>
    public void SetFrontPanelMode(string modeCode)
    {
        _mode = modeCode;
        // This keeps the per-VFO array in step, so a later MD read or SV swap reports the seeded
        // mode.
        if (_vfoModes is not null) _vfoModes[_selectedVfo] = modeCode;
    }

    /// <summary>Test hook: give each VFO its own remembered mode; the current mode follows the selected VFO.</summary>
    public void UsePerVfoModes(string vfoA, string vfoB)
    {
        string[] modes = [vfoA, vfoB];
        // The current mode is taken from the selected VFO before the array is installed. Both stay
        // consistent whichever VFO is active.
        _mode = modes[_selectedVfo];
        _vfoModes = modes;
    }

    /// <summary>Test hook: when set, the PC-keying read (EX020115) gets no reply.</summary>
    public bool DropPcKeyingReads { get; set; }

    /// <summary>Every command received, in order (without line terminators) — for test assertions.</summary>
    public ConcurrentQueue<string> CommandLog { get; } = new();

    /// <summary>Timestamped CW key transitions received by the simulated radio — used to prove paddle timing, not
    /// merely that the new keydown frame eventually arrived.</summary>
    public ConcurrentQueue<(DateTimeOffset At, bool Down)> CwKeyEvents { get; } = new();

    public bool IsOpen => _open;

    /// <summary>True: the simulated FT-710 supports direct CW keying.</summary>
    public bool SupportsCwKeying => true;

    public void Open() => _open = true;
    public void Close() => _open = false;
    public void Dispose() => Close();

    public void SetCwKey(bool down)
    {
        if (!_open) throw new InvalidOperationException("mock transport not open");
        // The time is stamped on receipt, so tests can measure the gap between key transitions and
        // not only their order.
        CwKeyEvents.Enqueue((DateTimeOffset.UtcNow, down));
        CommandLog.Enqueue(down ? "CW-KEY-DOWN" : "CW-KEY-UP");
    }

    // state
    private int _tx, _tuner, _tunerType, _cwSpot, _cwFullBreakIn, _txBpf;
    /// <summary>
    /// Index 17 is within the 0..23 range that SH writes accept.
    /// </summary>
    private int _receiveWidth = 17;   // SH width used when the mode has no filter slot of its own
    private readonly Dictionary<string, int> _modeFilter = new();   // per-mode filter width memory
    private int _receiveShift;
    private int _selectedVfo;   // 0 = VFO A, 1 = VFO B
    private int _split;         // 0 = off
    private string[]? _vfoModes;  // per-VFO remembered mode (test hook); null = one shared _mode

    private readonly Dictionary<string, long> _state = new()
    {
        ["FA"] = 14_195_000, ["FB"] = 14_210_000, ["AG0"] = 140, ["RG0"] = 200, ["SQ0"] = 12, ["MG"] = 50, ["PC"] = 50,
        ["PL"] = 12, ["AO"] = 30, ["ML0"] = 20, ["NL0"] = 5, ["RL0"] = 12,
        ["NB0"] = 0, ["NR0"] = 0, ["PR0"] = 0, ["PR1"] = 0, ["PA0"] = 1, ["RA0"] = 0,
        ["VX"] = 0, ["VG"] = 50, ["VD"] = 10, ["AV"] = 50, ["GT0"] = 2, ["PS"] = 1, ["BC0"] = 0,
        ["BP00"] = 0, ["BP01"] = 150, ["CO00"] = 0, ["CO01"] = 1500, ["KR"] = 1, ["KS"] = 20, ["KP"] = 30,
        ["BI"] = 1, ["SD"] = 4, ["EX020201"] = 3,   // auto power-off timer
    };
    private string _mode = "2";       // shared front-panel mode, used when _vfoModes is null
    private readonly int[] _clarOffset = new int[2];                  // Hz, per VFO
    private readonly bool[] _clarRx = new bool[2], _clarTx = new bool[2];
    private readonly Dictionary<string, int> _modSource = new()
    {                                                              // per-mode mod-input source codes
        ["EX010114"] = 0,
        ["EX010214"] = 0,
        ["EX010313"] = 0,
        ["EX010414"] = 0,
    };
    private readonly Dictionary<string, int> _usbModGain = new()
    {                                                              // USB-mod gains (raw radio scale)
        ["EX010115"] = 50,
        ["EX010215"] = 50,
        ["EX010314"] = 50,
        ["EX010415"] = 50,
    };
    /// <summary>
    /// Keys run EX030302..EX030319. Every register whose (n-2)%3 is 2 (04, 07, …, 19) starts at 5,
    /// and the rest start at 0.
    /// </summary>
    private readonly Dictionary<string, int> _txEqRegisters = Enumerable.Range(2, 18).ToDictionary(
        item => $"EX0303{item:D2}",
        item => (item - 2) % 3 == 2 ? 5 : 0);   // EX030302..EX030319: 18 TX-EQ registers
    private readonly Stopwatch _t = Stopwatch.StartNew();
    private readonly Random _rng = new();

    /// <summary>The simulator's PC-keying value, read straight by the test.</summary>
    public int PcKeying { get; set; } = 2;

    private readonly Dictionary<int, string> _cwMemory = new();

    /// <summary>Memory channels the simulated radio holds: number → (MR reply text, MT tag); channels
    /// not listed answer "?;".</summary>
    public Dictionary<int, (string Display, string Tag)> MemoryChannels { get; } = new();

    /// <summary>Menu-framework values the simulated radio holds, keyed by the six-digit menu address: "EXgggmmm;"
    /// reads answer this (or the catalog default), "EXgggmmm…;" writes store it back. Seed text is sent verbatim.</summary>
    public Dictionary<string, string> MenuValues { get; } = new(StringComparer.Ordinal);

    // band-scope settings per band (SS) and scope edge frequencies (FD)
    private readonly int[] _scopeSettings = new int[7];
    private readonly long[] _scopeEdges = [14_195_000, 14_145_000, 14_145_000];

    public MockTransport(string radioId = "0800") { _id = radioId; }
    private readonly string _id;

    public string Command(string cmd, bool expectReply = true, int timeoutMs = 600)
    {
        if (!_open) throw new InvalidOperationException("mock transport not open");
        // The delay comes before logging and stamping, so LastWriteStamp marks the moment the
        // command is processed, not when it was sent.
        if (CommandDelayMs > 0) Thread.Sleep(CommandDelayMs);
        if (!cmd.EndsWith(';')) cmd += ";";
        LastWriteStamp = CatTimingStamp.Capture();
        // The reply stamp is cleared on every command, so a stale value is never paired with a
        // newer write.
        LastReplyStamp = null;
        CommandLog.Enqueue(cmd);
        var body = cmd[..^1];
        // The command code is upper-cased for matching, while the body keeps its case for value
        // parsing.
        var code = body.Length >= 2 ? body[..2].ToUpperInvariant() : body;

        // A body counts as a read when it is at most three characters and any third character is
        // '0'. So "FA" and "MD0" are reads, while "MD02" or "FA014195000" are writes.
        static bool IsRead(string c) => c.Length <= 3 && (c.Length <= 2 || c[2] == '0');

        switch (code)
        {
            // ---- identity / polling ----
            case "ID": return "ID" + _id + ";";

            case "TX": // transmit: TX0; receive, TX1/TX2; transmit
                if (body == "TX")
                    return $"TX{_tx};";
                if (body != "TX")
                    _tx = body.Length > 2 && int.TryParse(body[2..], out var txValue) ? txValue : 0;
                return null;

            case "SM": // S-meter: slow sine wobble plus noise, clamped to 0..255
                double power = 90, depth = 60, rate = 0.5, phase = 0.5;
                var smSeconds = _t.Elapsed.TotalSeconds;
                // The sine term spans 90..150 and the noise adds -8..8, so raw values fall in
                // 82..158. The clamp only matters if the constants change.
                var meterValue = power + depth * (phase + rate * Math.Sin(smSeconds * 1.7)) + _rng.Next(-8, 9);
                return $"SM0{Math.Clamp((int)meterValue, 0, 255):D3};";

            // ---- antenna tuner ----
            case "AC":
                if (body == "AC") return $"AC00{_tuner};";
                // Only the settings 0, 1 and 3 are stored. Any other AC write is ignored silently.
                if (body is "AC000" or "AC001" or "AC003") _tuner = body[4] - '0';
                return null;

            // ---- VFOs / mode / filters / VFO system ----
            case "IF":
                // The IF reply puts VFO A's nine-digit frequency, then its clarifier block, then
                // the shared mode. OI does the same for VFO B.
                return $"IF001{_state["FA"]:D9}{ClarInfo(0)}{_mode}00000;";
            case "OI":
                return $"OI001{_state["FB"]:D9}{ClarInfo(1)}{_mode}00000;";
            case "FA": case "FB":
                if (IsRead(body)) return $"{code}{_state[code]:D9};";
                _state[code] = long.Parse(body[2..]);
                return null;
            case "CF": // clarifier (RX/TX) on/off + offset, per selected VFO
                // Only the ten-character form "CF0…" is accepted. body[4] chooses between the
                // on/off flags ('0') and the offset ('1'), and any other value is ignored.
                if (body.Length != 10 || body[2] != '0') return null;
                if (body[4] == '0') { _clarRx[_selectedVfo] = body[5] == '1'; _clarTx[_selectedVfo] = body[6] == '1'; }
                else if (body[4] == '1' && int.TryParse(body.Substring(6, 4), out var cfHz))
                    _clarOffset[_selectedVfo] = body[5] == '-' ? -cfHz : cfHz;
                return null;
            case "MD":
                // With per-VFO modes the read reports the selected VFO's mode. Otherwise it
                // reports the one shared mode.
                if (IsRead(body)) return "MD0" + (_vfoModes?[_selectedVfo] ?? _mode) + ";";
                if (IgnoreModeWrites) return null;
                _mode = body[3..];
                if (_vfoModes is not null) _vfoModes[_selectedVfo] = _mode;
                // A mode write also moves the selected VFO's frequency up by 1250 Hz (for example
                // 14_195_000 becomes 14_196_250). Tests can use this to see that a mode set really
                // landed.
                _state[_selectedVfo == 1 ? "FB" : "FA"] += 1250;
                return null;
            case "VS":
                // While transmitting with split on, VS reports the other VFO, the one actually
                // keyed. Otherwise it reports the selected VFO.
                if (body == "VS") return $"VS{((_tx != 0 && _split != 0) ? 1 - _selectedVfo : _selectedVfo)};";
                _selectedVfo = body.Length > 2 && body[2] == '1' ? 1 : 0;
                return null;
            case "FT": // transmit VFO: read only
                return body == "FT" ? $"FT{((_split != 0) ? 1 - _selectedVfo : _selectedVfo)};" : null;
            case "ST": // split: ST0 off, ST1 on
                if (body == "ST") return $"ST{_split};";
                _split = body.Length > 2 && body[2] == '1' ? 1 : 0;
                return null;
            // Swapping VFOs also swaps in that VFO's remembered mode. When per-VFO modes are off,
            // the shared mode is kept.
            case "SV": _selectedVfo = 1 - _selectedVfo; _mode = _vfoModes?[_selectedVfo] ?? _mode; return null;
            case "AB": _state["FB"] = _state["FA"]; return null;
            case "SH": // RX filter width — the current mode's own slot if it has one, else the shared width
                if (body == "SH0")
                    return $"SH00{(_modeFilter.TryGetValue(_mode, out var shReply) ? shReply : _receiveWidth):D2};";
                if (body.Length == 6 && int.TryParse(body[4..], out var sw) && sw is >= 0 and <= 23)
                {
                    // A width goes to the mode's own slot only if one was seeded through
                    // SetModeFilter. Otherwise it changes the shared width.
                    if (_modeFilter.ContainsKey(_mode)) _modeFilter[_mode] = sw; else _receiveWidth = sw;
                }
                return null;
            case "IS": // filter shift, ±Hz (up to 1200)
                if (body == "IS0") return $"IS00{(_receiveShift < 0 ? "-" : "+")}{Math.Abs(_receiveShift):D4};";
                // The nine-character form carries a signed four-digit value, for example
                // "IS00+0500". Anything beyond ±1200 is dropped.
                if (body.Length == 9 && int.TryParse(body[4..], out var isHz) && Math.Abs(isHz) <= 1200) _receiveShift = isHz;
                return null;

            // ---- band scope (SS settings per band, FD edges) ----
            case "SS":
                if (body.Length >= 4 && int.TryParse(body.AsSpan(3, 1), out var bandId) && bandId < 7)
                {
                    // The setting is answered as one hex digit, so values up to 15 fit the reply,
                    // for example "SS03A0000;".
                    if (body.Length == 4) return $"SS0{bandId}{_scopeSettings[bandId]:X}0000;";
                    // Writes take only the single hex digit at position 4, and any further
                    // characters are ignored.
                    if (body.Length >= 5 && int.TryParse(body.AsSpan(4, 1), System.Globalization.NumberStyles.HexNumber, null, out var mode))
                        _scopeSettings[bandId] = mode;
                    return null;
                }
                break;
            case "FD":
                if (body.Length >= 5 && int.TryParse(body.AsSpan(4, 1), out var edge) && edge < 3)
                {
                    if (body.Length == 5) return $"FD00{edge}{_scopeEdges[edge]:D9};";
                    // An unparsable frequency leaves the stored edge unchanged, and no reply is
                    // sent either way.
                    if (long.TryParse(body[5..], out var hz)) _scopeEdges[edge] = hz;
                    return null;
                }
                break;

            // ---- CW keyer memory playback / contents ----
            case "KY": // KY{0|1}{0-5}: 0 stops, 1-5 plays that memory
                // Playback 0 means stop, so "KY10" records "STOP:1" and "KY13" records "PLAY:1:3".
                if (body.Length == 4 && body[2] is '0' or '1' && body[3] is >= '0' and <= '5')
                    LastCwPlayback = body[3] != '0' ? $"PLAY:{body[2]}:{body[3]}" : $"STOP:{body[2]}";
                return null;
            case "KM": // keyer memory text, slots 1-5
                if (body.Length >= 3 && body[2] is >= '1' and <= '5')
                {
                    var memorySlot = body[2] - '0';
                    // An empty slot answers with no text, for example "KM2;".
                    if (body.Length == 3) return $"KM{memorySlot}{_cwMemory.GetValueOrDefault(memorySlot, "")};";
                    _cwMemory[memorySlot] = body[3..];
                }
                return null;

            // ---- memory channels ----
            case "MR": case "MT":
                if (body.Length == 5 && int.TryParse(body.AsSpan(2, 3), out var chan))
                {
                    // Channels that are not seeded answer "?;", as does a malformed MR/MT body.
                    if (!MemoryChannels.TryGetValue(chan, out var memory)) return "?;";
                    return code == "MR"
                        ? $"MR{chan:000}{memory.Display};"
                        : $"MT{chan:000}0{memory.Tag,-12};";
                }
                return "?;";
            case "KR": case "BI":
                if (body.Length == 2) return $"{code}{_state[code]};";
                if (body.Length == 3 && (body[2] == '0' || body[2] == '1')) _state[code] = body[2] - '0';
                return null;
            case "KS": if (body.Length == 2) return $"KS{_state[code]:D3};"; if (int.TryParse(body[2..], out var ks)) _state[code] = ks; return null;
            case "KP": if (body.Length == 2) return $"KP{_state[code]:D2};"; if (int.TryParse(body[2..], out var kp)) _state[code] = kp; return null;
            case "SD": if (body.Length == 2) return $"SD{_state[code]:D2};"; if (int.TryParse(body[2..], out var sd)) _state[code] = sd; return null;
            case "CS": // CW spot tone on/off
                if (body.Length == 2) return $"CS{_cwSpot};";
                if (body.Length >= 3 && (body[2] == '0' || body[2] == '1')) _cwSpot = body[2] - '0';
                return null;
            case "ZI": // accepted, no reply
                return null;
            case "PS": // power switch: PS read, PS0/PS1 set
                if (body == "PS") return $"PS{_state["PS"]};";
                if (body == "PS0" || body == "PS1") _state["PS"] = body[2] - '0';
                return null;
            case "EX": // extended menu
                if (body.StartsWith("EX020115")) // PC keying: EX020115 query; EX020115n set, n 0-3
                {
                    if (DropPcKeyingReads && body.Length == 8) return null;
                    if (body.Length == 8) return $"EX020115{PcKeying};";
                    if (body.Length == 9 && body[8] is >= '0' and <= '3') PcKeying = body[8] - '0';
                    return null;
                }
                if (body.StartsWith("EX020116")) // full break-in: EX020116 query; EX020116n set 0/1
                {
                    if (body.Length == 8) return $"EX020116{_cwFullBreakIn};";
                    if (body.Length >= 9 && (body[8] == '0' || body[8] == '1')) _cwFullBreakIn = body[8] - '0';
                    return null;
                }
                if (body.StartsWith("EX020201")) // auto power-off timer — query / set 0-5
                {
                    if (body.Length == 8) return $"EX020201{_state["EX020201"]};";
                    if (body.Length == 9 && body[8] is >= '0' and <= '5') _state["EX020201"] = body[8] - '0';
                    return null;
                }
                if (body.StartsWith("EX030102", StringComparison.Ordinal)) // RF/SQL register, 0-2
                {
                    if (body == "EX030102") return $"EX030102{RfSqlVr};";
                    if (body.Length == 9 && body[8] is >= '0' and <= '2')
                        RfSqlVr = body[8] - '0';
                    return null;
                }
                if (body.StartsWith("EX030104", StringComparison.Ordinal)) // tuner type, 0-3
                {
                    if (body == "EX030104") return $"EX030104{_tunerType};";
                    if (body.Length == 9 && body[8] is >= '0' and <= '3')
                    { _tunerType = body[8] - '0'; return null; }
                    return null;
                }
                // The specific EX handlers above must run before the catalog fallback, otherwise
                // these addresses would answer from MenuValues instead of their own state.
                if (body.Length >= 8 && _modSource.ContainsKey(body[..8])) // per-mode mod-input source
                {
                    if (body.Length == 8) return $"{body}{_modSource[body]};";
                    if (body.Length == 9 && body[8] is >= '0' and <= '3') _modSource[body[..8]] = body[8] - '0';
                    return null;
                }
                if (body.Length >= 8 && _usbModGain.ContainsKey(body[..8])) // USB-mod gains, 0-100
                {
                    // When DropUsbModGainReads is set, reads go unanswered, but a write in the
                    // range 0..100 is still stored.
                    if (body.Length == 8) return DropUsbModGainReads ? null : $"{body}{_usbModGain[body]:D3};";
                    if (body.Length == 11 && int.TryParse(body[8..], out var mg) && mg is >= 0 and <= 100) _usbModGain[body[..8]] = mg;
                    return null;
                }
                if (body.Length >= 8 && _txEqRegisters.ContainsKey(body[..8])) // TX-EQ registers
                {
                    var address = body[..8];
                    // Registers 03, 06, …, 18 answer with an explicit sign, for example
                    // "EX030303-05". The others answer as two plain digits.
                    var signed = (int.Parse(address[6..]) - 2) % 3 == 1;   // every third register reads back signed
                    if (body.Length == 8)
                    {
                        if (DropTxEqReads) return null;
                        var stored = _txEqRegisters[address];
                        return signed ? $"{address}{(stored < 0 ? "-" : "+")}{Math.Abs(stored):D2};" : $"{address}{stored:D2};";
                    }
                    // The stored value is whatever parses, with no range check. A sign such as
                    // "+05" or "-05" is accepted by int.TryParse.
                    if (!IgnoreTxEqWrites && int.TryParse(body[8..], out var eq))
                        _txEqRegisters[address] = eq;
                    return null;
                }
                if (body.StartsWith("EX010113", StringComparison.Ordinal)) // TX BPF: 0-4, or 6 when AllowWideTxBpf
                {
                    if (body == "EX010113") return $"EX010113{_txBpf};";
                    // The wide filter is stored as 6 ('6' - '0'), so it reads back as "EX0101136".
                    if (body.Length == 9 && (body[8] is >= '0' and <= '4' || (AllowWideTxBpf && body[8] == '6'))) _txBpf = body[8] - '0';
                    return null;
                }
                if (body.Length >= 8) // any other address known to the menu catalog
                {
                    var entry = RadioMenuCatalog.Find(body.Substring(2, 6));
                    if (entry is not null)
                    {
                        var address = body.Substring(2, 6);
                        if (body.Length > 8) { MenuValues[address] = body[8..]; return null; }   // write: stored, no reply
                        // Until a test seeds them into MenuValues, these three addresses stay
                        // silent on a read. Writes to them are still stored.
                        if (!MenuValues.ContainsKey(address) && address is "030126" or "030301" or "030405") return null;
                        // If nothing is seeded, the default comes from the catalog entry: the
                        // first option of a combo, or the minimum zero-padded to Digits (Min 0
                        // with Digits 3 gives "000"). Any other kind gives an empty value.
                        var seed = MenuValues.TryGetValue(address, out var v) ? v
                            : entry.Kind == RadioMenuKind.Choice ? entry.Options[0].Raw
                            : entry.Kind == RadioMenuKind.Number ? entry.Min.ToString(new string('0', entry.Digits))
                            : "";
                        return $"EX{address}{seed};";
                    }
                }
                break;
        }

        // multi-digit settings: a read answers with a fixed width, a write stores the value
        foreach (var k in new[] { "BC0", "BP00", "BP01", "CO00", "CO01", "VX", "VG", "VD", "AV" })
        {
            // A read must equal the key exactly. A write starts with the key and carries the value
            // after it, for example "CO011500".
            if (body.StartsWith(k[..2], StringComparison.Ordinal) && (body == k || body.StartsWith(k, StringComparison.Ordinal)))
            {
                if (body == k)
                    // BC0 and VX one digit; CO00/CO01 and VD four digits; the rest three.
                    return k + _state[k].ToString(new string('0', k is "BC0" or "VX" ? 1 : k.StartsWith("CO") || k == "VD" ? 4 : 3)) + ";";
                if (long.TryParse(body[k.Length..], out var v)) _state[k] = v;
                return null;
            }
        }
        // The three-character key is tried before the two-character one, so "AG0…" matches "AG0"
        // rather than some two-letter key.
        foreach (var k in new[] { body.Length >= 3 ? body[..3] : body, body[..2] })
        {
            if (_state.ContainsKey(k))
            {
                // Any body no longer than the key is also treated as a read, so "PC" answers even
                // though it fails IsRead's third-character rule. The generic width is three
                // digits, for example "PC050;".
                if (IsRead(body) || body.Length <= k.Length) return k == "PL" && ProcLevelReadOverride is { } lag ? $"PL{lag:D3};" : $"{k}{_state[k]:D3};";
                if (long.TryParse(body[k.Length..], out var v)) _state[k] = v;
                // This runs after the write is stored, so a PR0 write can overwrite the PL level
                // in the same call.
                if (k == "PR0" && ProcessorSwitchReloadsLevelTo is { } reload) _state["PL"] = reload;
                return null;
            }
        }
        return null;
    }

    /// <summary>
    /// The block is the sign, four offset digits, then the RX and TX clarifier flags, for example
    /// "+0000" followed by "10" when only RX is on.
    /// </summary>
    private string ClarInfo(int vfo) => $"{(_clarOffset[vfo] < 0 ? '-' : '+')}{Math.Abs(_clarOffset[vfo]):D4}{(_clarRx[vfo] ? 1 : 0)}{(_clarTx[vfo] ? 1 : 0)}";
}
