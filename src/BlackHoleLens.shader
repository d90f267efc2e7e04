// Full-screen raytracing of the pair, drawn over the camera image by the lens feature (URP's Full
// Screen Pass). SimulationManager.UpdateLensMaterial sets every property each frame.
Shader "Custom/BlackHoleLens"
{
    SubShader
    {
        Tags { "RenderType" = "Opaque" "RenderPipeline" = "UniversalPipeline" }
        ZWrite Off Cull Off ZTest Always

        Pass
        {
            Name "BlackHoleLens"

            HLSLPROGRAM
            #pragma vertex Vert
            #pragma fragment Frag

            // Unity's globals: the camera image and the camera.
            Texture2D _BlitTexture;
            SamplerState sampler_LinearClamp;
            float3 _WorldSpaceCameraPos;
            float4 _ScreenParams;
            float4x4 unity_MatrixVP;
            float4x4 unity_MatrixInvVP;

            float4 _PosA, _PosB;
            float _MassA, _MassB, _BodyTypeA, _BodyTypeB;
            float _RadiusA, _RadiusB, _RadiusC, _IsNSC;
            float _SpinA, _SpinB, _SpinBoost, _MaxSteps;
            float _DiskRadiusA, _DiskRadiusB;
            float4 _DiskColorA, _DiskColorB, _DiskColorC;
            float _NoiseScale, _DiskFadePower, _MergeProgress, _ResolutionScale, _IsActive;

            struct Varyings
            {
                float4 positionCS : SV_POSITION;
                float2 uv : TEXCOORD0;
            };

            // One triangle that covers the screen.
            Varyings Vert(uint vertexID : SV_VertexID)
            {
                Varyings o;
                float2 uv = float2((vertexID << 1) & 2, vertexID & 2);
                o.positionCS = float4(uv * 2.0 - 1.0, 0.0, 1.0);
                #if UNITY_UV_STARTS_AT_TOP
                uv.y = 1.0 - uv.y;
                #endif
                o.uv = uv;
                return o;
            }

            float Hash(float2 p)
            {
                return frac(sin(dot(p, float2(127.1, 311.7))) * 43758.5453);
            }

            float Noise(float2 p)
            {
                float2 i = floor(p);
                float2 f = frac(p);
                f = f * f * (3.0 - 2.0 * f);
                return lerp(lerp(Hash(i), Hash(i + float2(1, 0)), f.x), lerp(Hash(i + float2(0, 1)), Hash(i + float2(1, 1)), f.x), f.y);
            }

            float2 ScreenUV(float3 worldPos)
            {
                float4 clip = mul(unity_MatrixVP, float4(worldPos, 1.0));
                float2 uv = clip.xy / max(abs(clip.w), 1e-5) * 0.5 + 0.5;
                #if UNITY_UV_STARTS_AT_TOP
                uv.y = 1.0 - uv.y;
                #endif
                return saturate(uv);
            }

            // The disk of a body of radius r and mass m at center c, where the ray crosses y = 0 at
            // p; its outer radius is diskRadius in units of the mass, as the horizon is 2m.
            float3 Disk(float3 p, float3 c, float r, float m, float diskRadius, float4 color)
            {
                float outer = m * diskRadius;
                float d = length(p.xz - c.xz);
                if (d < r || d > outer) return 0.0;
                float fade = pow(saturate(1.0 - (d - r) / (outer - r)), _DiskFadePower);
                return lerp(color, _DiskColorC, _MergeProgress).rgb * fade * Noise(p.xz * _NoiseScale);
            }

            // Bends the ray toward a body of mass m and twists it about y with the body's spin.
            float3 Bend(float3 p, float3 dir, float3 c, float m, float spin, float stepLength)
            {
                float3 rel = p - c;
                float r2 = max(dot(rel, rel), 1e-4);
                float3 h = cross(rel, dir);
                dir -= 3.0 * m * dot(h, h) * rel / (r2 * r2 * sqrt(r2)) * stepLength;
                float twist = spin * _SpinBoost * m / r2 * stepLength;
                float s = sin(twist), co = cos(twist);
                return normalize(float3(co * dir.x + s * dir.z, dir.y, -s * dir.x + co * dir.z));
            }

            float4 Frag(Varyings i) : SV_Target
            {
                float4 scene = _BlitTexture.Sample(sampler_LinearClamp, i.uv);
                if (_IsActive < 0.5) return scene;

                float2 cells = max(floor(_ScreenParams.xy * _ResolutionScale), 1.0);
                float2 uv = (floor(i.uv * cells) + 0.5) / cells;
                float2 ndc = uv * 2.0 - 1.0;
                #if UNITY_UV_STARTS_AT_TOP
                ndc.y = -ndc.y;
                #endif
                float4 world = mul(unity_MatrixInvVP, float4(ndc, 0.5, 1.0));
                float3 pos = _WorldSpaceCameraPos;
                float3 dir = normalize(world.xyz / world.w - pos);

                // After the merger the remnant stands in the A slots, where body C is.
                bool merged = _RadiusB <= 0.0;
                float radiusA = merged ? _RadiusC : _RadiusA;
                float typeA = merged ? _IsNSC : _BodyTypeA;
                float3 posA = _PosA.xyz;
                float3 posB = _PosB.xyz;

                float escape = 2.0 * (length(pos - posA) + max(_DiskRadiusA * _MassA, _DiskRadiusB * _MassB));
                float3 light = 0.0;
                int steps = (int)_MaxSteps;
                for (int s = 0; s < steps; s++)
                {
                    float dA = length(pos - posA) - radiusA;
                    float dB = merged ? 1e9 : length(pos - posB) - _RadiusB;
                    if (dA <= 0.0 || dB <= 0.0)
                    {
                        bool hitA = dA <= dB;
                        float3 center = hitA ? posA : posB;
                        if ((hitA ? typeA : _BodyTypeB) < 0.5) return float4(light, 1.0);
                        // A neutron star's surface, lit from the camera.
                        float3 n = normalize(pos - center);
                        return float4(light + float3(0.8, 0.85, 1.0) * (0.3 + 0.7 * saturate(dot(n, -dir))), 1.0);
                    }
                    if (length(pos - _WorldSpaceCameraPos) > escape) break;

                    float stepLength = max(0.5 * min(dA, dB), 0.02 * min(radiusA, merged ? radiusA : _RadiusB) + 0.01);
                    dir = Bend(pos, dir, posA, _MassA, _SpinA, stepLength);
                    if (!merged) dir = Bend(pos, dir, posB, _MassB, _SpinB, stepLength);
                    float3 next = pos + dir * stepLength;

                    if (pos.y * next.y <= 0.0 && pos.y != next.y)
                    {
                        float3 cross0 = lerp(pos, next, pos.y / (pos.y - next.y));
                        light += Disk(cross0, posA, radiusA, _MassA, _DiskRadiusA, _DiskColorA);
                        if (!merged) light += Disk(cross0, posB, _RadiusB, _MassB, _DiskRadiusB, _DiskColorB);
                    }
                    pos = next;
                }

                // The ray escaped: the camera image where it now points.
                float3 sky = _BlitTexture.Sample(sampler_LinearClamp, ScreenUV(_WorldSpaceCameraPos + dir)).rgb;
                return float4(sky + light, 1.0);
            }
            ENDHLSL
        }
    }
}
