// The layered renderer's passes, compiled after ScopeShaders.hlsl in one source (its constants,
// textures, VSMain and ScopePixel come from there). Per frame: PSEnergy writes the trace's
// persistent energy field over the spectrum area, PSBloom first shrinks it and then blurs it,
// PSComposite draws the single-pass scope and lays the energy and bloom over the spectrum.
//   b1  L[9]  L[0] (dt, persistence, -, energy height px)   L[1] (crash calm, TX fill, TX drive, TX blank)
//             L[2] bloom pass: (texel x, texel y, downsample, blur)   L[3] baseline   L[4] signal lighting
//             L[5] (core, edge, persistence on, persistence intensity)   L[6] (threshold, lightning, strength, frequency)
//             L[7] (SOLID, colours, follows palette, mountain)   L[8] TX window (left Hz, span Hz, first, last)
//   t4 layer trace 850x2 (spring level, peak, live floor, velocity; row 1 TX)   t5 energy   t6 bloom

cbuffer Layer : register(b1) { float4 L[9]; };

Texture2D<float4> LayerTrace : register(t4);
Texture2D<float4> Energy : register(t5);
Texture2D<float4> Bloom : register(t6);

float4 PSEnergy(VsOut i) : SV_Target
{
    float2 uv = i.Uv;
    float hz = uv.x * S[0].y;
    float bin = S[1].z + (hz - S[1].x) / max(1.0, S[1].y) * (S[1].w - S[1].z);
    float previous = Energy.SampleLevel(Linear, uv, 0).r;
    // The field fades with the persistence time; L[0].y is 2.2 at the default 1.5 s.
    float decay = exp(-L[0].x * 2.2 / max(0.1, L[0].y));
    float fresh = 0;
    if (bin >= S[1].z && bin <= S[1].w)
    {
        float spring = LayerTrace.SampleLevel(Linear, float2((bin + 0.5) / Bins, 0.25), 0).x;
        float level = saturate((spring - S[2].x) / max(0.01, S[2].y - S[2].x));
        float distance = abs((1.0 - uv.y) - level) * L[0].w;
        fresh = exp(-distance * distance / 8.0) * (1.0 - L[1].w);
    }
    float energy = max(previous * decay * L[5].z * L[5].w, fresh);
    return float4(energy, energy, energy, 1);
}

float4 PSBloom(VsOut i) : SV_Target
{
    float2 texel = L[2].xy;
    float4 sum = 0;
    if (L[2].z > 0.5)
    {
        // Shrink: four taps around the pixel's footprint.
        sum += Energy.SampleLevel(Linear, i.Uv + texel * float2(-0.5, -0.5), 0);
        sum += Energy.SampleLevel(Linear, i.Uv + texel * float2(0.5, -0.5), 0);
        sum += Energy.SampleLevel(Linear, i.Uv + texel * float2(-0.5, 0.5), 0);
        sum += Energy.SampleLevel(Linear, i.Uv + texel * float2(0.5, 0.5), 0);
        return sum / 4;
    }
    // Blur: a 3x3 tent over the shrunk field.
    for (int y = -1; y <= 1; y++)
        for (int x = -1; x <= 1; x++)
            sum += Energy.SampleLevel(Linear, i.Uv + texel * float2(x, y), 0) * ((2 - abs(x)) * (2 - abs(y)));
    return sum / 16;
}

float4 PSComposite(VsOut i) : SV_Target
{
    float2 p = i.Position.xy;
    float4 colour = ScopePixel(p);
    float seamY = Seam() * S[0].w;
    if (p.y < seamY)
    {
        float2 uv = float2(p.x / S[0].z, p.y / max(1.0, seamY));
        float energy = Energy.SampleLevel(Linear, uv, 0).r;
        float bloom = Bloom.SampleLevel(Linear, uv, 0).r;
        float3 glow = Palette(0.85, 0.0);
        colour.rgb += glow * (energy * 0.5 * L[5].x + bloom * 0.6 * L[4].w * L[4].x);
        // Transmit blanks the receive spectrum and shows the drive level as a bar.
        colour.rgb *= 1.0 - 0.7 * L[1].w;
        if (L[1].w > 0.01 && p.y > seamY * (1.0 - L[1].y)) colour.rgb += float3(0.25, 0.06, 0.04) * L[1].w;
    }
    return float4(saturate(colour.rgb), 1);
}
