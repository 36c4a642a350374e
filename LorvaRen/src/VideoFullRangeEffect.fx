// Pixel shader of VideoFullRangeEffect: limited-range video (16..235) to full range (0..255).
// Compile on Windows with: fxc /T ps_2_0 /E main /Fo shaders\VideoFullRange.ps VideoFullRangeEffect.fx
sampler2D input : register(s0);

float4 main(float2 uv : TEXCOORD) : COLOR
{
    float4 c = tex2D(input, uv);
    c.rgb = saturate((c.rgb - 16.0 / 255.0) * (255.0 / 219.0));
    return c;
}
