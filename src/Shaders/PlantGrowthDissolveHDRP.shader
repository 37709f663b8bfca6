// The plant build-in's dissolve, in its plainest working form: unlit texture and colour, clipped along
// the height front at the threshold, with the edge lit in the edge colour.
Shader "Photophil/PlantGrowthDissolveHDRP"
{
    Properties
    {
        _UnlitColor ("Unlit Color", Color) = (1, 1, 1, 1)
        _UnlitColorMap ("Unlit Color Map", 2D) = "white" {}
        _BaseColor ("Base Color", Color) = (1, 1, 1, 1)
        _BaseColorMap ("Base Color Map", 2D) = "white" {}
        _Color ("Color", Color) = (1, 1, 1, 1)
        _MainTex ("Main Texture", 2D) = "white" {}
        _GrowThreshold ("Grow Threshold", Range(0, 1)) = 1
        _GrowDirection ("Grow Direction (1 in, 0 out)", Float) = 1
        _GrowLock ("Grow Lock", Float) = 0
        _GrowOrganDelay ("Organ Delay", Float) = 0
        _GrowNoiseScale ("Noise Scale", Float) = 7.5
        _GrowEdgeWidth ("Edge Width", Range(0.005, 0.2)) = 0.045
        [HDR] _GrowEdgeColor ("Edge Color", Color) = (0.42, 1.05, 0.32, 1.4)
        _GrowBounds ("Bounds (bottom, top)", Vector) = (0, 1, 0, 0)
        _GrowTime ("Time", Float) = 0
        _GrowSway ("Sway", Float) = 0
        _AlphaCutoffEnable ("Alpha Cutoff Enable", Float) = 1
        _SurfaceType ("Surface Type", Float) = 0
        _ZWrite ("ZWrite", Float) = 1
        _SrcBlend ("Src Blend", Float) = 1
        _DstBlend ("Dst Blend", Float) = 0
        _CullMode ("Cull Mode", Float) = 0
    }

    SubShader
    {
        Tags { "RenderPipeline" = "HDRenderPipeline" "RenderType" = "Opaque" "Queue" = "AlphaTest+1" }

        Pass
        {
            Name "ForwardOnly"
            Tags { "LightMode" = "ForwardOnly" }
            Cull [_CullMode]
            ZWrite [_ZWrite]
            Blend [_SrcBlend] [_DstBlend]

            HLSLPROGRAM
            #pragma vertex Vert
            #pragma fragment Frag
            #include "Packages/com.unity.render-pipelines.core/ShaderLibrary/Common.hlsl"

            float4x4 unity_ObjectToWorld;
            float4x4 unity_MatrixVP;
            TEXTURE2D(_BaseColorMap); SAMPLER(sampler_BaseColorMap);
            float4 _BaseColor, _GrowEdgeColor, _GrowBounds;
            float _GrowThreshold, _GrowDirection, _GrowLock, _GrowOrganDelay, _GrowNoiseScale, _GrowEdgeWidth, _GrowTime, _GrowSway;

            struct Attributes { float3 positionOS : POSITION; float2 uv : TEXCOORD0; };
            struct Varyings { float4 positionCS : SV_POSITION; float2 uv : TEXCOORD0; float3 positionWS : TEXCOORD1; };

            Varyings Vert(Attributes input)
            {
                Varyings output;
                float3 world = mul(unity_ObjectToWorld, float4(input.positionOS, 1)).xyz;
                // A light sway that grows with the height above the soil.
                float height = saturate((world.y - _GrowBounds.x) / max(0.0001, _GrowBounds.y - _GrowBounds.x));
                world.x += sin(_GrowTime * 1.7 + world.z * 9.0) * _GrowSway * height;
                output.positionWS = world;
                output.positionCS = mul(unity_MatrixVP, float4(world, 1));
                output.uv = input.uv;
                return output;
            }

            float Noise(float3 p)
            {
                return frac(sin(dot(floor(p), float3(12.9898, 78.233, 37.719))) * 43758.5453);
            }

            float4 Frag(Varyings input) : SV_Target
            {
                float4 color = SAMPLE_TEXTURE2D(_BaseColorMap, sampler_BaseColorMap, input.uv) * _BaseColor;
                if (_GrowLock > 0.5) return color;

                // Height along the living part, 0 at the soil and 1 at the top, roughened by noise.
                float height = saturate((input.positionWS.y - _GrowBounds.x) / max(0.0001, _GrowBounds.y - _GrowBounds.x));
                height = saturate(height + (Noise(input.positionWS * _GrowNoiseScale) - 0.5) * _GrowEdgeWidth);
                // Later organs wait for their delay, then follow the same front.
                float front = saturate((_GrowThreshold - _GrowOrganDelay) / max(0.0001, 1 - _GrowOrganDelay));
                // Incoming stages show below the front; outgoing ones keep only what is above it.
                float distance = _GrowDirection > 0.5 ? front - height : height - front;
                clip(distance);
                if (distance < _GrowEdgeWidth) color.rgb = lerp(_GrowEdgeColor.rgb, color.rgb, distance / _GrowEdgeWidth);
                return color;
            }
            ENDHLSL
        }
    }
}
