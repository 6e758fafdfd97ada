/*
 * Sets the plug-in up once, when the loader creates it. It binds the settings, loads the bundle
 * beside the DLL for the shader and raindrop loaders, and hands a second bundle's path to
 * ForkAssets. It then registers the five visor post-processes with HDRP, adds a kept object
 * carrying VisorWeatherState, and applies the Harmony patches.
 */
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Pelriza.ImmersiveVisor.Config;
using Pelriza.ImmersiveVisor.PostProcessing;

namespace Pelriza.ImmersiveVisor;

[BepInPlugin(Guid, "ImmersiveVisor", "1.0.0")]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "Pelriza.ImmersiveVisor";
    public const string BundleName = "immersivevisor";
    public const string ForkBundleName = "immersivevisorfork";

    public static ManualLogSource Log;

    private void Awake()
    {
        Log = Logger;
        // Bound first, because the VisorConfig properties throw until Bind has filled their
        // entries.
        VisorConfig.Bind(Config);

        // Both bundles lie beside the plug-in's DLL.
        var folder = Path.GetDirectoryName(Info.Location);
        var bundle = AssetBundle.LoadFromFile(Path.Combine(folder, BundleName));
        ShaderLoader.LoadAssets(bundle);
        RaindropSolver.LoadAssets(bundle);
        Log.LogInfo("Asset bundle loaded: " + bundle.name);
        ForkAssets.Load(Path.Combine(folder, ForkBundleName));

        // Rendered in this order, each on the output of the one before.
        var settings = HDRenderPipelineGlobalSettings.instance;
        settings.beforePostProcessCustomPostProcesses.Add(typeof(VisorRaindrop).AssemblyQualifiedName);
        settings.beforePostProcessCustomPostProcesses.Add(typeof(VisorWeather).AssemblyQualifiedName);
        settings.beforePostProcessCustomPostProcesses.Add(typeof(VisorBloodSplatter).AssemblyQualifiedName);
        settings.beforePostProcessCustomPostProcesses.Add(typeof(VisorCrack).AssemblyQualifiedName);
        settings.afterPostProcessCustomPostProcesses.Add(typeof(VisorRim).AssemblyQualifiedName);

        var weather = new GameObject("ImmersiveVisorWeather", typeof(VisorWeatherState));
        // Kept across scene loads, so the weather state is not lost when a level loads.
        DontDestroyOnLoad(weather);

        // Patches go in last, so no patched game method reaches plug-in code before its config,
        // assets and weather object exist.
        new Harmony(Guid).PatchAll();
        Log.LogInfo("Plugin " + Guid + " is loaded.");
    }
}
