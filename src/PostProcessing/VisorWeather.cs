/*
 * A separate HDRP custom post-process pass draws the weather on the visor for the local player's
 * gameplay camera; other cameras get an unchanged copy. Setup builds the three materials and the
 * flake buffer, but only when the shared assets have loaded. Each Render builds a blur pyramid of
 * the frame at half, quarter and eighth size. It adds a glow map when there is fog or breath, and
 * draws the snowflakes from VisorWeatherState into two map textures. A final full-screen shader
 * pass combines all of these. Render targets are sized to the camera and rebuilt when its size
 * changes, and Cleanup releases everything.
 */
using System;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace Pelriza.ImmersiveVisor.PostProcessing;

// 独立画天气 pass（用 shader）。
// Render：把原画模糊成几档 + 雪花 + 霜/雾/哈气
[Serializable]
[VolumeComponentMenu("Post-processing/Custom/VisorWeather")]
public sealed class VisorWeather : CustomPostProcessVolumeComponent, IPostProcessComponent
{
    /// <summary>
    /// This defaults to false with no override, so the pass stays inactive unless a volume sets it
    /// to true.
    /// </summary>
    public BoolParameter enabled = new (false, overrideState: false);

    private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
    private static readonly int SrcTexId = Shader.PropertyToID("_SrcTex");
    private static readonly int DirId = Shader.PropertyToID("_Dir");
    private static readonly int ThresholdId = Shader.PropertyToID("_Threshold");

    /// <summary>
    /// These stay null when the assets were not loaded at Setup; Render and IsActive use weatherMat
    /// as the marker for that.
    /// </summary>
    private Material blurMat, flakeMat, weatherMat;
    private ComputeBuffer flakeBuffer;
    private RenderTexture map0, map1, half, halfTmp, quarter, quarterTmp, glowQ, eighth, eighthTmp, glow;
    private int rtW, rtH;
    /// <summary>
    /// One Render call takes at most 17 blocks (1 + blit 1 + four Blurs at 2 each + two Passes +
    /// glow 4 + flakes 1), which is fewer than 24, so no block is handed out twice within one call.
    /// </summary>
    private readonly MaterialPropertyBlock[] blocks = new MaterialPropertyBlock[24];
    private int blockIndex;

    public bool IsActive()
    {
        // When this is false HDRP skips the component, so nothing is drawn until the weather state
        // reports an effect.
        return weatherMat != null
            && enabled.value
            && GameNetworkManager.Instance != null
            && GameNetworkManager.Instance.localPlayerController != null
            && VisorWeatherState.Instance != null
            && VisorWeatherState.Instance.HasEffect;
    }

    public override CustomPostProcessInjectionPoint injectionPoint
        => CustomPostProcessInjectionPoint.BeforePostProcess;

    public override void Setup()
    {
        if (!ForkAssets.Loaded) return;
        blurMat = new Material(ForkAssets.BlurShader);
        flakeMat = new Material(ForkAssets.FlakesShader);
        weatherMat = new Material(ForkAssets.WeatherShader);
        // Each flake is a 64-byte struct; the flake count copied in Render must stay within
        // MaxFlakes.
        flakeBuffer = new ComputeBuffer(VisorWeatherState.MaxFlakes, 64, ComputeBufferType.Structured);
        for (int i = 0; i < blocks.Length; i++) blocks[i] = new MaterialPropertyBlock();
    }

    // 环形复用的 MaterialPropertyBlock 池，避免每帧分配
    private MaterialPropertyBlock Block()
    {
        var pb = blocks[blockIndex++ % blocks.Length];
        pb.Clear();
        return pb;
    }

    private static RenderTexture MakeRT(int w, int h, RenderTextureFormat fmt, string name)
    {
        // Max(1, ...) keeps the divided pyramid sizes above zero; a width of 5 gives 5/8 = 0,
        // which becomes 1.
        var rt = new RenderTexture(Mathf.Max(1, w), Mathf.Max(1, h), 0, fmt, RenderTextureReadWrite.Linear)
        {
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
            name = "ImmersiveVisorFork_" + name
        };
        rt.Create();
        return rt;
    }

    private void FreeRTs()
    {
        foreach (var rt in new[] { map0, map1, half, halfTmp, quarter, quarterTmp, glowQ, eighth, eighthTmp, glow })
        {
            if (rt == null) continue;
            rt.Release();
            CoreUtils.Destroy(rt);
        }

        // Nulling the fields makes the next EnsureRTs treat the set as missing and rebuild it.
        map0 = map1 = half = halfTmp = quarter = quarterTmp = glowQ = eighth = eighthTmp = glow = null;
    }

