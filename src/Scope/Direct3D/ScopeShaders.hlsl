// The scope's single-pass shaders: the spectrum trace above the seam, the waterfall below it.
// ScopeD3DRenderer compiles this file at run time (vs_5_0 / ps_5_0) and draws one full-screen
// triangle with Draw(3). Its constants and textures are the ones the renderer binds:
//   b0  S[15]  S[0]  (0, display span Hz, width px, height px)
//              S[1]  trace window: (left Hz from display left, span Hz, first bin, last bin)
//              S[2]  (level low, level high, scroll fraction, visible row count)
//              S[3]  (marker Hz, passband left Hz, passband right Hz, contrast), Hz from display left
//              S[4]  (grid 0/1/2, axis, fill, shadows)   S[5] (time s, peak, px per DIP, rows over the waterfall)
//              S[6]  (level dB + 15, -, CW zero, palette id)
//              S[7]  (night sky, passband left px, passband right px, flash)
//              S[8]  (trace anti-alias, core width px, dither, sampling mode)   S[9] backdrop rgb, w = has one
//              S[10] (seam share or 0 for 0.42, top clearance px, passband style, theme style)
//              S[11] split TX passband (left px, right px, marker px, on)   S[12] (glass, rain, rain speed, rain intensity)
//              S[13] SOLID (depth, on, floor, top)   S[14] axis strip (rgb, top as share of height, or w < 0: none)
//   t0 history levels 850x2048 (row = slot)   t1 row metadata 3x2048   t2 trace (average, peak) 850x1
//   t3 visible rows, newest first: (slot, left Hz from display left, span Hz)   t7 palette LUT 1024x2
//   t8 half-way history rows   t9 newest coverage (level, display value, valid)   s0 linear clamp

cbuffer Scope : register(b0) { float4 S[15]; };

Texture2D<float> History : register(t0);
Texture2D<float4> Meta : register(t1);
Texture2D<float2> Trace : register(t2);
Texture2D<float4> Visible : register(t3);
Texture2D<float4> Lut : register(t7);
Texture2D<float> Interpolated : register(t8);
Texture2D<float4> Coverage : register(t9);
SamplerState Linear : register(s0);

static const float Bins = 850.0;

struct VsOut
{
    float4 Position : SV_Position;
    float2 Uv : TEXCOORD0;
};

// One triangle that covers the target: vertices 0, 1, 2 at uv (0,0), (2,0), (0,2).
VsOut VSMain(uint id : SV_VertexID)
{
    VsOut o;
    o.Uv = float2((id << 1) & 2, id & 2);
    o.Position = float4(o.Uv * float2(2, -2) + float2(-1, 1), 0, 1);
    return o;
}

float Seam() { return S[10].x > 0 ? S[10].x : 0.42; }

// 0 = spectrum ramp, 1 = waterfall ramp.
float3 Palette(float value, float table)
{
    return Lut.SampleLevel(Linear, float2(saturate(value) * (1023.0 / 1024.0) + 0.5 / 1024.0, table * 0.5 + 0.25), 0).rgb;
}

// ScopeDisplayTransform.Create and Apply: the floor between the noise and the 20th percentile by
// the level setting, the range up to the 97th percentile, the 1.8 lift and the contrast.
float DisplayLevel(float raw, float p20, float median, float p80, float p97)
{
    float sigma = max(1.0 / 255.0, (p80 - p20) / 1.683);
    float noiseFloor = median + 1.5 * sigma;
    float referenceFloor = p20 - 0.75 * sigma;
    float travel = (clamp(S[6].x, -30.0, 30.0) + 30.0) / 60.0;
    float level = noiseFloor + (referenceFloor - noiseFloor) * travel;
    float span = max(0.1, p97 - level);
    return saturate(pow(saturate((raw - level) / span), 1.8) * S[3].w);
}

float HistoryLevel(uint slot, float bin, bool halfway)
{
    bin = clamp(bin, 0.0, Bins - 1.0);
    if (S[8].w < 0.5)
        return halfway ? Interpolated.Load(int3((int)round(bin), slot, 0)) : History.Load(int3((int)round(bin), slot, 0));
    int lower = (int)floor(bin);
    int upper = min(lower + 1, (int)Bins - 1);
    float a = halfway ? Interpolated.Load(int3(lower, slot, 0)) : History.Load(int3(lower, slot, 0));
    float b = halfway ? Interpolated.Load(int3(upper, slot, 0)) : History.Load(int3(upper, slot, 0));
    return lerp(a, b, bin - lower);
}

