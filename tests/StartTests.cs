/*
 * Checks what start-up leaves on a fresh host: the settings file, every shader and compute asset,
 * the custom post-process order in the HDRP global settings, the Harmony patches, and the visor
 * built on the local player's connection. Each effect stays inactive when a shader it needs is
 * cleared. The cleared static is restored in a finally block because later tests share it. An
 * edited setting is used only after a rebind.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Pelriza.ImmersiveVisor.PostProcessing;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Xunit;

namespace Pelriza.ImmersiveVisor.Tests;

public class StartTests
{
    [Fact]
    public void StartBindsLoadsRegistersAndPatches()
    {
        Host.Fresh(join: false);

        var lines = File.ReadAllLines(Path.Combine(Host.ConfigDir, Plugin.Guid + ".cfg"));
        // Only "key = value" lines count as settings, so section headers and comments are skipped.
        // Splitting on " = " keeps values that hold commas, such as RainWeatherNames, whole.
        var settings = lines.Where(l => l.Contains(" = ")).ToDictionary(l => l.Split(" = ")[0], l => l.Split(" = ")[1]);
        Assert.Equal(34, settings.Count);
        Assert.Equal("true", settings["BloodShow"]);
        Assert.Equal("false", settings["CrackRepairNewDay"]);
        Assert.Equal("60", settings["SnowHeavyTime"]);
        Assert.Equal("0.6", settings["FrostMax"]);
        Assert.Equal("Rain, Drizzle, Downpour", settings["RainWeatherNames"]);
        Assert.Contains("[Modded weather]", lines);

        var assets = typeof(ShaderLoader).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Concat(typeof(ForkAssets).GetFields(BindingFlags.Public | BindingFlags.Static))
            .Append(typeof(RaindropSolver).GetField("computeAsset", BindingFlags.NonPublic | BindingFlags.Static));
        // The cast to Object uses Unity's boolean test, so a field fails if its asset is null or
        // destroyed, and the field name becomes the failure message.
        Assert.All(assets, f => Assert.True((Object)f.GetValue(null), f.Name));

        var settingsLists = HDRenderPipelineGlobalSettings.instance;
        // Order matters: the four effects run before post-processing in exactly this order, and
        // the rim is registered alone after it.
        Assert.Equal(new[] { typeof(VisorRaindrop), typeof(VisorWeather), typeof(VisorBloodSplatter), typeof(VisorCrack) }.Select(t => t.AssemblyQualifiedName),
            settingsLists.beforePostProcessCustomPostProcesses);
        Assert.Equal(new[] { typeof(VisorRim).AssemblyQualifiedName }, settingsLists.afterPostProcessCustomPostProcesses);
        Assert.True(VisorWeatherState.Instance);

        Assert.Equal(6, Harmony.GetAllPatchedMethods().Count());
        GameScene.LocalPlayer.ConnectClientToPlayerObject();
        Assert.True(Visor.Instance);
    }

    [Fact]
    public void WithoutTheForkBundleVisorWeatherNeverDraws()
    {
        Host.Fresh();
        var loaded = (ForkAssets.BlurShader, ForkAssets.FlakesShader, ForkAssets.WeatherShader);
        try
        {
            // With all three fork shaders cleared, ForkAssets.Load is their only source, and
            // loading from a path the test never creates leaves Loaded false.
            ForkAssets.BlurShader = ForkAssets.FlakesShader = ForkAssets.WeatherShader = null;
            ForkAssets.Load(Path.Combine(Host.ConfigDir, "missing"));
            Assert.False(ForkAssets.Loaded);

            var weather = ScriptableObject.CreateInstance<VisorWeather>();
            weather.enabled.value = true;
            weather.Setup();
            // A fog of 1 would give the weather effect something to draw, so the false IsActive
            // here comes from the absent bundle alone.
            VisorWeatherState.Instance.Fog = 1f;
            Assert.False(weather.IsActive());
        }
        finally
        {
            (ForkAssets.BlurShader, ForkAssets.FlakesShader, ForkAssets.WeatherShader) = loaded;
        }
    }

    [Fact]
    public void AShaderMissingFromTheBundleKeepsItsEffectsOff()
    {
        Host.Fresh();
        var screen = ShaderLoader.DrawScreenShader;
        try
        {
            ShaderLoader.DrawScreenShader = null;
            var blood = ScriptableObject.CreateInstance<VisorBloodSplatter>();
            var rain = ScriptableObject.CreateInstance<VisorRaindrop>();
            var crack = ScriptableObject.CreateInstance<VisorCrack>();
            blood.enabled.value = rain.enabled.value = crack.enabled.value = true;
            // A crack level of 1 gives the crack effect something to draw, so its false IsActive
            // below comes from the cleared shader.
            crack.crackLevel.value = 1;
            foreach (var effect in new CustomPostProcessVolumeComponent[] { blood, rain, crack, ScriptableObject.CreateInstance<VisorRim>() })
            {
                effect.Setup();
                Assert.False(((IPostProcessComponent)effect).IsActive(), effect.GetType().Name);
            }
        }
        finally
        {
            ShaderLoader.DrawScreenShader = screen;
        }
    }

    [Fact]
    public void AnEditedSettingIsUsedAfterTheNextBind()
    {
        Host.Fresh();
        // Edit changes only the file, and Rebind reloads it. After that, a hit 1.5 m ahead, which
        // would otherwise stamp blood, sends _DrawNew 0.
        Host.Edit("BloodShow", "false");
        Host.Rebind();

        GameScene.Enemy.eye.position = Host.Main.transform.position + Host.Main.transform.forward * 1.5f;
        GameScene.Enemy.HitEnemy();
        Host.Frames(1);

        Assert.False(Pelriza.ImmersiveVisor.Config.VisorConfig.BloodShow);
        Assert.Equal(0, Host.Sent("VisorBloodSplatter", "_DrawNew"));
    }
}
