// Stand-in for the WeatherRegistry plug-in: the host sets the current weather and the vanilla
// effect ids that it builds the weather from.
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace WeatherRegistry;

[BepInPlugin("WeatherRegistry", "WeatherRegistry", "1.0.0")]
public class Plugin : BaseUnityPlugin { }

public class ImprovedWeatherEffect
{
    public GameObject EffectObject;
    public GameObject WorldObject;
}

public class Weather
{
    public Weather(string name) => Name = name;

    public string Name { get; }
    public ImprovedWeatherEffect Effect;
}

public static class WeatherManager
{
    /// Set by the host.
    public static Weather CurrentWeather;

    public static List<LevelWeatherType> CurrentEffectTypes { get; set; } = new();

    public static Weather GetCurrentLevelWeather() => CurrentWeather;
}