    private void EnsureRTs(int w, int h)
    {
        // map0 stands in for the whole set; the set is rebuilt only when the camera size changes.
        // For example, 1920x1080 gives half 960x540, quarter 480x270 and eighth 240x135.
        if (map0 != null && rtW == w && rtH == h) return;
        FreeRTs();
        rtW = w;
        rtH = h;

        // map1 uses the two-channel half format where the platform supports it and falls back to
        // four channels otherwise.
        var mapFmt = SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.RGHalf)
            ? RenderTextureFormat.RGHalf
            : RenderTextureFormat.ARGBHalf;

        map0 = MakeRT(w, h, RenderTextureFormat.ARGBHalf, "Map0");
        map1 = MakeRT(w, h, mapFmt, "Map1");
        half = MakeRT(w / 2, h / 2, RenderTextureFormat.ARGBHalf, "Half");
        halfTmp = MakeRT(w / 2, h / 2, RenderTextureFormat.ARGBHalf, "HalfTmp");
        quarter = MakeRT(w / 4, h / 4, RenderTextureFormat.ARGBHalf, "Quarter");
        quarterTmp = MakeRT(w / 4, h / 4, RenderTextureFormat.ARGBHalf, "QuarterTmp");
        glowQ = MakeRT(w / 4, h / 4, RenderTextureFormat.ARGBHalf, "GlowQ");
        eighth = MakeRT(w / 8, h / 8, RenderTextureFormat.ARGBHalf, "Eighth");
        eighthTmp = MakeRT(w / 8, h / 8, RenderTextureFormat.ARGBHalf, "EighthTmp");
        glow = MakeRT(w / 8, h / 8, RenderTextureFormat.ARGBHalf, "Glow");
    }

    /// <summary>
    /// Draws src into dst with the chosen blur shader pass; pass 1 is used as the downsample step.
    /// </summary>
    private void Pass(CommandBuffer cmd, RenderTexture src, RenderTexture dst, int pass)
    {
        var pb = Block();
        pb.SetTexture(SrcTexId, src);
        CoreUtils.DrawFullScreen(cmd, blurMat, dst, pb, pass);
    }

    /// <summary>
    /// A separable blur: pass 2 blurs horizontally from rt into tmp, then pass 3 blurs vertically
    /// back into rt, so tmp is only scratch. The offset is in UV units, so a spread of 1.24 on a
    /// 960-wide texture is about 0.00129.
    /// </summary>
    private void Blur(CommandBuffer cmd, RenderTexture rt, RenderTexture tmp, float spread)
    {
        var pb = Block();
        pb.SetTexture(SrcTexId, rt);
        pb.SetVector(DirId, new Vector4(spread / rt.width, 0f, 0f, 0f));
        CoreUtils.DrawFullScreen(cmd, blurMat, tmp, pb, 2);

        pb = Block();
        pb.SetTexture(SrcTexId, tmp);
        pb.SetVector(DirId, new Vector4(0f, spread / rt.height, 0f, 0f));
        CoreUtils.DrawFullScreen(cmd, blurMat, rt, pb, 3);
    }

    public override void Render(CommandBuffer cmd, HDCamera camera, RTHandle source, RTHandle destination)
    {
        if (weatherMat == null) return;

        var player = GameNetworkManager.Instance.localPlayerController;
        var state = VisorWeatherState.Instance;

        var pb = Block();
        pb.SetTexture(MainTexId, source);

        // 非游戏玩家相机（如终端）：原样透传
        if (player == null || state == null || camera.camera != player.gameplayCamera)
        {
            // Pass 1 of the weather shader only has _MainTex set and copies the frame unchanged.
            HDUtils.DrawFullScreen(cmd, weatherMat, destination, pb, 1);
            return;
        }

        int width = camera.actualWidth, height = camera.actualHeight;
        EnsureRTs(width, height);
        // Blur spreads scale up for wide screens but never down: 1920 gives 2, while 720 gives 1.
        float resScale = Mathf.Max(1f, width / 960f);

        // 模糊金字塔
        var blit = Block();
        blit.SetTexture(MainTexId, source);
        // Pass 0 reads _MainTex, not _SrcTex, because it starts from the camera source.
        CoreUtils.DrawFullScreen(cmd, blurMat, half, blit, 0); // Blit→half
        Blur(cmd, half, halfTmp, 1.24f * resScale);
        Pass(cmd, half, quarter, 1); // Downsample
        Blur(cmd, quarter, quarterTmp, 1.47f * resScale);
        Pass(cmd, quarter, eighth, 1);
        Blur(cmd, eighth, eighthTmp, 2.5f * resScale);
        // The eighth level is blurred twice to make the widest blur used for ambient light.
        Blur(cmd, eighth, eighthTmp, 2.5f * resScale);

        // 仅在有起雾/哈气时建 glow：1/4→亮区，再下采+模糊
        bool needGlow = state.Fog > 0.001f || state.Breath > 0.001f;
        // The bright pass at 0.45 reads the already blurred quarter level. The result is
        // downsampled to eighth size, so eighthTmp can serve again as scratch because glow has the
        // same size.
        if (needGlow)
        {
            var thr = Block();
            thr.SetTexture(SrcTexId, quarter);
            thr.SetFloat(ThresholdId, 0.45f);
            CoreUtils.DrawFullScreen(cmd, blurMat, glowQ, thr, 4); // Bright
            Pass(cmd, glowQ, glow, 1);
            Blur(cmd, glow, eighthTmp, 1.9f * resScale);
        }

        // 雪花：上传 64B 结构体后由 GPU 直画（每片 6 个顶点）
        int count = state.GpuCount;
        if (count > 0)
        {
            // Copies only the first count entries of state.Gpu into the buffer, then draws one
            // instance per flake.
            flakeBuffer.SetData(state.Gpu, 0, 0, count);
            var fp = Block();
            fp.SetBuffer("_Flakes", flakeBuffer);
            fp.SetVector("_ScreenPx", new Vector4(width, height, 0f, 0f));
            fp.SetFloat("_Lens", 0.55f);
            fp.SetFloat("_SnowSoft", 0.25f);
            fp.SetTexture("_NoiseHi", ForkNoise.Hi);
            fp.SetFloat("_FlipY", 0f);
            fp.SetFloat("_OwnWater", 0f);
            fp.SetFloat("_HeightGain", 1f);

            // Both maps are bound as targets together so the flake shader can write them in one
            // draw; only colour is cleared, because these targets have no depth buffer.
            cmd.SetRenderTarget(new RenderTargetIdentifier[] { map0, map1 }, map0);
            cmd.ClearRenderTarget(clearDepth: false, clearColor: true, Color.clear);
            // Six vertices per instance give two triangles per flake, with no mesh; positions come
            // from the buffer.
            cmd.DrawProcedural(Matrix4x4.identity, flakeMat, 0, MeshTopology.Triangles, 6, count, fp);
        }

        pb.SetTexture("_Map0", map0);
        pb.SetTexture("_Map1", map1);
        pb.SetTexture("_BlurSmall", half);
        pb.SetTexture("_BlurLarge", quarter);
        pb.SetTexture("_AmbTex", eighth);
        // Without fog or breath, glow is not rebuilt this frame, so black is bound instead of
        // stale glow.
        pb.SetTexture("_GlowTex", needGlow ? glow : Texture2D.blackTexture);

        // 噪声纹理
        pb.SetTexture("_NoiseHi", ForkNoise.Hi);
        pb.SetTexture("_NoiseMid", ForkNoise.Mid);
        pb.SetTexture("_NoiseLo", ForkNoise.Lo);

        pb.SetVector("_ScreenPx", new Vector4(width, height, 0f, 0f));
        pb.SetFloat("_Rim", 0.2f);
        pb.SetFloat("_Spec", 0.85f);
        pb.SetFloat("_SnowGain", 1.15f);
        pb.SetFloat("_SnowFloor", 0.3f);
        // SnowOpacity from the config is clamped to the 0 to 1 range.
        pb.SetFloat("_SnowOp", Mathf.Clamp01(Config.VisorConfig.SnowOpacity));
        pb.SetFloat("_SnowUnder", 0.5f);
        pb.SetFloat("_FogOp", 0.92f);

        // The maps are only cleared and redrawn when flakes exist, so this flag tells the shader
        // whether to use them.
        pb.SetFloat("_HasFlakes", count > 0 ? 1f : 0f);
        pb.SetFloat("_Frost", state.Frost);
        // Fog strength goes through FogMask and is not passed to the shader directly; frost and
        // breath are passed as they are.
        pb.SetFloat("_Fog", FogMask(state.Fog));
        pb.SetFloat("_Breath", state.Breath);
        pb.SetFloat("_FogTime", state.FogTime);

        HDUtils.DrawFullScreen(cmd, weatherMat, destination, pb, 0);
    }

    // 三次曲线：t*(t*(1.1607t-1.5713)+1.016)+0.3278；<0.005 硬切
    private static float FogMask(float f)
    {
        // Below 0.005 the mask is 0, while just at 0.005 the curve gives about 0.333, so faint fog
        // appears suddenly and does not fade in.
        if (f < 0.005f) return 0f;
        f = Mathf.Clamp01(f);
        // Worked values: f = 0.5 gives about 0.588, and f = 1 gives 0.9332, so full fog never
        // reaches a mask of 1.
        return Mathf.Clamp01(((1.1607f * f - 1.5713f) * f + 1.016f) * f + 0.3278f);
    }

    public override void Cleanup()
    {
        // Releases the render targets and buffer, then destroys the three materials made in Setup.
        FreeRTs();
        if (flakeBuffer != null)
        {
            flakeBuffer.Release();
            flakeBuffer = null;
        }

        CoreUtils.Destroy(blurMat);
        CoreUtils.Destroy(flakeMat);
        CoreUtils.Destroy(weatherMat);
    }
}