float3 Waterfall(float hz, float rowsDown)
{
    float3 backdrop = S[9].w > 0.5 ? S[9].rgb : float3(0, 0, 0);
    float row = max(0.0, rowsDown - S[2].z);
    uint index = (uint)row;
    if (index < (uint)S[2].w)
    {
        float4 entry = Visible.Load(int3(index, 0, 0));
        uint slot = (uint)entry.x;
        if (hz >= entry.y && hz <= entry.y + entry.z)
        {
            float4 bins = Meta.Load(int3(0, slot, 0));
            float4 stats = Meta.Load(int3(1, slot, 0));
            float4 more = Meta.Load(int3(2, slot, 0));
            float bin = bins.z + (hz - entry.y) / entry.z * (bins.w - bins.z);
            // Smoothed sampling shows the half-way row in the older half of each row.
            bool halfway = S[8].w > 1.5 && more.w > 0.5 && frac(row) >= 0.5;
            float value = DisplayLevel(HistoryLevel(slot, bin, halfway), stats.y, stats.z, stats.w, more.x);
            return max(Palette(value, 1.0), backdrop * (1.0 - value));
        }
    }
    // No row covers this frequency: what the newest rows last saw there, faded with age.
    float4 covered = Coverage.SampleLevel(Linear, float2(saturate(hz / max(1.0, S[0].y)), 0.5), 0);
    return covered.z > 0.5 ? Palette(covered.y, 1.0) : backdrop;
}

float3 Spectrum(float2 p, float hz, float seamY)
{
    float3 colour = S[9].w > 0.5 ? S[9].rgb : float3(0.01, 0.015, 0.02);
    float top = S[10].y;
    float height = max(1.0, seamY - top);
    float bin = S[1].z + (hz - S[1].x) / max(1.0, S[1].y) * (S[1].w - S[1].z);
    if (bin >= S[1].z && bin <= S[1].w)
    {
        float2 levels = Trace.SampleLevel(Linear, float2((bin + 0.5) / Bins, 0.5), 0);
        float span = max(0.01, S[2].y - S[2].x);
        float traceY = seamY - saturate((levels.x - S[2].x) / span) * height;
        float peakY = seamY - saturate((levels.y - S[2].x) / span) * height;
        float level = saturate((seamY - p.y) / height);
        if (p.y > traceY && S[4].z > 0.5)
            colour = lerp(colour, Palette(level, 0.0), 0.55);
        float core = max(0.5, S[8].y);
        float edge = S[8].x > 0.5 ? 1.0 : 0.0;
        colour = lerp(colour, Palette(1.0, 0.0), saturate(core + edge - abs(p.y - traceY)));
        if (S[5].y > 0.5)
            colour = lerp(colour, Palette(0.8, 0.0), 0.6 * saturate(1.0 - abs(p.y - peakY)));
    }
    if (S[4].x > 0.5)
    {
        float gridX = frac(p.x / S[0].z * 10.0) * S[0].z / 10.0;
        float gridY = frac((seamY - p.y) / height * 4.0) * height / 4.0;
        if (gridX < 1.0 || gridY < 1.0) colour += 0.05;
    }
    return colour;
}

float4 ScopePixel(float2 p)
{
    float width = S[0].z, height = S[0].w;
    float seamY = Seam() * height;
    float hz = p.x / width * S[0].y;
    float stripTop = S[14].w * height;
    if (S[14].w >= 0 && p.y >= stripTop && p.y < stripTop + 14.0 * max(1.0, S[5].z))
        return float4(S[14].rgb, 1);

    float3 colour = p.y < seamY
        ? Spectrum(p, hz, seamY)
        : Waterfall(hz, (p.y - seamY) / max(1.0, height - seamY) * S[5].w);

    // The receive passband, the split transmit passband and the tuned marker.
    if (p.x >= S[7].y && p.x <= S[7].z) colour = lerp(colour, float3(0.3, 0.6, 0.7), p.y < seamY ? 0.12 : 0.05);
    if (S[11].w > 0.5 && p.x >= S[11].x && p.x <= S[11].y) colour = lerp(colour, float3(0.9, 0.25, 0.2), 0.10);
    float markerX = S[3].x / max(1.0, S[0].y) * width;
    if (abs(p.x - markerX) < 0.75) colour = lerp(colour, float3(0.9, 0.3, 0.25), 0.8);
    colour += S[7].w * 0.25;
    if (S[8].z > 0.5) colour += (frac(sin(dot(p, float2(12.9898, 78.233))) * 43758.5453) - 0.5) / 255.0;
    return float4(saturate(colour), 1);
}

float4 PSMain(VsOut i) : SV_Target
{
    return ScopePixel(i.Position.xy);
}
