using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Pelriza.ImmersiveVisor.Config;
using UnityEngine;
using WeatherRegistry;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pelriza.ImmersiveVisor.Tests;

/// <summary>
/// Starts the plug-in once, as the example does, with the WeatherRegistry stand-in, and gives
/// each test default settings and a fresh scene.
/// </summary>
internal static class Host
{
    public static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "visor-tests-" + Environment.ProcessId);
    private static readonly string SettingsPath = Path.Combine(ConfigDir, "settings.cfg");
    public static ConfigFile Settings;

    static Host()
    {
        Paths.ConfigPath = ConfigDir;
        Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "ImmersiveVisor.dll"), Path.Combine(AppContext.BaseDirectory, "WeatherRegistry.dll"));
    }

    public static void Fresh(bool join = true)
    {
        // The plug-in's own file keeps what the start wrote; tests change a file of their own.
        File.Delete(SettingsPath);
        Rebind();
        WeatherManager.CurrentWeather = null;
        WeatherManager.CurrentEffectTypes = new();
        // A few frames with no player wipe the glass and the modded weather.
        Engine.LoadScene();
        Frames(31);
        GameScene.Load();
        if (join) GameScene.LocalPlayer.ConnectClientToPlayerObject();
        Frames(1);
    }

    public static void Rebind() => VisorConfig.Bind(Settings = new ConfigFile(SettingsPath, false));

    public static void Edit(string key, string value) =>
        File.WriteAllLines(SettingsPath, File.ReadAllLines(SettingsPath).Select(l => l.StartsWith(key + " =") ? key + " = " + value : l));

    public static void Set<T>(string section, string key, T value) => Settings.Bind(section, key, value, "").Value = value;

    public static void Frames(int n)
    {
        for (int i = 0; i < n; i++) Engine.Frame(1f / 60f);
    }

    public static Camera Main => GameScene.LocalPlayer.gameplayCamera;

    public static List<FrameDraw> Draws(string effect, Camera camera) =>
        Engine.FrameLog.Where(d => d.Effect == effect && d.Camera == camera).ToList();

    /// <summary>
    /// The value the effect's last draw on the camera sent, or null when it drew nothing.
    /// </summary>
    public static object Sent(string effect, string property, Camera camera = null) =>
        Draws(effect, camera ?? Main).LastOrDefault(d => d.Props.ContainsKey(property))?.Props[property];
}
