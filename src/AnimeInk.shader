// Ink and paint over the whole picture, drawn by Ink's command buffer from the copy _AnimeScene
// with the vectors that Ink.Before sets:
//   _AnimeInk   line width in px, line strength, fold threshold, reach in m
//   _AnimePaint step in stops (0: no paint), smoothing strength, colour strength, Show
//   _AnimeHow   reversed Z, Grain, patch radius in px (0: no paint), building's depth kept
//   _AnimeMore  tones, Lean, FadeFrom
// Lines where the depth folds or steps by more than the threshold, fading out from FadeFrom of
// the reach to the reach. Paint smooths the grain into patches without crossing a line, pulls
// brightness toward steps of `step` stops, and scales the colour.
Shader "AnimeLook/Ink"
{
    SubShader
    {
        Cull Off ZWrite Off ZTest Always

        Pass
        {
            CGPROGRAM
            #pragma vertex Sheet
            #pragma fragment Paint
            #include "UnityCG.cginc"

            sampler2D _AnimeScene;
            sampler2D _CameraDepthTexture;
            sampler2D _AnimeBehind;
            float4 _AnimeInk, _AnimePaint, _AnimeHow, _AnimeMore;

            struct Varyings
            {
                float4 position : SV_POSITION;
                float2 uv : TEXCOORD0;
            };

            // The sheet's corners are already in clip space.
            Varyings Sheet(float4 vertex : POSITION)
            {
                Varyings o;
                o.position = float4(vertex.xy, 0, 1);
                o.uv = vertex.xy * 0.5 + 0.5;
                #if UNITY_UV_STARTS_AT_TOP
                o.uv.y = 1 - o.uv.y;
                #endif
                return o;
            }

            // The depth in metres: the nearer of the craft's and, where it is kept, the building's.
            float Depth(float2 uv)
            {
                float raw = tex2D(_CameraDepthTexture, uv).r;
                if (_AnimeHow.w > 0.5)
                {
                    float behind = tex2D(_AnimeBehind, uv).r;
                    raw = _AnimeHow.x > 0.5 ? max(raw, behind) : min(raw, behind);
                }
                return LinearEyeDepth(raw);
            }

            // How sharply the depth folds or steps across this pixel, against its own depth.
            float Edge(float2 uv, float2 px, float middle)
            {
                float across = Depth(uv - float2(px.x, 0)) + Depth(uv + float2(px.x, 0)) - 2 * middle;
                float down = Depth(uv - float2(0, px.y)) + Depth(uv + float2(0, px.y)) - 2 * middle;
                return max(abs(across), abs(down)) / middle;
            }

            float Luma(float3 c) { return dot(c, float3(0.2126, 0.7152, 0.0722)); }

            float4 Paint(Varyings i) : SV_Target
            {
                float2 texel = 1 / _ScreenParams.xy;
                float3 colour = tex2D(_AnimeScene, i.uv).rgb;
                float middle = Depth(i.uv);
                float fold = _AnimeInk.z, reach = _AnimeInk.w, from = _AnimeMore.z * reach;

                // The grain smoothed into patches: samples on a ring of the patch's radius count
                // as they match in colour (by Grain) and lie on the middle's surface, where its
                // slope says, so that no patch crosses a line.
                if (_AnimeHow.z > 0)
                {
                    float2 slope = 0.5 * float2(
                        Depth(i.uv + float2(texel.x, 0)) - Depth(i.uv - float2(texel.x, 0)),
                        Depth(i.uv + float2(0, texel.y)) - Depth(i.uv - float2(0, texel.y)));
                    float3 sum = colour;
                    float weight = 1;
                    for (int k = 0; k < 8; k++)
                    {
                        float2 offset = float2(cos(k * 0.785398), sin(k * 0.785398)) * _AnimeHow.z;
                        float2 at = i.uv + offset * texel;
                        float3 c = tex2D(_AnimeScene, at).rgb;
                        float3 d = c - colour;
                        float off = abs(Depth(at) - middle - dot(slope, offset)) / middle;
                        float w = exp(-_AnimeHow.y * dot(d, d)) * (off < fold * _AnimeHow.z ? 1 : 0);
                        sum += c * w;
                        weight += w;
                    }
                    colour = lerp(colour, sum / weight, _AnimePaint.y);
                }

                // Brightness drawn toward steps of `step` stops by `tones`, leaning to the darker
                // step by Lean.
                if (_AnimePaint.x > 0)
                {
                    float luma = max(Luma(colour), 1e-4);
                    float stops = log2(luma) / _AnimePaint.x;
                    float stepped = exp2(floor(stops + 0.5 - _AnimeMore.y * _AnimeMore.x) * _AnimePaint.x);
                    colour *= lerp(1, stepped / luma, _AnimeMore.x);
                }

                colour = max(0, lerp(Luma(colour).xxx, colour, _AnimePaint.z));

                // The lines, at the width asked, fading out toward the reach.
                float edge = Edge(i.uv, _AnimeInk.x * texel, middle);
                float ink = _AnimeInk.y * saturate(edge / fold - 1) * (1 - saturate((middle - from) / max(reach - from, 1e-3)));
                // Show draws the lines alone, on white.
                if (_AnimePaint.w > 0) colour = 1;
                return float4(colour * (1 - ink), 1);
            }
            ENDCG
        }
    }
}
