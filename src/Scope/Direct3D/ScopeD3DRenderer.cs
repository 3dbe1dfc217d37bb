/*
 * Draws the radio scope panel with Direct3D 11. Each Render call copies new rows from the history
 * buffer into a 2048-row ring texture and updates a smoothed trace and a decaying peak trace. It
 * fills per-frame constant vectors, then draws either one full-screen triangle with the main pixel
 * shader or, when layered mode is on and its shaders build, a ping-pong chain of energy, bloom and
 * composite passes. Direct2D then draws the axis strip, split tags, callout, DX spot plates and
 * hover readout onto the same back buffer before the frame is presented. Shaders compile once per
 * process and are cached on disk by source hash.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using System.Windows.Media;
using FT710Remote.Themes;
using Vortice;
using Vortice.Direct2D1;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DirectWrite;
using Vortice.DXGI;
using Vortice.Mathematics;
using FeatureLevel = Vortice.Direct3D.FeatureLevel;

namespace FT710Remote.Scope.Direct3D;

/// <summary>
/// Nothing in the class locks: every scratch array and state field is reused by each Render call,
/// and Render must run after construction has built the device, swap chain and text context.
/// </summary>
public sealed class ScopeD3DRenderer : IDisposable
{
    /// <summary>
    /// Depth of the history ring. Sequence s lives in slot (s - 1) % 2048, so sequence 1 is slot 0
    /// and sequence 2049 reuses slot 0.
    /// </summary>
    private const int HistoryRows = 2048;
    /// <summary>
    /// Everything created through Keep, disposed newest first by Dispose. A resource replaced early
    /// (a text format or brush) must be removed from this list before it is disposed, so it is not
    /// disposed a second time.
    /// </summary>
    private readonly List<IDisposable> _resources = new();
    private ID3D11Device _device = null!;
    private ID3D11DeviceContext _context = null!;
    private IDXGISwapChain1 _swap = null!;
    private ID3D11RenderTargetView _target = null!;
    /// <summary>
    /// _history holds the raw rows, _interpolatedHistory the midpoint of each row and its
    /// predecessor, _metadata three float4 texels per row, _spectrum the smoothed and peak pair per
    /// bin, and _coverageFallback one float4 per bin from the coverage fill.
    /// </summary>
    private ID3D11Texture2D _history = null!, _interpolatedHistory = null!, _metadata = null!, _spectrum = null!, _coverageFallback = null!;
    private ID3D11VertexShader _vertex = null!;
    private ID3D11PixelShader _pixel = null!;
    private ID3D11Buffer _constants = null!;
    /// <summary>
    /// Ten shader-resource slots bound together. Slots 4 to 6 stay empty for the single-pass draw
    /// and are filled by the layered passes.
    /// </summary>
    private ID3D11ShaderResourceView[] _views = null!;
    private ID3D11Texture2D? _paletteLut;
    private ID3D11ShaderResourceView? _paletteLutView;
    private ID3D11SamplerState? _lutSampler;
    /// <summary>
    /// Starts at -1 so the first frame uploads the palette unless the setting reports that same
    /// version.
    /// </summary>
    private int _paletteLutVersion = -1;
    /// <summary>
    /// Scratch for the row being copied; after the copy loop it holds the newest row, which the
    /// solid anchor and the layered live floor read.
    /// </summary>
    private readonly float[] _row = new float[ScopeSignalProcessor.BinCount];
    private readonly float[] _previousHistoryRow = new float[ScopeSignalProcessor.BinCount];
    private readonly float[] _interpolatedRow = new float[ScopeSignalProcessor.BinCount];
    /// <summary>
    /// Metadata and sequence of the last row copied, used to decide whether the next row may be
    /// interpolated against it.
    /// </summary>
    private ScopeHistoryBuffer.Row _previousHistoryMetadata;
    private long _previousHistorySequence;
    /// <summary>
    /// Three texels written per history row: bin bounds, timestamp with percentiles, then more
    /// statistics and the interpolation flag.
    /// </summary>
    private readonly Vector4[] _rowMetadata = new Vector4[3];
    /// <summary>
    /// X is the exponentially smoothed level of each bin and Y its peak hold; both are uploaded
    /// together as one R32G32 texel.
    /// </summary>
    private readonly Vector2[] _trace = new Vector2[ScopeSignalProcessor.BinCount];
    private readonly float[] _coverageSamples = new float[ScopeSignalProcessor.BinCount];
    /// <summary>
    /// Per-bin inputs and output of the coverage fill; a NaN sample marks a bin with no coverage.
    /// </summary>
    private readonly ScopeCalibrationStatistics[] _coverageStatistics = new ScopeCalibrationStatistics[ScopeSignalProcessor.BinCount];
    private readonly float[] _coverageFade = new float[ScopeSignalProcessor.BinCount];
    private readonly Vector4[] _coverageUpload = new Vector4[ScopeSignalProcessor.BinCount];
    /// <summary>
    /// Fifteen float4 constants, 240 bytes, uploaded to constant buffer slot 0 each frame.
    /// </summary>
    private readonly Vector4[] _settings = new Vector4[15];

    /// <summary>Height of the frequency axis strip in device-independent pixels.</summary>
    internal const float AxisStripDip = 14f;
    // The spectrum/waterfall split, as a share of the panel height.
    private float _seam = 0.42f;
    /// <summary>
    /// One texel per visible history row (slot, left offset, span), rebuilt only when its cache
    /// keys change.
    /// </summary>
    private ID3D11Texture2D _visibleRows = null!;
    /// <summary>
    /// CPU copies of each slot's frequency window and timestamp, so the visible list can be rebuilt
    /// without reading the GPU.
    /// </summary>
    private readonly long[] _mapLeftHz = new long[HistoryRows];
    private readonly long[] _mapSpanHz = new long[HistoryRows];
    private readonly float[] _stamps = new float[HistoryRows];
    private readonly Vector4[] _visible = new Vector4[HistoryRows];
    private float _latestTime;
    /// <summary>
    /// Estimated interval between rows, updated from consecutive timestamps and kept within 0.02 to
    /// 0.5 seconds.
    /// </summary>
    private float _frameSeconds = 0.09f;
    /// <summary>
    /// Cache keys for the visible-row list: newest sequence, display window and whole second of the
    /// last rebuild.
    /// </summary>
    private long _visibleSequence = -1;
    private ScopeFrequencyTransform _visibleWindow;
    private int _visibleCount;
    private int _visibleSecond = -1;
    /// <summary>
    /// All shader times are seconds since construction, kept as float.
    /// </summary>
    private readonly DateTime _epoch = DateTime.UtcNow;
    /// <summary>
    /// Last history sequence consumed; the copy loop resumes one past it.
    /// </summary>
    private long _sequence;
    /// <summary>
    /// Frequency window and bin range of the newest row; a change marks the traces as remapped.
    /// </summary>
    private ScopeFrequencyTransform _traceMap;
    private int _first, _last;
    private uint _width, _height;
    /// <summary>
    /// Two energy and two bloom textures, swapped each layered frame so one is read while the other
    /// is written.
    /// </summary>
    private ID3D11Texture2D[] _layerEnergyTexture = new ID3D11Texture2D[2],
        _layerBloomTexture = new ID3D11Texture2D[2];
    private ID3D11RenderTargetView[] _layerEnergyTarget = new ID3D11RenderTargetView[2],
        _layerBloomTarget = new ID3D11RenderTargetView[2];
    private ID3D11ShaderResourceView[] _layerEnergyView = new ID3D11ShaderResourceView[2],
        _layerBloomView = new ID3D11ShaderResourceView[2];
    private ID3D11ShaderResourceView _layerTraceView = null!;
    private ID3D11PixelShader? _layerEnergyShader, _layerBloomShader, _layerCompositeShader;
    private ID3D11Buffer? _layerConstants;
    private ID3D11SamplerState? _layerSampler;
    private ID3D11Texture2D? _layerTraceTexture;
    /// <summary>
    /// Index of the energy texture written last frame; the next frame reads it and writes the
    /// other.
    /// </summary>
    private int _layerPing;
    private uint _layerWidth, _layerHeight, _layerBloomWidth, _layerBloomHeight;
    /// <summary>
    /// Two rows of 850 texels matching the layered trace texture: the first row carries the live
    /// trace, the second the transmit data and the mountain shape.
    /// </summary>
    private readonly Vector4[] _layerTrace = new Vector4[850 * 2];
    /// <summary>
    /// Transmit bins smoothed with a 60 ms time constant; cleared whenever no transmit frame is in
    /// use.
    /// </summary>
    private readonly float[] _txLive = new float[ScopeSignalProcessor.BinCount];
    private const float TxLiveSeconds = 0.060f;
    /// <summary>
    /// Per-bin spring position and velocity for the layered trace, plus the live floor used by the
    /// solid mode.
    /// </summary>
    private readonly float[] _layerSpring = new float[ScopeSignalProcessor.BinCount];
    private readonly float[] _layerVelocity = new float[ScopeSignalProcessor.BinCount];
    private readonly float[] _solidLive = new float[ScopeSignalProcessor.BinCount];
    // Solid-spectrum contrast stretch: each shape is stretched about the mean of its
    // neighbouring bins.
    private const float SolidPeakContrast = 0.35f;
    /// <summary>
    /// Time constants for the live floor: a single fall rate outside SOLID live-floor mode,
    /// separate rise and fall rates inside it.
    /// </summary>
    private const float SolidLiveSeconds = 0.21f;
    private const float LiveRiseSeconds = 0.045f;
    private const float LiveFallSeconds = 0.16f;
    // The solid floor anchors to a low percentile of the bins on screen and glides slowly
    // towards it; a large jump snaps it instead.
    private const float AnchorSeconds = 20f;
    private const float AnchorSnap = 0.12f;
    private const float AnchorScale = 0.45f;
    /// <summary>
    /// Floor, span and the display span the anchor was taken at; a change of display span forces a
    /// snap.
    /// </summary>
    private float _anchorFloor, _anchorSpan, _anchorLastNow;
    private bool _anchorReady;
    private long _anchorSpanHz;
    /// <summary>
    /// 256 buckets of bin levels in 0..1, reused by the percentile search each frame.
    /// </summary>
    private readonly int[] _anchorHistogram = new int[256];
    private const float MountainSeconds = 0.1f;
    private const float MountainWallShare = 0.5f;
    /// <summary>
    /// Blend of the transmit mountain, eased towards 1 while transmitting and towards 0 otherwise.
    /// </summary>
    private float _mountainMix;
    private readonly float[] _mountainGrass = new float[ScopeSignalProcessor.BinCount];
    private readonly float[] _mountainGrassTarget = new float[ScopeSignalProcessor.BinCount];
    /// <summary>
    /// Seeded, so the grass pattern repeats from run to run.
    /// </summary>
    private readonly Random _mountainRandom = new(710);
    /// <summary>
    /// The last transmit bins array, compared by reference to tell when a new frame has arrived.
    /// </summary>
    private object? _mountainFrame;
    private float _mountainRoll;
    private float _mountainWallLeft, _mountainWallRight;
    /// <summary>
    /// Nine float4 constants for constant buffer slot 1 of the layered passes.
    /// </summary>
    private readonly Vector4[] _layerSettings = new Vector4[9];
    private float _layerLastNow;
    /// <summary>
    /// _layerFailed is set once and never cleared, so a failure disables layered drawing for this
    /// renderer's lifetime.
    /// </summary>
    private bool _layerReady, _layerFailed, _layerActive, _layerSpringReset = true;
    private ScopeFrequencyTransform _layerWindow;
    // Lightning: the field flashes when the mean trace level suddenly rises above its
    // slowly tracking baseline by more than the threshold.
    private const float FlashThreshold = 0.015f;
    private const float FlashGain = 9f;
    private const float FlashDecaySeconds = 0.30f;
    private const float FlashBaselineTau = 1.2f;
    /// <summary>
    /// Envelope value sent to the shader, the slowly tracked baseline level, and the time of the
    /// last update.
    /// </summary>
    private float _flashEnvelope, _flashBaseline, _flashLastNow;
    /// <summary>
    /// A crash starts when 45% of the segment's bins jump by 8% of the level range in one row and
    /// is full at 70%.
    /// </summary>
    private const float CrashJump = 0.08f;
    private const float CrashFractionStart = 0.45f;
    private const float CrashFractionFull = 0.70f;
    private const float CrashCalmSeconds = 0.60f;
    private const float CrashPeakHoldOff = 0.30f;
    /// <summary>
    /// Crash strength that decays with a 0.6 s time constant; above 0.3 it keeps the peak trace in
    /// decay-only mode.
    /// </summary>
    private float _crashCalm;
    /// <summary>
    /// Smoothed transmit level, drive and the fraction by which the scope is blanked during
    /// transmit.
    /// </summary>
    private float _txFill, _txDrive, _txBlank;
    private bool _tracedTransmitting;
    private const float TxBlankSeconds = 0.035f;

    // ── Direct2D text layer ──────────────────────────────────────────────────────────────
    //
    // The axis strip, the callouts, the split tags and the DX spot labels render through
    // Direct2D onto the swap chain's back buffer. Render() runs every Direct2D
    // BeginDraw/EndDraw after all Direct3D draws and before Present.
    private ID2D1DeviceContext _textContext = null!;
    private ID2D1Bitmap1 _textTarget = null!;
    private IDWriteTextFormat _textFormat = null!;
    /// <summary>
    /// The brush colours below are only starting values; several are replaced when the accent or
    /// theme changes.
    /// </summary>
    private ID2D1SolidColorBrush _textBrush = null!;   // tick labels, a soft blue-grey
    private ID2D1SolidColorBrush _axisBrush = null!;   // the strip itself, the theme's own
    private ID2D1SolidColorBrush _calloutLineBrush = null!;
    private ID2D1SolidColorBrush _calloutPillBrush = null!;
    private ID2D1SolidColorBrush _calloutTextBrush = null!;
    private ID2D1SolidColorBrush _splitEdgeBrush = null!;
    private ID2D1SolidColorBrush _rxTagBrush = null!;
    private IDWriteTextFormat _calloutFormat = null!;
    /// <summary>
    /// Starts at 1 so the constructor's format serves a DPI scale of 1 without being rebuilt.
    /// </summary>
    private float _calloutDpi = 1f;
    /// <summary>
    /// Zero matches the transparent line brush made in the constructor; a different accent rebuilds
    /// it.
    /// </summary>
    private uint _calloutAccent;
    private IDWriteTextFormat _dxSpotFormat = null!;
    /// <summary>
    /// Eleven entries per array so index is the opacity level 1..10; index 0 is never filled.
    /// </summary>
    private readonly ID2D1SolidColorBrush[] _dxSpotAccentBrushes = new ID2D1SolidColorBrush[11];
    private readonly ID2D1SolidColorBrush[] _dxSpotTextBrushes = new ID2D1SolidColorBrush[11];
    private readonly ID2D1SolidColorBrush[] _dxSpotPlateBrushes = new ID2D1SolidColorBrush[11];
    /// <summary>
    /// Starts at a value no accent is expected to take; the check on entry 10 also forces the first
    /// build.
    /// </summary>
    private uint _dxSpotAccent = uint.MaxValue;
    private float _dxSpotDpi = -1f;
    private float _passbandLeftPx, _passbandRightPx;
    /// <summary>
    /// Zero until the first axis frame, so that frame always rebuilds the axis text format at the
    /// current DPI scale.
    /// </summary>
    private float _textDpi;
    private bool _textTsFont;
    private bool _dxSpotTsFont;

    /// <summary>
    /// Shared by all instances: one compile per key per process.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string,
        System.Lazy<ReadOnlyMemory<byte>>> _compiles = new();

    /// <summary>Top of the axis strip in device pixels: at the seam or at the bottom edge.</summary>
    private float AxisStripTop(ScopeRenderState state, float dpi)
    {
        // With the scale at the bottom, the strip's top is the height minus 14 DIP in pixels.
        if (!state.ScaleAtSeam) return _height - AxisStripDip * dpi;
        // At the seam the top is clamped so the whole strip stays inside the panel; with height
        // 600, seam 0.42 and scale 1.5 the top is 252 px and the strip is 21 px tall.
        return Math.Clamp(_seam * _height, 0f, Math.Max(0f, _height - AxisStripDip * dpi));
    }

    private static ReadOnlyMemory<byte> CompileCached(string source, string entry, string name, string profile)
    {
        // One compile per shader per process, keyed by a hash of the profile, entry point
        // and full source, so any shader edit forces a recompile.
        string source_hash = Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(profile + "|" + entry + "|" + source)));
        // Lazy keeps the compile to one run even if two threads add the same key; an exception
        // from the compile is cached by Lazy and rethrown to later callers of that key.
        return _compiles.GetOrAdd(entry + "-" + source_hash,
            (_) => new System.Lazy<ReadOnlyMemory<byte>>(
                () => CompileOrLoad(source, entry, name, profile, source_hash)))
            .Value;
    }

    /// <summary>
    /// On-disk compiler output: one .cso per entry point, named by the first 16 hex
    /// characters of the source hash.
    /// </summary>
    private static ReadOnlyMemory<byte> CompileOrLoad(string source, string entry, string name, string profile, string hash)
    {
        // A null path means no disk cache for this call: the shader is compiled and not written.
        string? path = null;
        try
        {
            string folder = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "FT710Remote", "ShaderCache");
            // The file name uses the first 16 hex characters of the full SHA-256 key, which is 64
            // characters.
            path = System.IO.Path.Combine(folder, entry + "-" + hash[..16] + ".cso");
            if (System.IO.File.Exists(path))
            {
                var cached = System.IO.File.ReadAllBytes(path);
                // An empty cache file is ignored and the shader compiled again.
                if (cached.Length > 0) return cached;
            }
            System.IO.Directory.CreateDirectory(folder);
        }
        catch { path = null; /* cache is an optimisation only */ }

        // Throws on an HLSL error; the constructor then disposes and rethrows, while EnsureLayered
        // marks the layered path as failed.
        var bytecode = Vortice.D3DCompiler.Compiler.Compile(source, entry, name, profile);
        if (path != null)
        {
            // A write failure is ignored; the next run simply compiles again.
            try { System.IO.File.WriteAllBytes(path, bytecode.ToArray()); }
            catch { /* ditto - a read-only profile just recompiles next run */ }
        }
        return bytecode;
    }

    /// <summary>
    /// Counts rebuilds of the visible-row list.
    /// </summary>
    public long HistoryLookupUploads { get; private set; }

    /// <summary>
    /// Counts frames presented by Render; PresentClear does not count.
    /// </summary>
    public long PresentedFrames { get; private set; }
    /// <summary>
    /// Delay from the newest row's timestamp to the moment it was copied, never negative.
    /// </summary>
    public double UploadLatencyMs { get; private set; }
    /// <summary>
    /// When set, each Render reads the back buffer back and passes width, height and the BGRA bytes
    /// before presenting.
    /// </summary>
    public Action<int, int, byte[]>? PixelObserver { get; set; }

    /// <summary>
    /// Registers the object for reverse-order disposal and returns it, so creation and ownership
    /// fit on one line.
    /// </summary>
    private T Keep<T>(T value) where T : IDisposable { _resources.Add(value); return value; }
    /// <summary>
    /// Text of the exception that disabled the layered path; null while that path has not failed.
    /// </summary>
    public string? LayeredError { get; private set; }

    /// <summary>
    /// Whether the SOLID mode's live floor and atmosphere follow the active spectrum
    /// palette instead of the fixed instrument blue.
    /// </summary>
    internal static bool SolidFollowsPalette(SpectrumPaletteKind kind) =>
        kind is SpectrumPaletteKind.Thermal
            or SpectrumPaletteKind.Volcanic
            or SpectrumPaletteKind.Forest
            or SpectrumPaletteKind.Metallic
            or SpectrumPaletteKind.GalaxyCool
            or SpectrumPaletteKind.GalaxyHot
            or SpectrumPaletteKind.InstrumentBlue;

    /// <summary>
    /// Order matters: the Direct2D context must exist before Resize makes the back-buffer bitmap,
    /// and the swap chain must exist before PresentClear shows a black frame ahead of the shader
    /// compile.
    /// </summary>
    public ScopeD3DRenderer(nint window, uint width, uint height)
    {
        try
        {
            // BGRA support is needed for Direct2D to share the device; only feature level 11_0 is
            // requested, and CheckError throws if it cannot be created.
            D3D11.D3D11CreateDevice(IntPtr.Zero, DriverType.Hardware, DeviceCreationFlags.BgraSupport,
                new[] { FeatureLevel.Level_11_0 }, out _device, out FeatureLevel _, out _context).CheckError();
            Keep(_device);
            Keep(_context);
            using var dxgiDevice = _device.QueryInterface<IDXGIDevice>();
            using var d2dFactory = D2D1.D2D1CreateFactory<ID2D1Factory1>(
                Vortice.Direct2D1.FactoryType.SingleThreaded, DebugLevel.None);
            // The Direct2D device is kept while the DXGI device and factory wrappers are released
            // when the constructor ends.
            var d2dDevice = Keep(d2dFactory.CreateDevice(dxgiDevice));
            _textContext = Keep(d2dDevice.CreateDeviceContext(DeviceContextOptions.None));
            using var writeFactory = DWrite.DWriteCreateFactory<IDWriteFactory>(Vortice.DirectWrite.FactoryType.Shared);
            _textFormat = Keep(writeFactory.CreateTextFormat("Consolas", null,
                Vortice.DirectWrite.FontWeight.Normal, Vortice.DirectWrite.FontStyle.Normal,
                FontStretch.Normal, 10f, "en-us"));
            _textBrush = Keep(_textContext.CreateSolidColorBrush(new Color4(0.45f, 0.58f, 0.62f, 1f)));
            _axisBrush = Keep(_textContext.CreateSolidColorBrush(new Color4(0.025f, 0.04f, 0.045f, 1f)));
            // Fully transparent until EnsureCalloutResources replaces it with the accent colour.
            _calloutLineBrush = Keep(_textContext.CreateSolidColorBrush(new Color4(0f, 0f, 0f, 0f)));
            _calloutAccent = 0;
            _calloutPillBrush = Keep(_textContext.CreateSolidColorBrush(new Color4(0.02f, 0.03f, 0.045f, 0.72f)));
            _calloutTextBrush = Keep(_textContext.CreateSolidColorBrush(new Color4(0.8f, 0.96f, 0.98f, 1f)));
            _rxTagBrush = Keep(_textContext.CreateSolidColorBrush(new Color4(0.06f, 0.55f, 0.6f, 0.92f)));
            _splitEdgeBrush = Keep(_textContext.CreateSolidColorBrush(new Color4(0.98f, 0.26f, 0.2f, 0.85f)));
            // Centred both ways so callout text sits in the middle of its pill.
            _calloutFormat = Keep(writeFactory.CreateTextFormat("Consolas", null,
                Vortice.DirectWrite.FontWeight.Normal, Vortice.DirectWrite.FontStyle.Normal,
                FontStretch.Normal, 10f, "en-us"));
            _calloutFormat.TextAlignment = Vortice.DirectWrite.TextAlignment.Center;
            _calloutFormat.ParagraphAlignment = Vortice.DirectWrite.ParagraphAlignment.Center;

            using var dxgiFactory = DXGI.CreateDXGIFactory1<IDXGIFactory2>();
            // Two flip-discard buffers in B8G8R8A8, the format the Direct2D bitmap in Resize
            // expects; a size of 0 is raised to 1.
            _swap = Keep(dxgiFactory.CreateSwapChainForHwnd(_device, window, new SwapChainDescription1
            {
                Width = Math.Max(1u, width),
                Height = Math.Max(1u, height),
                Format = Format.B8G8R8A8_UNorm,
                BufferCount = 2,
                BufferUsage = Usage.RenderTargetOutput,
                SampleDescription = new SampleDescription(1, 0),
                SwapEffect = SwapEffect.FlipDiscard
            }));
            // Creates the back-buffer render target and the Direct2D bitmap; the later Resize with
            // the same size returns at once.
            Resize(width, height);
            PresentClear();

            string source = LegacySource();
            // Both stages come from the same embedded source; a compile error here disposes
            // everything kept so far.
            _vertex = Keep(_device.CreateVertexShader(CompileCached(source, "VSMain", "ScopeShaders.hlsl", "vs_5_0").Span));
            _pixel = Keep(_device.CreatePixelShader(CompileCached(source, "PSMain", "ScopeShaders.hlsl", "ps_5_0").Span));
            // 15 float4 is 240 bytes, a multiple of 16 as constant buffers require.
            _constants = Keep(_device.CreateBuffer(new BufferDescription((uint)Marshal.SizeOf<Vector4>() * 15, BindFlags.ConstantBuffer)));
            // History textures are 2048 rows deep, one row per ring slot.
            _history = Texture(ScopeSignalProcessor.BinCount, HistoryRows, Format.R32_Float);
            _interpolatedHistory = Texture(ScopeSignalProcessor.BinCount, HistoryRows, Format.R32_Float);
            _metadata = Texture(3, HistoryRows, Format.R32G32B32A32_Float);
            _spectrum = Texture(ScopeSignalProcessor.BinCount, 1, Format.R32G32_Float);
            _visibleRows = Texture(HistoryRows, 1, Format.R32G32B32A32_Float);
            _coverageFallback = Texture(ScopeSignalProcessor.BinCount, 1, Format.R32G32B32A32_Float);
            // Two rows of 1024 float4 for the palette, sampled with linear clamping.
            _paletteLut = Texture(1024, 2, Format.R32G32B32A32_Float);
            _paletteLutView = Keep(_device.CreateShaderResourceView(_paletteLut));
            _lutSampler = Keep(_device.CreateSamplerState(SamplerDescription.LinearClamp));
            // Slots 4 to 6 are left empty here; the layered path fills its own copy.
            _views = new ID3D11ShaderResourceView[10];
            _views[0] = Keep(_device.CreateShaderResourceView(_history));
            _views[1] = Keep(_device.CreateShaderResourceView(_metadata));
            _views[2] = Keep(_device.CreateShaderResourceView(_spectrum));
            _views[3] = Keep(_device.CreateShaderResourceView(_visibleRows));
            _views[7] = _paletteLutView;
            _views[8] = Keep(_device.CreateShaderResourceView(_interpolatedHistory));
            _views[9] = Keep(_device.CreateShaderResourceView(_coverageFallback));
            Resize(width, height);
        }
        catch
        {
            // Releases what was created before the failure, then rethrows the original exception.
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Default-usage, shader-readable textures that are only written through UpdateSubresource.
    /// </summary>
    private ID3D11Texture2D Texture(uint width, uint height, Format format) => Keep(_device.CreateTexture2D(new Texture2DDescription { Width = width, Height = height, MipLevels = 1, ArraySize = 1, Format = format, SampleDescription = new SampleDescription(1, 0), BindFlags = BindFlags.ShaderResource }));

    /// <summary>
    /// Sizes below 1 are raised to 1, and an unchanged size returns early once a target exists.
    /// </summary>
    public void Resize(uint width, uint height)
    {
        width = Math.Max(1u, width);
        height = Math.Max(1u, height);
        if (_target != null && _width == width && _height == height) return;

        // Every reference to the back buffer (Direct2D target, bitmap, render-target view) is
        // dropped and the context flushed first, because the swap chain cannot resize while its
        // buffers are still referenced.
        _textContext.Target = null;
        _textTarget?.Dispose(); _textTarget = null!;
        _context.UnsetRenderTargets();
        _target?.Dispose(); _target = null!;
        _context.Flush();
        _swap.ResizeBuffers(2, width, height, Format.B8G8R8A8_UNorm, SwapChainFlags.None).CheckError();

        using var backBuffer = _swap.GetBuffer<ID3D11Texture2D>(0);
        _target = _device.CreateRenderTargetView(backBuffer);
        using var surface = backBuffer.QueryInterface<IDXGISurface>();
        // At 96 DPI one Direct2D unit is one device pixel, so every drawing method multiplies its
        // DIP sizes by the scale itself. CannotDraw allows the bitmap only as a target.
        _textTarget = _textContext.CreateBitmapFromDxgiSurface(surface, new BitmapProperties1(
            new Vortice.DCommon.PixelFormat(Format.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Ignore),
            96f, 96f, BitmapOptions.Target | BitmapOptions.CannotDraw));
        _textContext.Target = _textTarget;
        _width = width;
        _height = height;
    }

    /// <summary>
    /// Clears the back buffer to opaque black and presents it; does nothing before the first Resize
    /// has made a target.
    /// </summary>
    public void PresentClear()
    {
        if (_target == null) return;
        _context.OMSetRenderTargets(_target, null);
        _context.ClearRenderTargetView(_target, new Color4(0f, 0f, 0f, 1f));
        _swap.Present(1, PresentFlags.None).CheckError();
    }

    /// <summary>
    /// Offset from the display's left edge, taken in double so the shader receives a small number a
    /// float holds closely even at high absolute frequencies.
    /// </summary>
    internal static float RelativeHz(long absoluteHz, long displayLeftHz) =>
        (float)((double)absoluteHz - displayLeftHz);

    /// <summary>
    /// Linear map from frequency to pixel; with left 14,000,000 Hz, span 100,000 Hz and width 1000,
    /// 14,025,000 Hz maps to 250. Off-screen frequencies give values below 0 or above the width; a
    /// non-positive span gives 0.
    /// </summary>
    internal static float FrequencyPixel(long absoluteHz, long displayLeftHz, long displaySpanHz, uint width)
    {
        if (displaySpanHz <= 0) return 0f;
        return (float)(((double)absoluteHz - displayLeftHz) / displaySpanHz * width);
    }

    /// <summary>
    /// Texel layout: slot index, row left offset from the display edge, row span, and an unused W.
    /// </summary>
    internal static Vector4 BuildVisibleRow(int slot, long rowLeftHz, long rowSpanHz, long displayLeftHz) =>
        new(slot, RelativeHz(rowLeftHz, displayLeftHz), rowSpanHz, 0f);

    /// <summary>
    /// Consumes new history rows, updates traces and constants, draws the 3D pass, then the
    /// Direct2D overlays, then presents.
    /// </summary>
    public unsafe void Render(ScopeRenderState state, ScopeHistoryBuffer history)
    {
        long newest = history.Sequence;
        // Resumes after the last consumed sequence but no further back than the ring holds; with
        // _sequence 10 and newest 5000 the loop starts at 2953.
        for (long sequence = Math.Max(_sequence + 1, newest - HistoryRows + 1); sequence <= newest; sequence++)
        {
            // A row the history cannot supply is skipped, leaving that slot's older contents in
            // place.
            if (!history.CopyRow(sequence, _row, out var row)) continue;
            if (sequence == newest)
                UploadLatencyMs = Math.Max(0d, (DateTime.UtcNow - row.Timestamp).TotalMilliseconds);

            // Slot for this sequence in the ring; the same formula is used when building the
            // visible list.
            int slot = (int)((sequence - 1) % HistoryRows);
            var rowBox = new Box(0, slot, 0, ScopeSignalProcessor.BinCount, slot + 1, 1);
            fixed (float* data = _row)
                _context.UpdateSubresource(_history, 0, rowBox, (nint)data, (uint)ScopeSignalProcessor.BinCount * 4, 0);

            // Interpolation needs the immediately preceding sequence and compatible metadata;
            // otherwise the interpolated texture keeps older data in this slot and metadata W is
            // 0.
            bool interpolated = _previousHistorySequence == sequence - 1
                && WaterfallSampler.Compatible(_previousHistoryMetadata, row);
            if (interpolated)
            {
                WaterfallSampler.InterpolateRows(_previousHistoryRow, _row, _interpolatedRow, 0.5f);
                fixed (float* data = _interpolatedRow)
                    _context.UpdateSubresource(_interpolatedHistory, 0, rowBox, (nint)data, (uint)ScopeSignalProcessor.BinCount * 4, 0);
            }

            var statistics = row.Statistics;
            _rowMetadata[0] = new Vector4(0f, 0f, row.FirstBin, row.LastBin);
            _rowMetadata[1] = new Vector4((float)(row.Timestamp - _epoch).TotalSeconds, statistics.P20, statistics.Median, statistics.P80);
            _rowMetadata[2] = new Vector4(statistics.P97, statistics.Minimum, statistics.Maximum, interpolated ? 1f : 0f);
            _mapLeftHz[slot] = row.LeftHz;
            _mapSpanHz[slot] = row.SpanHz;
            // Rows 0.09 s apart give _frameSeconds 0.09; a two-second gap is clamped to 0.5, and
            // the very first row leaves the 0.09 default.
            _stamps[slot] = _rowMetadata[1].X;
            if (_latestTime > 0f)
                _frameSeconds = Math.Clamp(_rowMetadata[1].X - _latestTime, 0.02f, 0.5f);
            _latestTime = _rowMetadata[1].X;
            fixed (Vector4* data = _rowMetadata)
                _context.UpdateSubresource(_metadata, 0, new Box(0, slot, 0, 3, slot + 1, 1), (nint)data, 48, 0);

            // Keeps this row as the partner for interpolating the next sequence.
            Array.Copy(_row, _previousHistoryRow, _row.Length);
            _previousHistoryMetadata = row;
            _previousHistorySequence = sequence;

            var map = new ScopeFrequencyTransform(row.LeftHz, row.SpanHz);
            bool remapped = _traceMap != map || _first != row.FirstBin || _last != row.LastBin;
            _traceMap = map;
            _first = row.FirstBin;
            _last = row.LastBin;
            // A change of window or bin range resets the layered spring, and the traces below snap
            // to the new row.
            if (remapped) _layerSpringReset = true;

            // Exponential average with alpha 2/(N+1): Averaging 1 gives alpha 1 (no smoothing), 5
            // gives N = 2 and alpha 0.667, 9 gives N = 3 and alpha 0.5.
            float averaging = 1f + (Math.Max(1, state.Averaging) - 1) * 0.25f;
            float smoothing = 2f / (averaging + 1f);
            bool crashing = false;
            // Skipped on a remap and when the segment has fewer than two bins.
            if (!remapped && _last > _first)
            {
                // A crash is a broad one-frame jump across the segment; while it lasts the
                // peak trace only decays.
                float jump = CrashJump * Math.Max(0.1f, state.LevelHigh - state.LevelLow);
                int jumped = 0;
                for (int bin = _first; bin <= _last; bin++)
                    if (_row[bin] > _trace[bin].X + jump) jumped++;
                // With 60% of bins jumping, crash is (0.60 - 0.45) / 0.25 = 0.6; at 70% or more it
                // is 1.
                float crash = Math.Clamp(
                    ((float)jumped / (_last - _first + 1) - CrashFractionStart) / 0.25f, 0f, 1f);
                _crashCalm = Math.Max(_crashCalm, crash);
                // The peak stays in decay-only mode while this row crashes or the decaying calm is
                // still above the hold-off.
                crashing = crash > 0f || _crashCalm > CrashPeakHoldOff;
            }

            for (int bin = 0; bin < ScopeSignalProcessor.BinCount; bin++)
            {
                _trace[bin].X = remapped ? _row[bin] : _trace[bin].X + (_row[bin] - _trace[bin].X) * smoothing;
                // Per-row fall of the peak; range 1, 0.09 s rows and Peak 3 give 0.03 per row.
                float decay = Math.Max(0.18f, state.LevelHigh - state.LevelLow) * _frameSeconds / Math.Max(1, state.Peak);
                // Peak 0 or a remap makes the peak equal the row; during a crash it only decays,
                // even below the current row.
                _trace[bin].Y = remapped || state.Peak == 0
                    ? _row[bin]
                    : crashing
                        ? _trace[bin].Y - decay
                        : Math.Max(_row[bin], _trace[bin].Y - decay);
            }
        }

        // The trace texture is uploaded only when at least one new row arrived.
        if (newest != _sequence)
        {
            fixed (Vector2* data = _trace)
                _context.UpdateSubresource(_spectrum, 0, null, (nint)data, (uint)ScopeSignalProcessor.BinCount * 8, 0);
        }
        _sequence = newest;

        float now = (float)(DateTime.UtcNow - _epoch).TotalSeconds;
        var window = new ScopeFrequencyTransform(state.DisplayLeftHz, state.DisplaySpanHz);

        // Coverage of the displayed window at the current time, one sample per bin with statistics
        // and a fade factor.
        history.FillNewestCoverage(state.DisplayLeftHz, state.DisplaySpanHz, DateTime.UtcNow,
            _coverageSamples, _coverageStatistics, _coverageFade);
        for (int bin = 0; bin < _coverageUpload.Length; bin++)
        {
            float sample = _coverageSamples[bin];
            // A NaN sample becomes an all-zero texel, so its Z of 0 marks no coverage.
            if (float.IsNaN(sample))
            {
                _coverageUpload[bin] = default;
                continue;
            }
            float fade = _coverageFade[bin];
            var transform = ScopeDisplayTransform.Create(_coverageStatistics[bin], state.LevelDb, state.Contrast);
            // X is the faded raw level, Y the faded level after the display transform, Z = 1 marks
            // a valid bin.
            _coverageUpload[bin] = new Vector4(sample * fade, transform.Apply(sample) * fade, 1f, 0f);
        }
        fixed (Vector4* data = _coverageUpload)
            _context.UpdateSubresource(_coverageFallback, 0, null, (nint)data, (uint)ScopeSignalProcessor.BinCount * 16, 0);

        // Rebuilt for a new row, a changed window, or a new whole second, so rows drop out of the
        // list once they reach 90 seconds of age.
        if (_visibleSequence != newest || _visibleWindow != window || _visibleSecond != (int)now)
        {
            // Rebuild the list of history rows that overlap the displayed window and are
            // younger than 90 seconds.
            _visibleCount = 0;
            // Walks newest to oldest, so _visible is ordered newest first.
            for (long sequence = newest; sequence > Math.Max(0L, newest - HistoryRows); sequence--)
            {
                int slot = (int)((sequence - 1) % HistoryRows);
                long rowLeftHz = _mapLeftHz[slot];
                long rowSpanHz = _mapSpanHz[slot];
                // A span of 0 marks a slot never written since construction.
                if (rowSpanHz <= 0 || now - _stamps[slot] >= 90f) continue;
                // Overlap test: display 14.0–14.1 MHz and a row at 13.95 MHz spanning 0.1 MHz ends
                // at 14.05 > 14.0 and starts below 14.1, so it is listed.
                if (rowLeftHz + rowSpanHz > state.DisplayLeftHz && rowLeftHz < state.DisplayLeftHz + state.DisplaySpanHz)
                    _visible[_visibleCount++] = BuildVisibleRow(slot, rowLeftHz, rowSpanHz, state.DisplayLeftHz);
            }
            fixed (Vector4* data = _visible)
                _context.UpdateSubresource(_visibleRows, 0, null, (nint)data, HistoryRows * 16, 0);
            _visibleSequence = newest;
            _visibleWindow = window;
            _visibleSecond = (int)now;
            HistoryLookupUploads++;
        }

        // Centred: marker minus half width; lower sideband: marker minus full width; otherwise the
        // passband starts at the marker.
        long passbandLeft = state.CenteredPassband
            ? state.MarkerHz - state.PassbandWidthHz / 2
            : state.LowerSideband
            ? state.MarkerHz - state.PassbandWidthHz
            : state.MarkerHz;
        // Shift moves the passband up, or down on the lower sideband; USB marker 14,200,000 Hz,
        // width 2,400 and shift 100 give 14,200,100 to 14,202,500 Hz.
        passbandLeft += state.LowerSideband ? -state.ShiftHz : state.ShiftHz;

        bool tsScope = ThemeManager.UsesTsScope;
        _settings[0] = new Vector4(0f, state.DisplaySpanHz, _width, _height);
        // Uses the newest received row's mapping; before any row has arrived, the state's source
        // window and bins stand in.
        _settings[1] = _traceMap.SpanHz > 0
            ? new Vector4(RelativeHz(_traceMap.LeftHz, state.DisplayLeftHz), _traceMap.SpanHz, _first, _last)
            : new Vector4(RelativeHz(state.SourceLeftHz, state.DisplayLeftHz), state.SourceSpanHz, state.FirstBin, state.LastBin);
        // Z is the fraction of a row interval since the last row; 0.045 s after a row at 0.09 s
        // spacing gives 0.5.
        _settings[2] = new Vector4(state.LevelLow, state.LevelHigh,
            Math.Clamp((now - _latestTime) / _frameSeconds, 0f, 1f), _visibleCount);
        _settings[3] = new Vector4(
            RelativeHz(state.MarkerHz, state.DisplayLeftHz),
            RelativeHz(passbandLeft, state.DisplayLeftHz),
            RelativeHz(passbandLeft + state.PassbandWidthHz, state.DisplayLeftHz),
            state.Contrast);
        // Grid 0 off, 1 normal, 2 TS scope; the axis flag is set only when the scale is not at the
        // seam, since the seam strip comes from Direct2D alone. Fill is forced on and shadows off
        // for the TS scope.
        _settings[4] = new Vector4(
            !state.Grid ? 0f : tsScope ? 2f : 1f,
            state.Axis && !state.ScaleAtSeam ? 1f : 0f,
            tsScope || state.Fill ? 1f : 0f,
            !tsScope && state.Shadows ? 1f : 0f);
        // Setting 0 maps to 0.5, 1 to 3 map to themselves, 4 and anything else to 4, so W of
        // _settings[5] is 720, 360, 180, 120 or 90.
        float speed = state.WaterfallSpeed switch
        {
            0 => 0.5f,
            1 => 1f,
            2 => 2f,
            3 => 3f,
            _ => 4f
        };
        _settings[5] = new Vector4(now, state.Peak, state.PixelsPerDip, 360f / speed);
        _settings[6] = new Vector4(state.LevelDb + 15f, 2f,
            state.CwZero && !tsScope ? 1f : 0f, (float)SpectrumPaletteSetting.Palette.ShaderId);

        // Kept in fields so the axis strip can leave its gap under the passband later in this
        // frame.
        float passbandLeftPx = FrequencyPixel(passbandLeft, state.DisplayLeftHz, state.DisplaySpanHz, _width);
        float passbandRightPx = FrequencyPixel(passbandLeft + state.PassbandWidthHz, state.DisplayLeftHz, state.DisplaySpanHz, _width);
        UpdateFlashEnvelope(state, now);
        _settings[7] = new Vector4(ScopeBackgroundSetting.NightSky ? 1f : 0f, passbandLeftPx, passbandRightPx, _flashEnvelope);
        _passbandLeftPx = passbandLeftPx;
        _passbandRightPx = passbandRightPx;

        var quality = ScopeTraceQualitySetting.Current;
        _settings[8] = new Vector4(quality.TraceAntiAlias ? 1f : 0f, quality.CoreWidthPx,
            quality.ColourDither ? 1f : 0f, (float)(int)WaterfallSamplingSetting.Current);
        _settings[9] = BackdropConstant(SpectrumPaletteSetting.Palette);
        // Only a seam strictly between 0 and 1 is used; anything else falls back to 0.42, which is
        // sent as 0.
        _seam = state.SpectrumSeam > 0f && state.SpectrumSeam < 1f ? state.SpectrumSeam : 0.42f;
        _settings[10] = new Vector4(
            _seam == 0.42f ? 0f : _seam,
            Math.Max(0f, state.SpectrumTopClearance) * Math.Max(1f, state.PixelsPerDip),
            PassbandLayoutZ(),
            ThemeManager.IsObsidian ? 2f : tsScope ? 1f : 0f);
        _settings[11] = SplitPassbandConstant(state);
        _settings[12] = new Vector4(PassbandStyleSetting.GlassOpacity, MatrixRainSetting.Shown ? 1f : 0f,
            MatrixRainSetting.SpeedPercent / 100f, MatrixRainSetting.IntensityPercent / 100f);

        // Must run before _settings[13] is built because it sets the anchor floor and span read
        // there.
        UpdateSolidAnchor(state, now);
        _settings[13] = ScopeLayoutSetting.SolidSpectrum
            ? new Vector4(ScopeLayoutSetting.SolidDepth, 1f,
                _anchorReady ? _anchorFloor : 0f,
                _anchorReady ? _anchorFloor + _anchorSpan : 0f)
            : default;
        var (stripRed, stripGreen, stripBlue) = FrequencyScale.ThemeBackground();
        // W is the strip top as a fraction of height, or -1 when the axis is off.
        _settings[14] = state.Axis
            ? new Vector4(stripRed / 255f, stripGreen / 255f, stripBlue / 255f,
                AxisStripTop(state, Math.Max(1f, state.PixelsPerDip)) / Math.Max(1u, _height))
            : new Vector4(0f, 0f, 0f, -1f);
        fixed (Vector4* data = _settings)
            _context.UpdateSubresource(_constants, 0, null, (nint)data, 0, 0);
        UploadPaletteLutIfChanged();

        // Layered drawing needs the state flag, no earlier failure and successfully built
        // resources; an exception during it falls back to the single pass in this same frame.
        bool layered = state.Layered && !_layerFailed && EnsureLayered();
        if (layered)
        {
            try
            {
                RenderLayered(state, now);
            }
            catch (Exception error)
            {
                LayeredError = error.ToString();
                _layerFailed = true;
                layered = false;
                System.Diagnostics.Trace.WriteLine("Layered renderer disabled: " + LayeredError);
            }
        }
        if (!layered)
        {
            _layerActive = false;
            // The crash calm decays here too, with the same step limits as the layered path.
            float calmDt = _layerLastNow > 0f ? Math.Clamp(now - _layerLastNow, 0.002f, MountainSeconds) : 1f / 60f;
            _layerLastNow = now;
            _crashCalm *= MathF.Exp(-calmDt / CrashCalmSeconds); if (_crashCalm < 1e-3f) _crashCalm = 0;
            // Clears inputs an earlier layered frame may have left bound before rebinding.
            if (_layerReady) _context.PSUnsetShaderResources(0, 9);
            // Resets every pipeline state the layered passes change, since they share this
            // context.
            _context.OMSetRenderTargets(_target, null);
            _context.OMSetBlendState(null);
            _context.OMSetDepthStencilState(null);
            _context.RSSetState(null);
            _context.RSSetViewport(new Viewport(_width, _height));
            _context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
            _context.VSSetShader(_vertex);
            _context.PSSetShader(_pixel);
            _context.PSSetConstantBuffer(0, _constants);
            _context.PSSetSampler(0, _lutSampler);
            _context.PSSetShaderResources(0, _views);
            // No vertex buffer or input layout is bound, so the three vertices come from the
            // vertex shader alone.
            _context.Draw(3, 0);
        }

        if (state.Axis)
        {
            float dpi = Math.Max(1f, state.PixelsPerDip);
            bool tsFont = ThemeManager.UsesTsScope;
            // The format is rebuilt when the DPI scale or the theme font changes; it is removed
            // from _resources first so Dispose does not dispose it twice. The split tags reuse
            // this format.
            if (_textDpi != dpi || _textTsFont != tsFont)
            {
                _resources.Remove(_textFormat); _textFormat.Dispose();
                using var factory = DWrite.DWriteCreateFactory<IDWriteFactory>(Vortice.DirectWrite.FactoryType.Shared);
                _textFormat = Keep(factory.CreateTextFormat(tsFont ? "Arial" : "Consolas", null,
                    Vortice.DirectWrite.FontWeight.Normal, Vortice.DirectWrite.FontStyle.Normal,
                    FontStretch.Normal, 10f * dpi, "en-us"));
                _textFormat.ParagraphAlignment = Vortice.DirectWrite.ParagraphAlignment.Center;
                _textDpi = dpi;
                _textTsFont = tsFont;
            }

            _textContext.BeginDraw();
            var (axisRed, axisGreen, axisBlue) = FrequencyScale.ThemeBackground();
            _axisBrush.Color = new Color4(axisRed / 255f, axisGreen / 255f, axisBlue / 255f, 1f);
            float stripTop = AxisStripTop(state, dpi);
            float stripHeight = AxisStripDip * dpi;
            // The strip leaves a gap under the receive passband.
            float gapLeft = Math.Clamp(_passbandLeftPx, 0f, _width);
            float gapRight = Math.Clamp(_passbandRightPx, 0f, _width);
            if (gapRight > gapLeft)
            {
                if (gapLeft > 0f)
                    _textContext.FillRectangle(new Rect(0f, stripTop, gapLeft, stripHeight), _axisBrush);
                if (gapRight < _width)
                    _textContext.FillRectangle(new Rect(gapRight, stripTop, _width - gapRight, stripHeight), _axisBrush);
            }
            else
            {
                _textContext.FillRectangle(new Rect(0f, stripTop, _width, stripHeight), _axisBrush);
            }
            // Each label is 65 DIP wide, starts 29 DIP left of its tick and is clamped inside the
            // panel; at scale 1, width 1000 and tick position 0.01 the left edge would be -19 and
            // becomes 0.
            foreach (var (position, label) in FrequencyScale.Ticks(state.DisplayLeftHz, state.DisplaySpanHz, _width, 85f * dpi))
            {
                float labelLeft = Math.Clamp((float)position * _width - 29f * dpi, 0f, Math.Max(0f, _width - 65f * dpi));
                _textContext.DrawText(label, _textFormat,
                    new Rect(labelLeft, stripTop, 65f * dpi, stripHeight), _textBrush);
            }
            // Throws if Direct2D reports a failure for the batch.
            _textContext.EndDraw().CheckError();
        }

        if (state.SplitTxHz > 0 && state.DisplaySpanHz > 0)
            DrawSplitTxPassband(state);
        if (state.TunedCallout)
            DrawTunedFrequencyCallout(state);
        // DX spots are hidden while transmitting, except on the TS scope.
        if (state.DxSpotOverlays is { Count: > 0 } && (!state.Transmitting || ThemeManager.UsesTsScope))
            DrawDxSpotOverlays(state);
        if (state.HoverFrequencyHz is { } hoverHz)
            DrawHoverFrequencyReadout(state, hoverHz);

        // Copies the back buffer to a staging texture and maps it, which waits for the GPU each
        // frame the observer is set.
        PixelObserver?.Invoke((int)_width, (int)_height, ReadPixels());
        // Sync interval 1 waits for the vertical blank before presenting.
        _swap.Present(1, PresentFlags.None).CheckError();
        PresentedFrames++;
    }

    /// <summary>
    /// Alpha 1 marks a palette with its own backdrop; a palette without one yields a zero vector.
    /// </summary>
    internal static Vector4 BackdropConstant(SpectrumPalette palette) =>
        palette.Backdrop is System.Windows.Media.Color backdrop
            ? new Vector4(backdrop.R / 255f, backdrop.G / 255f, backdrop.B / 255f, 1f)
            : Vector4.Zero;

    /// <summary>
    /// The accent is an ARGB value whose alpha byte is ignored; 0xFF33CC99 gives 0.2, 0.8, 0.6 at a
    /// fixed alpha of 0.9.
    /// </summary>
    private void EnsureCalloutResources(float dpi, uint accent)
    {
        if (_calloutDpi != dpi)
        {
            // Removed from _resources before disposing so Dispose will not touch the old format
            // again.
            _resources.Remove(_calloutFormat); _calloutFormat.Dispose();
            using var factory = DWrite.DWriteCreateFactory<IDWriteFactory>(Vortice.DirectWrite.FactoryType.Shared);
            _calloutFormat = Keep(factory.CreateTextFormat("Consolas", null,
                Vortice.DirectWrite.FontWeight.Normal, Vortice.DirectWrite.FontStyle.Normal,
                FontStretch.Normal, 10f * dpi, "en-us"));
            _calloutFormat.TextAlignment = Vortice.DirectWrite.TextAlignment.Center;
            _calloutFormat.ParagraphAlignment = Vortice.DirectWrite.ParagraphAlignment.Center;
            _calloutDpi = dpi;
        }
        if (accent != _calloutAccent)
        {
            _resources.Remove(_calloutLineBrush); _calloutLineBrush.Dispose();
            _calloutLineBrush = Keep(_textContext.CreateSolidColorBrush(new Color4(
                (accent >> 16 & 0xFF) / 255f, (accent >> 8 & 0xFF) / 255f, (accent & 0xFF) / 255f, 0.9f)));
            _calloutAccent = accent;
        }
    }

    /// <summary>
    /// Draws the tuned-frequency text in a pill with a horizontal leader at the marker, placed by
    /// TunedFrequencyCallout.
    /// </summary>
    private void DrawTunedFrequencyCallout(ScopeRenderState state)
    {
        if (state.MarkerHz <= 0 || state.DisplaySpanHz <= 0) return;
        float dpi = Math.Max(1f, state.PixelsPerDip);
        EnsureCalloutResources(dpi, state.CalloutAccentArgb);
        float markerX = FrequencyPixel(state.MarkerHz, state.DisplayLeftHz, state.DisplaySpanHz, _width);
        // Nothing is drawn when the marker lies outside the panel.
        if (markerX < 0f || markerX > _width) return;
        string text = TunedFrequencyCallout.FormatText(state.MarkerHz);
        float seamY = _height * _seam;
        // The marker counts as centred only when the passband is neither centred nor on the lower
        // sideband.
        bool markerCentred = !state.CenteredPassband && !state.LowerSideband;
        var layout = TunedFrequencyCallout.Layout(
            true, _width, seamY, markerX, markerX,
            TunedFrequencyCallout.EstimateTextWidth(text, dpi), dpi, markerCentred);
        // Layout returns no geometry when the callout cannot be placed, and nothing is drawn.
        if (layout is not { } geometry) return;

        _textContext.BeginDraw();
        float stroke = Math.Max(1f, dpi);
        _textContext.DrawLine(
            new System.Numerics.Vector2(geometry.LeaderStartX, geometry.CenterY),
            new System.Numerics.Vector2(geometry.LeaderEndX, geometry.CenterY),
            _calloutLineBrush, stroke);
        var pill = new RoundedRectangle(
            new System.Drawing.RectangleF(geometry.TextLeft, geometry.TextTop,
                geometry.TextWidth, geometry.TextHeight),
            3f * dpi, 3f * dpi);
        _textContext.FillRoundedRectangle(pill, _calloutPillBrush);
        _textContext.DrawRoundedRectangle(pill, _calloutLineBrush, stroke * 0.75f);
        _textContext.DrawText(text, _calloutFormat,
            new Rect(geometry.TextLeft, geometry.TextTop, geometry.TextWidth, geometry.TextHeight), _calloutTextBrush);
        _textContext.EndDraw().CheckError();
    }

    /// <summary>
    /// Hover position arrives in DIP and is scaled to pixels; the digits are drawn with the accent
    /// line brush.
    /// </summary>
    private void DrawHoverFrequencyReadout(ScopeRenderState state, long hz)
    {
        string text = TunedFrequencyCallout.FormatDigits(hz);
        // An empty digit string draws nothing.
        if (text.Length == 0) return;
        float dpi = Math.Max(1f, state.PixelsPerDip);
        if (ScopeHoverReadout.Layout(true, state.HoverX * dpi, state.HoverY * dpi,
            _width, _height, ScopeHoverReadout.EstimateTextWidth(text, dpi), dpi) is not { } layout) return;

        EnsureCalloutResources(dpi, state.CalloutAccentArgb);
        var pill = new RoundedRectangle(
            new System.Drawing.RectangleF(layout.Left, layout.Top, layout.Width, layout.Height),
            3f * dpi, 3f * dpi);
        _textContext.BeginDraw();
        _textContext.FillRoundedRectangle(pill, _calloutPillBrush);
        _textContext.DrawRoundedRectangle(pill, _calloutLineBrush, Math.Max(1f, dpi) * 0.75f);
        _textContext.DrawText(text, _calloutFormat,
            new Rect(layout.Left, layout.Top, layout.Width, layout.Height), _calloutLineBrush);
        _textContext.EndDraw().CheckError();
    }

    /// <summary>
    /// Rebuilds the spot format when the scale or theme font changes, and all thirty brushes when
    /// the accent changes.
    /// </summary>
    private void EnsureDxSpotResources(uint accent, float dpi)
    {
        bool tsFont = ThemeManager.UsesTsScope;
        if (_dxSpotFormat is null || _dxSpotDpi != dpi || _dxSpotTsFont != tsFont)
        {
            _resources.Remove(_dxSpotFormat!); _dxSpotFormat?.Dispose();
            using var factory = DWrite.DWriteCreateFactory<IDWriteFactory>(Vortice.DirectWrite.FactoryType.Shared);
            _dxSpotTsFont = tsFont;
            _dxSpotFormat = Keep(factory.CreateTextFormat(tsFont ? "Arial" : "Segoe UI", null,
                Vortice.DirectWrite.FontWeight.SemiBold, Vortice.DirectWrite.FontStyle.Normal,
                FontStretch.Normal, 8f * dpi, "en-us"));
            _dxSpotFormat.TextAlignment = Vortice.DirectWrite.TextAlignment.Center;
            _dxSpotFormat.ParagraphAlignment = Vortice.DirectWrite.ParagraphAlignment.Center;
            _dxSpotDpi = dpi;
        }

        // Entry 10 is the last brush created, so a filled entry means the set is complete for this
        // accent.
        if (_dxSpotAccent == accent && _dxSpotAccentBrushes[10] is not null) return;
        foreach (var brushes in new[] { _dxSpotAccentBrushes, _dxSpotTextBrushes, _dxSpotPlateBrushes })
        {
            for (int level = 0; level < brushes.Length; level++)
            {
                var brush = brushes[level];
                if (brush is not null)
                {
                    _resources.Remove(brush);
                    brush.Dispose();
                }
                brushes[level] = null!;
            }
        }

        float red = (accent >> 16 & 0xFF) / 255f, green = (accent >> 8 & 0xFF) / 255f, blue = (accent & 0xFF) / 255f;
        // Alpha rises linearly with level; level 5 gives accent alpha 0.38, text 0.5 and plate
        // 0.41.
        for (int level = 1; level <= 10; level++)
        {
            float fraction = level / 10f;
            _dxSpotAccentBrushes[level] = Keep(_textContext.CreateSolidColorBrush(new Color4(red, green, blue, 0.76f * fraction)));
            _dxSpotTextBrushes[level] = Keep(_textContext.CreateSolidColorBrush(new Color4(0.90f, 0.95f, 0.97f, fraction)));
            _dxSpotPlateBrushes[level] = Keep(_textContext.CreateSolidColorBrush(new Color4(0.020f, 0.030f, 0.045f, 0.82f * fraction)));
        }

        _dxSpotAccent = accent;
    }

    /// <summary>
    /// Draws the TX and RX tags at the top of the panel for split operation; the shaded TX passband
    /// itself comes from SplitPassbandConstant.
    /// </summary>
    private void DrawSplitTxPassband(ScopeRenderState state)
    {
        // Same left-edge rule as the receive passband, around the split TX frequency and without
        // the shift.
        long requestedTxLeft = state.CenteredPassband
            ? state.SplitTxHz - state.PassbandWidthHz / 2
            : state.LowerSideband
            ? state.SplitTxHz - state.PassbandWidthHz
            : state.SplitTxHz;
        float txLeft = FrequencyPixel(requestedTxLeft, state.DisplayLeftHz, state.DisplaySpanHz, _width);
        float txRight = FrequencyPixel(requestedTxLeft + state.PassbandWidthHz, state.DisplayLeftHz, state.DisplaySpanHz, _width);
        float txMarker = FrequencyPixel(state.SplitTxHz, state.DisplayLeftHz, state.DisplaySpanHz, _width);
        // Nothing is drawn when the TX passband lies wholly off-screen.
        if (txRight < 0f || txLeft > _width) return;
        float dpi = Math.Max(1f, state.PixelsPerDip);
        _textContext.BeginDraw();

        float tagWidth = 22f * dpi;
        float tagHeight = 13f * dpi;
        // Tags are 22 by 13 DIP, centred on the marker and clamped inside the panel.
        float txTagLeft = Math.Clamp(txMarker - tagWidth / 2f, 0f, Math.Max(0f, _width - tagWidth));
        _textContext.FillRectangle(new Rect(txTagLeft, 2f * dpi, tagWidth, tagHeight), _splitEdgeBrush);
        _textContext.DrawText("TX", _textFormat,
            new Rect(txTagLeft + 4f * dpi, 1f * dpi, tagWidth, tagHeight), _calloutTextBrush);

        float rxMarker = FrequencyPixel(state.MarkerHz, state.DisplayLeftHz, state.DisplaySpanHz, _width);
        if (rxMarker >= 0f && rxMarker <= _width)
        {
            float rxTagLeft = Math.Clamp(rxMarker - tagWidth / 2f, 0f, Math.Max(0f, _width - tagWidth));
            // When the TX and RX tags would collide, offset the RX tag one slot down.
            float rxTagY = Math.Abs(rxTagLeft - txTagLeft) < tagWidth + 2f * dpi
                ? 2f * dpi + tagHeight + 2f * dpi
                : 2f * dpi;
            _textContext.FillRectangle(new Rect(rxTagLeft, rxTagY, tagWidth, tagHeight), _rxTagBrush);
            _textContext.DrawText("RX", _textFormat,
                new Rect(rxTagLeft + 4f * dpi, rxTagY - 1f * dpi, tagWidth, tagHeight), _calloutTextBrush);
        }
        _textContext.EndDraw().CheckError();
    }

    /// <summary>
    /// 4 for the ice-glass style, 2 for any other non-clean style or the Obsidian theme, 0 for the
    /// clean style on other themes.
    /// </summary>
    private static float PassbandLayoutZ()
    {
        bool ice = PassbandStyleSetting.Style == PassbandStyle.IceGlass;
        return ThemeManager.IsObsidian || PassbandStyleSetting.Style != PassbandStyle.Clean
            ? (ice ? 4f : 2f)
            : 0f;
    }

    /// <summary>
    /// Returns TX left, right and marker pixels with W = 1, or a zero vector when split is off or
    /// any width is non-positive.
    /// </summary>
    private Vector4 SplitPassbandConstant(ScopeRenderState state)
    {
        if (state.SplitTxHz <= 0 || state.DisplaySpanHz <= 0 || state.PassbandWidthHz <= 0)
            return default;

        long requestedTxLeft = state.CenteredPassband
            ? state.SplitTxHz - state.PassbandWidthHz / 2
            : state.LowerSideband
            ? state.SplitTxHz - state.PassbandWidthHz
            : state.SplitTxHz;
        float txLeft = FrequencyPixel(requestedTxLeft, state.DisplayLeftHz, state.DisplaySpanHz, _width);
        float txRight = FrequencyPixel(requestedTxLeft + state.PassbandWidthHz, state.DisplayLeftHz, state.DisplaySpanHz, _width);
        float txMarker = FrequencyPixel(state.SplitTxHz, state.DisplayLeftHz, state.DisplaySpanHz, _width);
        // A passband under 2 px is widened about its centre; 300 to 300.5 becomes 299.25 to
        // 301.25.
        if (txRight - txLeft < 2f)
        {
            float mid = (txLeft + txRight) / 2f;
            txLeft = mid - 1f;
            txRight = mid + 1f;
        }
        return new Vector4(txLeft, txRight, txMarker, 1f);
    }

    /// <summary>
    /// Two passes so every stem is drawn beneath every plate; overlay geometry arrives in DIP and
    /// is scaled to pixels.
    /// </summary>
    private void DrawDxSpotOverlays(ScopeRenderState state)
    {
        float dpi = Math.Max(1f, state.PixelsPerDip);
        EnsureDxSpotResources(state.DxSpotAccentArgb, dpi);
        _textContext.BeginDraw();

        foreach (var overlay in state.DxSpotOverlays)
        {
            // Opacity maps to a brush level 1..10; 0.34 rounds to 3, and 0 is raised to 1.
            int level = Math.Clamp((int)Math.Round(overlay.Opacity * 10f), 1, 10);
            float markerX = (float)overlay.FrequencyX * dpi;
            float boxTop = (float)overlay.Top * dpi;
            float boxHeight = (float)overlay.Height * dpi;
            // The leader line stops just above the spectrum/waterfall seam.
            float stemBottom = _height * _seam * 0.950f;
            float stemTop = boxTop + boxHeight;

            // The connector remains below the tag; its brightness varies along its length.
            const int markerSteps = 16;
            // Sixteen segments, each taking the marker opacity at its midpoint times the level,
            // rounded; a segment rounding to 0 is skipped.
            for (int step = 0; step < markerSteps; step++)
            {
                float fromFraction = (float)step / markerSteps;
                float toFraction = (float)(step + 1) / markerSteps;
                int stepLevel = (int)MathF.Round(
                    level * (float)DxScopeOverlayLayout.MarkerOpacity((fromFraction + toFraction) / 2));
                if (stepLevel == 0) continue;

                _textContext.DrawLine(
                    new System.Numerics.Vector2(markerX,
                        stemTop + (stemBottom - stemTop) * fromFraction),
                    new System.Numerics.Vector2(markerX,
                        stemTop + (stemBottom - stemTop) * toFraction),
                    _dxSpotAccentBrushes[stepLevel],
                    Math.Max(1f, dpi));
            }
        }

        // Plate, outline and call sign at the overlay's opacity level.
        foreach (var overlay in state.DxSpotOverlays)
        {
            int level = Math.Clamp((int)Math.Round(overlay.Opacity * 10f), 1, 10);
            var accentBrush = _dxSpotAccentBrushes[level];
            var textBrush = _dxSpotTextBrushes[level];
            var plateBrush = _dxSpotPlateBrushes[level];

            float boxLeft = (float)overlay.Left * dpi;
            float boxTop = (float)overlay.Top * dpi;
            float boxWidth = (float)overlay.Width * dpi;
            float boxHeight = (float)overlay.Height * dpi;
            var box = new RoundedRectangle(
                new System.Drawing.RectangleF(boxLeft, boxTop, boxWidth, boxHeight),
                2f * dpi,
                2f * dpi);
            _textContext.FillRoundedRectangle(box, plateBrush);
            _textContext.DrawRoundedRectangle(box, accentBrush, Math.Max(0.7f, dpi * 0.75f));
            _textContext.DrawText(overlay.Spot.DxCall, _dxSpotFormat,
                new Rect(boxLeft, boxTop, boxWidth, boxHeight), textBrush);
        }
        _textContext.EndDraw().CheckError();
    }
    /// <summary>
    /// Main shader source from the embedded resource; throws if the resource is absent.
    /// </summary>
    private static string LegacySource() { using var r = new System.IO.StreamReader(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("FT710Remote.Scope.Direct3D.ScopeShaders.hlsl")!); return r.ReadToEnd(); }
    /// <summary>
    /// The layered file is appended to the main source, so its entry points compile together with
    /// everything the main file defines.
    /// </summary>
    private static string LayeredSource() { using var r = new System.IO.StreamReader(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("FT710Remote.Scope.Direct3D.ScopeLayeredShaders.hlsl")!); return LegacySource() + "\n" + r.ReadToEnd(); }

    /// <summary>Compiles every scope shader in the background so the first render finds them cached.</summary>
    internal static void WarmShaderCache()
    {
        // Uses the same source, entry, file name and profile tuples as the renderer, so the cache
        // keys match; changing one side alone would make the warm-up compile unused keys.
        System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                string legacy = LegacySource();
                string layered = LayeredSource();
                var jobs = new (string Source, string Entry, string Name, string Profile)[]
                {
                    (legacy, "PSMain", "ScopeShaders.hlsl", "ps_5_0"),
                    (layered, "PSComposite", "ScopeLayeredShaders.hlsl", "ps_5_0"),
                    (layered, "PSEnergy", "ScopeLayeredShaders.hlsl", "ps_5_0"),
                    (layered, "PSBloom", "ScopeLayeredShaders.hlsl", "ps_5_0"),
                    (legacy, "VSMain", "ScopeShaders.hlsl", "vs_5_0"),
                };
                System.Threading.Tasks.Parallel.ForEach(jobs, job =>
                {
                    // Each compile failure is ignored here; the same Lazy entry rethrows it when
                    // the renderer asks.
                    try { CompileCached(job.Source, job.Entry, job.Name, job.Profile); }
                    catch { /* a failing shader reports itself when the renderer compiles it */ }
                });
                // Only a warm-up slower than one second is logged.
                if (stopwatch.ElapsedMilliseconds > 1000)
                    ScopeGpuLog.Write($"Shader warm-up: compiled in {stopwatch.ElapsedMilliseconds} ms (new shader version)");
            }
            catch { /* warm-up is an optimisation only */ }
        });
    }

    /// <summary>
    /// Layered objects are not registered with Keep; ReleaseLayered owns them, and any failure
    /// releases what was made and marks the path failed.
    /// </summary>
    private bool EnsureLayered()
    {
        if (_layerReady) return true;
        try
        {
            string source = LayeredSource();
            _layerEnergyShader = _device.CreatePixelShader(CompileCached(source, "PSEnergy", "ScopeLayeredShaders.hlsl", "ps_5_0").Span);
            _layerBloomShader = _device.CreatePixelShader(CompileCached(source, "PSBloom", "ScopeLayeredShaders.hlsl", "ps_5_0").Span);
            _layerCompositeShader = _device.CreatePixelShader(CompileCached(source, "PSComposite", "ScopeLayeredShaders.hlsl", "ps_5_0").Span);
            _layerConstants = _device.CreateBuffer(new BufferDescription((uint)Marshal.SizeOf<Vector4>() * 9, BindFlags.ConstantBuffer));
            _layerSampler = _device.CreateSamplerState(SamplerDescription.LinearClamp);
            // 850 by 2 float4 texels matching _layerTrace.
            _layerTraceTexture = _device.CreateTexture2D(new Texture2DDescription { Width = 850, Height = 2, MipLevels = 1, ArraySize = 1, Format = Format.R32G32B32A32_Float, SampleDescription = new SampleDescription(1, 0), BindFlags = BindFlags.ShaderResource });
            _layerTraceView = _device.CreateShaderResourceView(_layerTraceTexture!);
            _layerSpringReset = true;
            _layerLastNow = 0;
            _layerReady = true;
            return true;
        }
        catch (Exception error)
        {
            LayeredError = error.ToString(); _layerFailed = true; System.Diagnostics.Trace.WriteLine("Layered renderer unavailable: " + LayeredError); ReleaseLayered(); return false;
        }
    }
    /// <summary>
    /// Energy targets cover only the spectrum area above the seam, bloom a quarter of that; 1000 by
    /// 600 at seam 0.42 gives 1000 by 252 and 250 by 63. A new size recreates and clears them.
    /// </summary>
    private void EnsureLayeredTargets()
    {
        uint spectrumHeight = Math.Max(1u, (uint)(_height * _seam));
        if (_layerEnergyTexture[0] != null && _layerWidth == _width && _layerHeight == spectrumHeight) return;
        ReleaseLayeredTargets();
        _layerWidth = _width; _layerHeight = spectrumHeight; _layerBloomWidth = Math.Max(1u, _width / 4u); _layerBloomHeight = Math.Max(1u, spectrumHeight / 4u);
        for (int i = 0; i < 2; i++)
        {
            _layerEnergyTexture[i] = RenderTexture(_layerWidth, _layerHeight);
            _layerEnergyTarget[i] = _device.CreateRenderTargetView(_layerEnergyTexture[i]);
            _layerEnergyView[i] = _device.CreateShaderResourceView(_layerEnergyTexture[i]);
            _layerBloomTexture[i] = RenderTexture(_layerBloomWidth, _layerBloomHeight);
            _layerBloomTarget[i] = _device.CreateRenderTargetView(_layerBloomTexture[i]);
            _layerBloomView[i] = _device.CreateShaderResourceView(_layerBloomTexture[i]);
        }
        ClearEnergyField();
    }
    /// <summary>
    /// Half-float RGBA textures usable both as a pass's output and as the next pass's input.
    /// </summary>
    private ID3D11Texture2D RenderTexture(uint width, uint height) => _device.CreateTexture2D(new Texture2DDescription { Width = width, Height = height, MipLevels = 1, ArraySize = 1, Format = Format.R16G16B16A16_Float, SampleDescription = new SampleDescription(1, 0), BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource });
    /// <summary>
    /// Zeroes both energy and both bloom textures, dropping all persisted glow.
    /// </summary>
    private void ClearEnergyField()
    {
        for (int i = 0; i < 2; i++)
        {
            if (_layerEnergyTarget[i] != null) _context.ClearRenderTargetView(_layerEnergyTarget[i], new Color4(0, 0, 0, 0));
            if (_layerBloomTarget[i] != null) _context.ClearRenderTargetView(_layerBloomTarget[i], new Color4(0, 0, 0, 0));
        }
    }
    private void ReleaseLayeredTargets()
    {
        for (int i = 0; i < 2; i++)
        {
            _layerEnergyView[i]?.Dispose(); _layerEnergyView[i] = null!;
            _layerEnergyTarget[i]?.Dispose(); _layerEnergyTarget[i] = null!;
            _layerEnergyTexture[i]?.Dispose(); _layerEnergyTexture[i] = null!;
            _layerBloomView[i]?.Dispose(); _layerBloomView[i] = null!;
            _layerBloomTarget[i]?.Dispose(); _layerBloomTarget[i] = null!;
            _layerBloomTexture[i]?.Dispose(); _layerBloomTexture[i] = null!;
        }
    }
    /// <summary>
    /// Frees every layered object and clears _layerReady, so the next EnsureLayered rebuilds from
    /// scratch.
    /// </summary>
    private void ReleaseLayered()
    {
        ReleaseLayeredTargets();
        _layerTraceView?.Dispose(); _layerTraceTexture?.Dispose(); _layerSampler?.Dispose(); _layerConstants?.Dispose();
        _layerEnergyShader?.Dispose(); _layerBloomShader?.Dispose(); _layerCompositeShader?.Dispose();
        _layerTraceView = null!; _layerTraceTexture = null; _layerSampler = null; _layerConstants = null;
        _layerEnergyShader = _layerBloomShader = _layerCompositeShader = null; _layerReady = false;
    }

    /// <summary>One damped-spring step towards the target, split into substeps of at most 12 ms.</summary>
    internal static void SpringStep(
        ref float value, ref float velocity, float target, float dt, float riseHz, float fallHz)
    {
        // A 0.1 s step becomes 9 substeps of about 11 ms; velocity is updated before position in
        // each substep.
        int substeps = Math.Max(1, (int)Math.Ceiling(dt / 0.012f));
        float subDt = dt / substeps;
        for (int i = 0; i < substeps; i++)
        {
            // Damping of 2·rate is critical damping for that angular rate, so the value settles
            // without overshoot; the rise or fall rate is chosen afresh each substep.
            float rate = 2f * MathF.PI * (target > value ? riseHz : fallHz);
            velocity += (rate * rate * (target - value) - 2f * rate * velocity) * subDt;
            value += velocity * subDt;
        }
    }

    /// <summary>Scalarises effect settings exactly as the layered renderer does.</summary>
    internal static void ApplyEffectSettings(Vector4[] settings, ScopeEffectSetting.Values effects,
        float dt, float height)
    {
        // At least seven vectors are required; slots 7 and 8 are left for the caller.
        if (settings.Length < 7)
            throw new ArgumentException("Layered-renderer settings require seven vectors.", nameof(settings));
        var defaults = ScopeEffectSetting.Defaults;
        // Gains are ratios to the default and offsets differences from it, so default settings
        // give 1 or 0; default persistence gives 2.2.
        settings[0] = new(dt, 2.2f * effects.PersistenceSeconds / defaults.PersistenceSeconds,
            1.1f, height);
        // Slots 1 and 2 are zeroed here and overwritten by RenderLayered after this call.
        settings[1] = Vector4.Zero;
        settings[2] = Vector4.Zero;
        settings[3] = new(effects.BaselineEnabled ? 1f : 0f,
            effects.BaselineGlow / defaults.BaselineGlow,
            effects.BaselineHazePx - defaults.BaselineHazePx,
            effects.BaselineCore / defaults.BaselineCore);
        settings[4] = new(effects.SignalLightingEnabled ? 1f : 0f,
            effects.SignalGlow / defaults.SignalGlow,
            effects.SignalShine / defaults.SignalShine,
            effects.SignalBloom / defaults.SignalBloom);
        settings[5] = new(effects.CoreBrightness / defaults.CoreBrightness,
            effects.EdgeGlow / defaults.EdgeGlow,
            effects.PersistenceEnabled ? 1f : 0f,
            effects.PersistenceIntensity / defaults.PersistenceIntensity);
        settings[6] = new(effects.PersistenceThreshold - defaults.PersistenceThreshold,
            effects.LightningEnabled ? 1f : 0f,
            effects.LightningStrength / defaults.LightningStrength,
            effects.LightningFrequency - defaults.LightningFrequency);
    }

    private void UpdateFlashEnvelope(ScopeRenderState state, float now)
    {
        var effects = ScopeEffectSetting.Current;
        // While lightning is off the envelope stays 0 and the clock keeps moving, so re-enabling
        // does not see one long dt.
        if (!effects.LightningEnabled)
        {
            // Leaving flash mode must not freeze or replay a stale lightning envelope.
            _flashEnvelope = 0;
            _flashLastNow = now;
            return;
        }

        // Mean trace level this frame in 0..1 over the visible window.
        float span = Math.Max(0.1f, state.LevelHigh - state.LevelLow);
        float level = 0f;
        for (int i = 0; i < ScopeSignalProcessor.BinCount; i++)
            level += Math.Clamp((_trace[i].X - state.LevelLow) / span, 0f, 1f);
        level /= ScopeSignalProcessor.BinCount;

        if (_flashLastNow <= 0f)
        {
            // First frame: take the level as the baseline so we don't pop a flash on mode-switch.
            _flashBaseline = level;
            _flashLastNow = now;
            return;
        }

        // dt is clamped to 1 ms–0.1 s so a stall cannot collapse the envelope at once.
        float dt = Math.Clamp(now - _flashLastNow, 0.001f, MountainSeconds);
        _flashLastNow = now;

        // The threshold rises as the Frequency setting drops.
        float threshold = FlashThreshold *
            MathF.Exp(-(effects.LightningFrequency - ScopeEffectSetting.Defaults.LightningFrequency) * 2.5f);
        // The rise is measured against the baseline from before this frame's tracking step.
        float rise = Math.Max(0f, level - _flashBaseline - threshold);
        // The baseline tracks the level slowly.
        float alpha = 1f - MathF.Exp(-dt / FlashBaselineTau);
        _flashBaseline += (level - _flashBaseline) * alpha;

        // Envelope decays exponentially. Retrigger takes the max so back-to-back events both flash.
        _flashEnvelope *= MathF.Exp(-dt / FlashDecaySeconds);

        float gain = effects.LightningStrength / ScopeEffectSetting.Defaults.LightningStrength;
        // A rise of 0.05 at default strength gives 0.05 × 9 = 0.45, capped at 1; the larger of
        // this and the decayed envelope wins.
        _flashEnvelope = Math.Max(_flashEnvelope, Math.Min(1f, rise * FlashGain * gain));
    }
    private void UpdateSolidAnchor(ScopeRenderState state, float now)
    {
        if (!ScopeLayoutSetting.SolidSpectrum || !ScopeLayoutSetting.SolidLiveFloor)
        {
            // Leaving SOLID mode drops the lock: a later entry must start from the
            // segment's own noise, not a stale anchor.
            _anchorReady = false;
            return;
        }

        // dt is capped at 0.25 s; while transmitting, an existing anchor is held unchanged.
        float dt = Math.Clamp(now - _anchorLastNow, 0f, 0.25f);
        _anchorLastNow = now;
        if (state.Transmitting && _anchorReady) return;

        // Use the received segment's bins once a row has arrived, the state's bins before.
        bool useTimelineBounds = _traceMap.SpanHz > 0;
        // Bounds are clamped to the bin array and last never falls below first.
        int first = Math.Clamp(useTimelineBounds ? _first : state.FirstBin, 0, ScopeSignalProcessor.BinCount - 1);
        int last = Math.Clamp(useTimelineBounds ? _last : state.LastBin, first, ScopeSignalProcessor.BinCount - 1);
        // 15th percentile of the visible bins.
        Array.Clear(_anchorHistogram);
        for (int bin = first; bin <= last; bin++)
            _anchorHistogram[(int)(Math.Clamp(_row[bin], 0f, 1f) * 255f)]++;

        // The 15% quota is at least one bin; 400 bins give 60.
        int quota = Math.Max(1, (last - first + 1) * 15 / 100);
        int n = 0, bin8 = 0;
        // Walks buckets until the running count reaches the quota; the quantile is that bucket
        // over 255, and 255 if the walk ends.
        while (bin8 < 255) { n += _anchorHistogram[bin8]; if (n >= quota) break; bin8++; }
        float quantile = bin8 / 255f;

        float localSpan = AnchorScale;
        float localFloor = quantile;
        // Snaps when not yet set, when the display span changed, or when the floor moves by more
        // than 0.12; otherwise it glides.
        if (!_anchorReady || _anchorSpanHz != state.DisplaySpanHz || Math.Abs(localFloor - _anchorFloor) > AnchorSnap)
        {
            _anchorFloor = localFloor; _anchorSpan = localSpan; _anchorSpanHz = state.DisplaySpanHz; _anchorReady = true;
            return;
        }
        // With a 20 s time constant a 16 ms frame moves the floor by about 0.08% of the gap.
        float a = 1f - MathF.Exp(-dt / AnchorSeconds);
        _anchorFloor += (localFloor - _anchorFloor) * a;
        _anchorSpan += (localSpan - _anchorSpan) * a;
    }
    private float UpdateTxMountain(ScopeRenderState state, float dt)
    {
        // The mountain exists only in SOLID mode with the transmit mountain enabled.
        bool enabled = ScopeLayoutSetting.SolidSpectrum && ScopeLayoutSetting.TxMountain;
        float target = enabled && state.Transmitting ? 1f : 0f;
        // Eases towards 1 or 0 with a 0.1 s time constant and snaps within 0.004.
        _mountainMix += (target - _mountainMix) * (1 - MathF.Exp(-dt / MountainSeconds));
        if (Math.Abs(target - _mountainMix) < 0.004f) _mountainMix = target;
        if (!enabled)
        {
            _mountainMix = 0f;
            _mountainWallLeft = _mountainWallRight = 0f;
            return 0f;
        }
        if (_mountainMix <= 0f && !state.Transmitting)
        {
            _mountainWallLeft = _mountainWallRight = 0f;
            return 0f;
        }

        // Reads values Render already placed in this frame's constants: the trace mapping, the
        // passband edges and the TX frame mapping set just before this call.
        Vector4 constants = _settings[1];
        Vector4 map = _layerSettings[8];
        float left = _settings[3].Y;
        float right = _settings[3].Z;
        if (right < left) (left, right) = (right, left);
        float displaySpan = Math.Max(1f, right - left);
        bool hasFrames = map.Y > 0f;

        // Returns a 0..1 level at a relative frequency: the smoothed transmit fill when no TX
        // frame is mapped, otherwise the interpolated TX bin scaled so 3/255 maps to 0 and 113/255
        // to 1; a power of 0.25 gives about 0.55.
        float Grass(float hz)
        {
            if (!hasFrames) return Math.Clamp(_txFill, 0f, 1f);
            float fractional = Math.Clamp(map.Z + ((hz - map.X) / map.Y) * (map.W - map.Z), map.Z, map.W);
            int lower = Math.Clamp((int)fractional, 0, ScopeSignalProcessor.BinCount - 1);
            int upper = Math.Min(lower + 1, ScopeSignalProcessor.BinCount - 1);
            float power = _txLive[lower] + (_txLive[upper] - _txLive[lower]) * (fractional - lower);
            return Math.Clamp((power * 255f - 3f) / 110f, 0f, 1f);
        }

        float wallTargetLeft = 0f;
        // Samples the passband at 25 evenly spaced points and keeps the loudest as the wall
        // target.
        for (int sample = 0; sample <= 24; sample++)
            wallTargetLeft = Math.Max(wallTargetLeft,
                Grass(left + displaySpan * sample / 24f));
        // The wall rises fast on PTT and releases more slowly when the carrier drops.
        if (!state.Transmitting) wallTargetLeft = 0f;
        // The wall rises with a 30 ms time constant and falls with 220 ms.
        _mountainWallLeft += (wallTargetLeft - _mountainWallLeft) *
            (1f - MathF.Exp(-dt / (wallTargetLeft > _mountainWallLeft ? 0.03f : 0.22f)));
        _mountainWallRight = _mountainWallLeft;

        _mountainRoll += dt;
        // New grass targets are drawn when a new TX frame arrives or every 90 ms; squaring the
        // uniform draw favours low values.
        if (!ReferenceEquals(state.TxFrame?.Bins, _mountainFrame) || _mountainRoll > 0.09f)
        {
            _mountainFrame = state.TxFrame?.Bins;
            _mountainRoll = 0f;
            for (int index = 0; index < ScopeSignalProcessor.BinCount; index++)
            {
                float draw = _mountainRandom.NextSingle();
                _mountainGrassTarget[index] = draw * draw;
            }
        }
        float smooth = 1f - MathF.Exp(-dt / 0.030f);
        // The wall covers the passband width about its centre; the haze reach is the larger of 30%
        // of the passband and 0.6% of the display span, so 2400 Hz inside 100 kHz gives 720 Hz.
        float halfWall = MountainWallShare * displaySpan;
        float haze = Math.Max(displaySpan * 0.30f,
            0.006f * Math.Max(1f, state.DisplaySpanHz));
        float spectrumSpan = Math.Max(1f, constants.W - constants.Z);
        for (int index = 0; index < ScopeSignalProcessor.BinCount; index++)
        {
            _mountainGrass[index] += (_mountainGrassTarget[index] - _mountainGrass[index]) * smooth;
            // Maps the bin back to a frequency offset using the same window as the trace.
            float hz = constants.X + (index - constants.Z) / spectrumSpan * constants.Y;
            float center = 0.5f * (left + right);
            float distance = MathF.Abs(hz - center);
            int slot = 850 + index;
            float grass = _mountainGrass[index];
            if (distance <= halfWall)
            {
                // Inside the wall the height falls from full at the centre to half at the wall
                // edge, shaped by the 1.3 power.
                float side = 0.5f + 0.5f * MathF.Pow(1f - distance / halfWall, 1.30f);
                _layerTrace[slot].Y = 0;
                _layerTrace[slot].Z = Math.Clamp(_mountainWallLeft * side * (0.62f + 0.46f * grass), 0f, 1f);
            }
            else
            {
                float outside = distance - halfWall;
                float wallEdge = 0.62f + 0.46f * grass;
                float grassEdge = 0.22f + 1.05f * grass;
                // Outside the wall the glow decays exponentially with distance and blends from the
                // wall-edge to the grass-edge weight over a quarter passband.
                float reach = Math.Clamp(outside / (0.25f * displaySpan), 0f, 1f);
                _layerTrace[slot].Y = _mountainWallLeft * 0.5f * MathF.Exp(-outside / haze) *
                    (wallEdge + (grassEdge - wallEdge) * reach);
                _layerTrace[slot].Z = 0f;
            }
        }
        // A very small floor distinguishes "enabled but mute" from disabled in the D3D
        // compositor without making the feature read as active.
        return Math.Max(_mountainMix, 0.0001f);
    }

    /// <summary>
    /// Runs the energy, two bloom and composite passes; the energy field persists between frames in
    /// the two ping-pong textures.
    /// </summary>
    private unsafe void RenderLayered(ScopeRenderState state, float now)
    {
        EnsureLayeredTargets();
        // Coming back from the single pass clears the field and restarts the spring and clock.
        if (!_layerActive)
        {
            // Clear the field and reset the spring so re-entering the layered renderer never
            // composites a stale field.
            ClearEnergyField();
            _layerSpringReset = true;
            _layerLastNow = 0f;
            _layerActive = true;
        }
        // First frame uses 1/60 s; later frames clamp dt to 2 ms–0.1 s.
        float dt = _layerLastNow > 0f ? Math.Clamp(now - _layerLastNow, 0.002f, MountainSeconds) : 1f / 60f;
        _layerLastNow = now;
        var window = new ScopeFrequencyTransform(state.DisplayLeftHz, state.DisplaySpanHz);
        if (window != _layerWindow)
        {
            // The energy field lives in display-column space, so a pan or zoom clears it.
            ClearEnergyField();
            _layerWindow = window;
        }
        bool solid = ScopeLayoutSetting.SolidSpectrum && ScopeLayoutSetting.SolidLiveFloor;
        // At 1/60 s the SOLID live floor rises with alpha about 0.31 and falls with about 0.10;
        // outside that mode both use about 0.076.
        float solidFallAlpha = 1f - MathF.Exp(-dt / (solid ? LiveFallSeconds : SolidLiveSeconds));
        float solidRiseAlpha = solid ? 1f - MathF.Exp(-dt / LiveRiseSeconds) : solidFallAlpha;
        for (int i = 0; i < ScopeSignalProcessor.BinCount; i++)
        {
            float target = _trace[i].X;
            // On reset the spring jumps to the target with zero velocity and the live floor to the
            // newest row.
            if (_layerSpringReset) { _layerSpring[i] = target; _layerVelocity[i] = 0; _solidLive[i] = _row[i]; }
            else SpringStep(ref _layerSpring[i], ref _layerVelocity[i], target, dt, 5.5f, 1.9f);
            // The live floor rises faster than it falls while SOLID.
            float step = _row[i] - _solidLive[i];
            _solidLive[i] += step * (step > 0 ? solidRiseAlpha : solidFallAlpha);
            // Texel: spring level, peak hold, live floor, spring velocity.
            _layerTrace[i] = new Vector4(_layerSpring[i], _trace[i].Y, _solidLive[i], _layerVelocity[i]);
        }
        if (ScopeLayoutSetting.SolidSpectrum)
        {
            // Contrast stretch: each solid bin diverges from the mean of its neighbours.
            for (int i = 0; i < ScopeSignalProcessor.BinCount; i++)
            {
                float neighbours = 0.5f * (
                    _solidLive[Math.Max(0, i - 1)] + _solidLive[Math.Min(ScopeSignalProcessor.BinCount - 1, i + 1)]);
                // A live value of 0.5 with neighbours averaging 0.3 becomes 0.5 + 0.35 × 0.2 =
                // 0.57.
                _layerTrace[i].Z = _solidLive[i] + SolidPeakContrast * (_solidLive[i] - neighbours);
            }
        }
        _layerSpringReset = false;
        // Transmit data is used only with a full-length frame and a positive span; otherwise it
        // and its mapping are cleared.
        if (state.Transmitting && state.TxFrame is { } tx && tx.Bins.Length >= ScopeSignalProcessor.BinCount && tx.SpanHz > 0)
        {
            float txAlpha = 1f - MathF.Exp(-dt / TxLiveSeconds);
            for (int i = 0; i < ScopeSignalProcessor.BinCount; i++)
            {
                _txLive[i] += (tx.Bins[i] - _txLive[i]) * txAlpha;
                _layerTrace[ScopeSignalProcessor.BinCount + i] = new Vector4(_txLive[i], 0, 0, 0);
            }
            // Without an explicit left edge the window is centred on the TX frequency.
            long txLeft = tx.WindowLeftHz ?? tx.CenterHz - tx.SpanHz / 2;
            _layerSettings[8] = new Vector4(RelativeHz(txLeft, state.DisplayLeftHz), tx.SpanHz, tx.FirstBin, tx.LastBin);
        }
        else
        {
            Array.Clear(_txLive); Array.Clear(_layerTrace, ScopeSignalProcessor.BinCount, ScopeSignalProcessor.BinCount);
            _layerSettings[8] = default;
        }
        float mountain = UpdateTxMountain(state, dt);
        if (mountain > 0f && _layerSettings[8].Y > 0f)
        {
            for (int i = 0; i < ScopeSignalProcessor.BinCount; i++)
            {
                // Sharpens transmit bins against the mean of the four nearest neighbours, clamped
                // to 0..1.
                float local = 0.25f * (
                    _txLive[Math.Max(0, i - 1)] + _txLive[Math.Min(ScopeSignalProcessor.BinCount - 1, i + 1)] +
                    _txLive[Math.Max(0, i - 2)] + _txLive[Math.Min(ScopeSignalProcessor.BinCount - 1, i + 2)]);
                _layerTrace[ScopeSignalProcessor.BinCount + i].X = Math.Clamp(_txLive[i] + 1.4f * (_txLive[i] - local), 0f, 1f);
            }
        }
        fixed (Vector4* data = _layerTrace) _context.UpdateSubresource(_layerTraceTexture!, 0, null, (nint)data, ScopeSignalProcessor.BinCount * 16, 0);

        // Reads the energy written last frame and writes the other texture.
        int previous = _layerPing, target2 = 1 - _layerPing;
        _context.OMSetBlendState(null); _context.OMSetDepthStencilState(null); _context.RSSetState(null);
        _context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        _context.VSSetShader(_vertex); _context.PSSetConstantBuffer(0, _constants); _context.PSSetConstantBuffer(1, _layerConstants);
        _context.PSSetSampler(0, _layerSampler);
        // Slots 0–3 from the main set, 4 the layered trace, 5 and 6 per pass, 7 the palette, 8
        // interpolated history, 9 coverage.
        var views = new ID3D11ShaderResourceView[10];
        Array.Copy(_views, views, 4);
        views[4] = _layerTraceView;
        views[7] = _paletteLutView;
        views[8] = _views[8];
        views[9] = _views[9];
        // Slots 1 and 2 are overwritten below, after this call has zeroed them.
        ApplyEffectSettings(_layerSettings, ScopeEffectSetting.Current, dt, _layerHeight);
        _txFill = TxVisualiserMath.Smooth(_txFill, state.TxLevel, dt, state.Transmitting);
        _txDrive = TxVisualiserMath.Smooth(_txDrive, state.TxDrive, dt, state.Transmitting);
        if (state.Transmitting != _tracedTransmitting) { _tracedTransmitting = state.Transmitting; FT710Remote.Infrastructure.TxVisualTrace.Log("render", state.Transmitting); }
        // The TS scope is never blanked during transmit.
        float txBlankTarget = state.Transmitting && !ThemeManager.UsesTsScope ? 1f : 0f;
        _txBlank += (txBlankTarget - _txBlank) * (1 - MathF.Exp(-dt / TxBlankSeconds));
        if (Math.Abs(txBlankTarget - _txBlank) < 0.004f) _txBlank = txBlankTarget;
        _layerSettings[1] = new Vector4(_crashCalm, _txFill, _txDrive, _txBlank);
        _layerSettings[7] = new Vector4(
            ScopeLayoutSetting.SolidSpectrum ? 1f : 0f,
            (float)ScopeLayoutSetting.SolidColours,
            SolidFollowsPalette(SpectrumPaletteSetting.Palette.Kind) ? 1f : 0f,
            mountain);
        // Decays the crash calm after its value has gone into this frame's constants.
        _crashCalm *= MathF.Exp(-dt / CrashCalmSeconds); if (_crashCalm < 1e-3f) _crashCalm = 0;
        fixed (Vector4* data = _layerSettings) _context.UpdateSubresource(_layerConstants!, 0, null, (nint)data, 0, 0);

        // Inputs are unbound before each new target, since a texture cannot be bound as shader
        // input and render target at once.
        _context.PSUnsetShaderResources(0, 10);
        _context.OMSetRenderTargets(_layerEnergyTarget[target2], null);
        _context.RSSetViewport(new Viewport(_layerWidth, _layerHeight));
        // Energy pass: last frame's energy and the final bloom texture feed the new energy.
        views[5] = _layerEnergyView[previous]; views[6] = _layerBloomView[1];
        _context.PSSetShaderResources(0, views); _context.PSSetShader(_layerEnergyShader); _context.Draw(3, 0);

        _layerSettings[2] = new Vector4(1.4f / _layerWidth, 3f / _layerHeight, 1f, 0f);
        fixed (Vector4* data = _layerSettings) _context.UpdateSubresource(_layerConstants!, 0, null, (nint)data, 0, 0);
        _context.PSUnsetShaderResources(0, 10);
        _context.OMSetRenderTargets(_layerBloomTarget[0], null);
        _context.RSSetViewport(new Viewport(_layerBloomWidth, _layerBloomHeight));
        // First bloom pass downsamples the new energy into bloom texture 0.
        views[5] = _layerEnergyView[target2]; views[6] = _layerBloomView[1];
        _context.PSSetShaderResources(0, views); _context.PSSetShader(_layerBloomShader); _context.Draw(3, 0);

        _layerSettings[2] = new Vector4(2f / _layerBloomWidth, 2f / _layerBloomHeight, 0f, 1f);
        fixed (Vector4* data = _layerSettings) _context.UpdateSubresource(_layerConstants!, 0, null, (nint)data, 0, 0);
        _context.PSUnsetShaderResources(0, 10);
        // Second bloom pass keeps the bloom shader and viewport, with its own steps, writing bloom
        // texture 1.
        _context.OMSetRenderTargets(_layerBloomTarget[1], null);
        views[5] = _layerBloomView[0]; views[6] = _layerEnergyView[target2];
        _context.PSSetShaderResources(0, views); _context.Draw(3, 0);

        _context.PSUnsetShaderResources(0, 10);
        // Composite to the back buffer at full size from the new energy and final bloom.
        _context.OMSetRenderTargets(_target, null); _context.RSSetViewport(new Viewport(_width, _height));
        views[5] = _layerEnergyView[target2]; views[6] = _layerBloomView[1];
        _context.PSSetShaderResources(0, views); _context.PSSetShader(_layerCompositeShader); _context.Draw(3, 0);
        _layerPing = target2;
    }

    private unsafe void UploadPaletteLutIfChanged()
    {
        // Uploads two rows of 1024 float4 only when the palette version changes.
        int version = SpectrumPaletteSetting.LutVersion;
        if (version == _paletteLutVersion) return;
        fixed (float* data = SpectrumPaletteSetting.Palette.GpuLut)
            _context.UpdateSubresource(_paletteLut!, 0, null, (nint)data,
                1024 * 16, 0);
        _paletteLutVersion = version;
    }
    /// <summary>
    /// Returns tightly packed BGRA bytes; rows are copied one by one because the mapped row pitch
    /// may be wider than width × 4.
    /// </summary>
    private byte[] ReadPixels()
    {
        using var backBuffer = _swap.GetBuffer<ID3D11Texture2D>(0);
        var description = backBuffer.Description;
        description.Usage = ResourceUsage.Staging; description.BindFlags = BindFlags.None; description.CPUAccessFlags = CpuAccessFlags.Read; description.MiscFlags = ResourceOptionFlags.None;
        using var staging = _device.CreateTexture2D(description);
        _context.CopyResource(staging, backBuffer);
        _context.Map(staging, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None, out MappedSubresource map).CheckError();
        try
        {
            var pixels = new byte[(int)_width * (int)_height * 4];
            for (int row = 0; row < _height; row++) Marshal.Copy(map.DataPointer + row * (int)map.RowPitch, pixels, row * (int)_width * 4, (int)_width * 4);
            return pixels;
        }
        finally { _context.Unmap(staging, 0); }
    }
    /// <summary>
    /// Clears the Direct2D target first, frees the back-buffer references, then the layered
    /// objects, then everything in _resources newest first; it also runs on a partly built renderer
    /// from the constructor.
    /// </summary>
    public void Dispose()
    {
        // Detach the render target from the Direct2D context before disposing either.
        if (_textContext != null) _textContext.Target = null;
        _textTarget?.Dispose(); _textTarget = null!;
        _target?.Dispose(); _target = null!;
        ReleaseLayered();
        for (int i = _resources.Count - 1; i >= 0; i--) _resources[i].Dispose();
        _resources.Clear();
    }
}
