// The audio displays' glow (AudioGlowEffect): a soft halo around the bright strokes inside the
// plot, compiled as ps_2_0 when the effect is made. WPF hands colours in premultiplied alpha.

sampler2D Input : register(s0);
float2 Step : register(c0);      // one pixel, in texture coordinates
float2 Start : register(c1);     // the plot's top-left
float2 End : register(c2);       // the plot's bottom-right
float Spectrum : register(c3);   // 1 for the AF bars: their glow rises, it does not hang below

float4 main(float2 uv : TEXCOORD) : COLOR
{
    float4 colour = tex2D(Input, uv);
    float2 across = float2(Step.x * 2, 0);
    float2 up = float2(0, Step.y * 2);
    float2 down = up * (1 - Spectrum);
    float4 glow = tex2D(Input, uv + across) + tex2D(Input, uv - across)
        + tex2D(Input, uv + up) + tex2D(Input, uv - down)
        + tex2D(Input, uv + across + up) + tex2D(Input, uv - across + up)
        + tex2D(Input, uv + across - down) + tex2D(Input, uv - across - down);
    // Outside the plot (labels, frame) the picture passes through untouched.
    float inside = step(Start.x, uv.x) * step(Start.y, uv.y) * step(uv.x, End.x) * step(uv.y, End.y);
    return colour + glow * (0.6 / 8) * (1 - colour.a) * inside;
}
