/*
 * Renders raindrops on the visor as an HDRP custom pass that runs before post-processing. Each
 * camera gets its own RaindropSolver, which builds a rain height map every frame. That map is
 * copied, optionally merged with water heights, blurred, remapped by the level settings and then
 * composited over the source with distortion, specular and shadow. Cameras that should not get
 * drops receive a plain copy of the source. Setup must create every material first, otherwise
 * IsActive stays false and nothing renders.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Pelriza.ImmersiveVisor.Config;
using HDRP = UnityEngine.Rendering.HighDefinition;

namespace Pelriza.ImmersiveVisor.PostProcessing;

[System.Serializable]
[VolumeComponentMenu("Post-processing/Custom/VisorRaindrop")]
public sealed class VisorRaindrop : CustomPostProcessVolumeComponent, IPostProcessComponent
{
	[Header("General")]
	public BoolParameter enabled = new BoolParameter(value: false);

	public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);

	public ViewModeParameter viewMode = new ViewModeParameter(ViewMode.Image);

	[Header("Spawn Settings")]
	public ClampedIntParameter staticDropRate = new ClampedIntParameter(128, 0, 128);

	public ClampedIntParameter dynamicDropRate = new ClampedIntParameter(1, 0, 8);

	public ClampedFloatParameter staticDropLifetime = new ClampedFloatParameter(1.5f, 0.1f, 2f);

	public ClampedFloatParameter travelTime = new ClampedFloatParameter(1.1f, 0.1f, 1.25f);

	public FloatParameter dryTime = new FloatParameter(1f);

	[Header("Render Settings")]
	public ClampedIntParameter renderScale = new ClampedIntParameter(50, 10, 100);

	public MinIntParameter pixelated = new MinIntParameter(0, 0);

	public BoolParameter specular = new BoolParameter(value: true);

	public BoolParameter shadow = new BoolParameter(value: true);

	public FloatParameter distortion = new FloatParameter(0.2f);

	public ClampedFloatParameter particleSize = new ClampedFloatParameter(0.018f, 0f, 0.1f);

	public ClampedFloatParameter smoothDistance = new ClampedFloatParameter(0.032f, 0f, 0.1f);

	[Header("Level Height")]
	public ClampedFloatParameter inBlack = new ClampedFloatParameter(100f, 0f, 255f);

	public ClampedFloatParameter inWhite = new ClampedFloatParameter(255f, 0f, 255f);

	public ClampedFloatParameter outWhite = new ClampedFloatParameter(220f, 0f, 255f);

	public ClampedFloatParameter outBlack = new ClampedFloatParameter(6f, 0f, 255f);

	private bool allMatLoaded;

	private Material drawRaindropsMat;

	private Material blurMat;

	private Material levelMat;

	private Material drawScreenMat;

	private Dictionary<Camera, RaindropSolver> solvers;

	public bool IsActive()
	{
		if (allMatLoaded)
		{
			// Water alone keeps the pass active even with enabled off; in that case the rain
			// intensity below is zero, so only water heights appear.
			if (!enabled.value && !ForkWater.HasWater)
			{
				return false;
			}
			// Outside play mode the pass always reports inactive.
			if (Application.isPlaying)
			{
				return GameNetworkManager.Instance.localPlayerController != null;
			}
		}
		return false;
	}

	public override CustomPostProcessInjectionPoint injectionPoint => CustomPostProcessInjectionPoint.BeforePostProcess;

	public override void Setup()
	{
		// A shader missing from the bundle leaves its field null; no material can be made from it.
		if (ShaderLoader.DrawRaindropsShader == null || ShaderLoader.GaussianBlurImageShader == null || ShaderLoader.LevelImageShader == null || ShaderLoader.DrawScreenShader == null)
		{
			return;
		}
		drawRaindropsMat = new Material(ShaderLoader.DrawRaindropsShader);
		blurMat = new Material(ShaderLoader.GaussianBlurImageShader);
		levelMat = new Material(ShaderLoader.LevelImageShader);
		drawScreenMat = new Material(ShaderLoader.DrawScreenShader);
		// IsActive checks this flag, so an early return above keeps the whole pass off.
		allMatLoaded = drawRaindropsMat != null && blurMat != null && levelMat != null && drawScreenMat != null;
	}

	public override void Render(CommandBuffer cmd, HDRP.HDCamera camera, RTHandle source, RTHandle destination)
	{
		if (!IsActive())
		{
			return;
		}
		bool isGameplayCamera = camera.camera == GameNetworkManager.Instance.localPlayerController.gameplayCamera;
		// The destination must still be filled, so cameras without a target texture, or
		// non-gameplay cameras when the config restricts drops to the main camera, get an
		// unchanged copy.
		if (camera.camera.targetTexture == null || (VisorConfig.RaindropOnlyMainCam && !isGameplayCamera))
		{
			drawScreenMat.SetTexture(ShaderParams.MainTex, source);
			HDUtils.DrawFullScreen(cmd, drawScreenMat, destination);
			return;
		}
		if (solvers == null)
		{
			solvers = new Dictionary<Camera, RaindropSolver>();
		}
		// A solver is created on the first frame a camera renders. Non-gameplay cameras use a
		// fixed scale of 25 instead of renderScale, and the camera is registered with Visor, whose
		// VisorRainStates is indexed by this camera below.
		if (!solvers.TryGetValue(camera.camera, out var solver))
		{
			RenderTexture targetTexture = camera.camera.targetTexture;
			int scale = renderScale.value;
			if (!isGameplayCamera)
			{
				scale = 25;
			}
			solver = new RaindropSolver(targetTexture.width, targetTexture.height, scale);
			solvers.Add(camera.camera, solver);
			Visor.Instance.AddCamera(camera.camera);
			Plugin.Log.LogInfo($"New RaindropSolver instance created : {camera.camera.name} - {targetTexture.width} / {targetTexture.height}");
		}
		float rainIntensity = (enabled.value ? (Visor.Instance.VisorRainStates[camera.camera].Intensity * VisorConfig.RaindropIntensity) : 0f);
		Vector3 forward = Visor.Instance.VisorRainStates[camera.camera].Forward;
		int2 renderSize = new int2(camera.camera.targetTexture.width, camera.camera.targetTexture.height);
		if (isGameplayCamera)
		{
			solver.UpdateProperties(rainIntensity, renderSize, renderScale.value, particleSize.value, smoothDistance.value, staticDropRate.value, dynamicDropRate.value, staticDropLifetime.value, dryTime.value, forward, travelTime.value);
		}
		else
		{
			// Non-gameplay cameras use fixed lighter settings instead of the volume parameters.
			solver.UpdateProperties(rainIntensity, renderSize, 16, 0.02f, 0.04f, 32, dynamicDropRate.value, staticDropLifetime.value, dryTime.value, forward, 1f);
		}
		solver.CalcRainMap();
		int scaledWidth = solver.CurrentRenderInfo.ScaledWidth;
		int scaledHeight = solver.CurrentRenderInfo.ScaledHeight;
		// These temporaries are sized to the solver's scaled resolution and are released at the
		// end of Render.
		RenderTexture rainHeights = RenderTexture.GetTemporary(scaledWidth, scaledHeight, 0, RenderTextureFormat.R16);
		RenderTexture rainTex = RenderTexture.GetTemporary(scaledWidth, scaledHeight, 0, RenderTextureFormat.R16, RenderTextureReadWrite.Linear);
		cmd.Blit(solver.RainMap, rainHeights);
		if (isGameplayCamera)
		{
			// Water heights are drawn into the map only for the local player's gameplay camera.
			ForkWater.DrawHeights(cmd, rainHeights);
		}
		VisorPostProcessingHelper.Blur(cmd, rainHeights, blurMat);
		levelMat.SetFloat(ShaderParams.InBlack, inBlack.value);
		levelMat.SetFloat(ShaderParams.InWhite, inWhite.value);
		levelMat.SetFloat(ShaderParams.OutWhite, outWhite.value);
		levelMat.SetFloat(ShaderParams.OutBlack, outBlack.value);
		cmd.Blit(rainHeights, rainTex, levelMat);
		if (VisorConfig.BloodShow)
		{
			// The level-adjusted map is kept for other passes only when blood is shown; they read
			// it through GetRaindropMask.
			VisorPostProcessingHelper.BlitRaindropMask(cmd, rainTex);
		}
		drawRaindropsMat.SetTexture(ShaderParams.MainTex, source);
		drawRaindropsMat.SetTexture(ShaderParams.RainTex, rainTex);
		drawRaindropsMat.SetTexture(ShaderParams.CullMask, VisorPostProcessingHelper.GetVisorRimMask());
		// The vector holds the pixel width and height, not their reciprocals.
		drawRaindropsMat.SetVector(ShaderParams.RainTexTexelSize, new Vector4(rainTex.width, rainTex.height, 0f, 0f));
		drawRaindropsMat.SetFloat(ShaderParams.Distortion, distortion.value);
		drawRaindropsMat.SetFloat(ShaderParams.PixelSize, pixelated.value);
		drawRaindropsMat.SetInt(ShaderParams.Mode, (int)viewMode.value);
		drawRaindropsMat.SetInt(ShaderParams.Specular, specular.value ? 1 : 0);
		drawRaindropsMat.SetInt(ShaderParams.Shadow, shadow.value ? 1 : 0);
		HDUtils.DrawFullScreen(cmd, drawRaindropsMat, destination);
		RenderTexture.ReleaseTemporary(rainHeights);
		RenderTexture.ReleaseTemporary(rainTex);
	}

	/// <summary>
	/// Resets the stored textures of one camera's solver; cameras without a solver are ignored.
	/// </summary>
	public void Clear(Camera camera)
	{
		if (solvers != null && solvers.TryGetValue(camera, out var solver))
		{
			solver.ClearRenderTextures();
		}
	}

	/// <summary>
	/// Releases every solver and clears the dictionary, so the next Render creates new solvers.
	/// </summary>
	public override void Cleanup()
	{
		if (solvers != null)
		{
			foreach (RaindropSolver solver in solvers.Values)
			{
				solver.Release();
			}
			solvers.Clear();
		}
		CoreUtils.Destroy(drawRaindropsMat);
		CoreUtils.Destroy(blurMat);
		CoreUtils.Destroy(levelMat);
		CoreUtils.Destroy(drawScreenMat);
	}
}
