/*
 * Holds every setting of the plug-in as a config entry, in the sections Blood, Cracks, Rim,
 * Raindrops, Snow, Frost, Fog, Breath and Modded weather. Bind must run once before anything reads
 * a property: until then every entry field is null, and a read throws NullReferenceException. For
 * each section and key, Bind keeps the value found in the file, or else the default passed here,
 * so these defaults apply only where the file lacks the key.
 */
using BepInEx.Configuration;

namespace Pelriza.ImmersiveVisor.Config;

/// <summary>
/// Every setting, bound from the plug-in's config file. The properties read the entries, so a
/// changed value is seen at once.
/// </summary>
public static class VisorConfig
{
    private static ConfigEntry<bool> bloodShow, bloodEnemies, bloodSelf;
    private static ConfigEntry<bool> crackRepairDeath, crackRepairNewDay, crackRepairNewQuota;
    private static ConfigEntry<float> rimStretch;
    private static ConfigEntry<float> raindropIntensity;
    private static ConfigEntry<bool> raindropOnlyMainCam;
    private static ConfigEntry<bool> snowShow, snowGusts;
    private static ConfigEntry<float> snowAmount, snowHeavyTime, snowHeavyMultiplier, snowFlakeSize, snowStickTime, snowMeltTime, snowOpacity;
    private static ConfigEntry<bool> frostShow;
    private static ConfigEntry<float> frostMax, frostBuildTime;
    private static ConfigEntry<bool> fogShow;
    private static ConfigEntry<float> fogWeather, fogSteam, fogInTime, fogOutTime, fogShipClear, fogSprintClear;
    private static ConfigEntry<bool> breathShow;
    private static ConfigEntry<float> breathStrength;
    private static ConfigEntry<string> rainWeatherNames, snowWeatherNames, heavySnowWeatherNames, fogWeatherNames;

    public static bool BloodShow => bloodShow.Value;
    public static bool BloodEnemies => bloodEnemies.Value;
    public static bool BloodSelf => bloodSelf.Value;
    public static bool CrackRepairDeath => crackRepairDeath.Value;
    public static bool CrackRepairNewDay => crackRepairNewDay.Value;
    public static bool CrackRepairNewQuota => crackRepairNewQuota.Value;
    public static float RimStretch => rimStretch.Value;
    public static float RaindropIntensity => raindropIntensity.Value;
    public static bool RaindropOnlyMainCam => raindropOnlyMainCam.Value;
    public static bool SnowShow => snowShow.Value;
    public static float SnowAmount => snowAmount.Value;
    public static float SnowHeavyTime => snowHeavyTime.Value;
    public static float SnowHeavyMultiplier => snowHeavyMultiplier.Value;
    public static bool SnowGusts => snowGusts.Value;
    public static float SnowFlakeSize => snowFlakeSize.Value;
    public static float SnowStickTime => snowStickTime.Value;
    public static float SnowMeltTime => snowMeltTime.Value;
    public static float SnowOpacity => snowOpacity.Value;
    public static bool FrostShow => frostShow.Value;
    public static float FrostMax => frostMax.Value;
    public static float FrostBuildTime => frostBuildTime.Value;
    public static bool FogShow => fogShow.Value;
    public static float FogWeather => fogWeather.Value;
    public static float FogSteam => fogSteam.Value;
    public static float FogInTime => fogInTime.Value;
    public static float FogOutTime => fogOutTime.Value;
    public static float FogShipClear => fogShipClear.Value;
    public static float FogSprintClear => fogSprintClear.Value;
    public static bool BreathShow => breathShow.Value;
    public static float BreathStrength => breathStrength.Value;
    public static string RainWeatherNames => rainWeatherNames.Value;
    public static string SnowWeatherNames => snowWeatherNames.Value;
    public static string HeavySnowWeatherNames => heavySnowWeatherNames.Value;
    public static string FogWeatherNames => fogWeatherNames.Value;

    /// <summary>
    /// The section and key strings here are what the file stores. Renaming one makes it a new
    /// setting that starts at its default, and the old line's value is no longer read.
    /// </summary>
    public static void Bind(ConfigFile config)
    {
        bloodShow = config.Bind("Blood", "BloodShow", true, "Show blood on the visor.");
        bloodEnemies = config.Bind("Blood", "BloodEnemies", true, "Enemies hit close in front splatter the visor.");
        bloodSelf = config.Bind("Blood", "BloodSelf", true, "Your own wounds splatter the visor.");

        // By these defaults, cracks survive a new day but are repaired on a new quota or on
        // revival.
        crackRepairDeath = config.Bind("Cracks", "CrackRepairDeath", true, "Repair the cracks when you are revived after death.");
        crackRepairNewDay = config.Bind("Cracks", "CrackRepairNewDay", false, "Repair the cracks on each new day.");
        crackRepairNewQuota = config.Bind("Cracks", "CrackRepairNewQuota", true, "Repair the cracks on each new quota.");

        // RimStretch is a plain float with no bounds; 1 is the default aspect.
        rimStretch = config.Bind("Rim", "RimStretch", 1f, "Aspect ratio of the visor rim.");

        raindropIntensity = config.Bind("Raindrops", "RaindropIntensity", 1f, "How much rain lands on the visor.");
        // Off by default, so every camera gets the rain unless a player turns this on.
        raindropOnlyMainCam = config.Bind("Raindrops", "RaindropOnlyMainCam", false, "Draw rain only on the player's own camera; other cameras get a plain copy.");

        snowShow = config.Bind("Snow", "SnowShow", true, "Snowflakes stick to the visor on snowy levels.");
        snowAmount = config.Bind("Snow", "SnowAmount", 1f, "How many flakes land.");
        // With the defaults, a player in ordinary snow gets SnowAmount 1 for the first 60 s and,
        // by the description of SnowHeavyMultiplier, three times as many flakes after that.
        snowHeavyTime = config.Bind("Snow", "SnowHeavyTime", 60f, "Seconds in the snow until it falls heavily.");
        snowHeavyMultiplier = config.Bind("Snow", "SnowHeavyMultiplier", 3f, "How many times more flakes land in heavy snow.");
        snowGusts = config.Bind("Snow", "SnowGusts", true, "Gusts bring a lot of snow for a few seconds.");
        snowFlakeSize = config.Bind("Snow", "SnowFlakeSize", 1f, "Size of the flakes.");
        snowStickTime = config.Bind("Snow", "SnowStickTime", 1f, "How long flakes stick before they melt.");
        snowMeltTime = config.Bind("Snow", "SnowMeltTime", 1f, "How long flakes take to melt and dry.");
        // The ranges named in descriptions, such as 0 to 1 here, are text only. No
        // acceptable-value range is passed to Bind, so a file value outside them reaches the
        // readers unchanged.
        snowOpacity = config.Bind("Snow", "SnowOpacity", 1f, "Opacity of the flakes, 0 to 1.");

        frostShow = config.Bind("Frost", "FrostShow", true, "Frost builds up in long heavy snow.");
        frostMax = config.Bind("Frost", "FrostMax", 0.6f, "Most frost on the visor, 0 to 1.");
        // By their descriptions, FrostMax and FrostBuildTime pair up: with the defaults, frost
        // reaches 0.6 of full after 120 s of long heavy snow.
        frostBuildTime = config.Bind("Frost", "FrostBuildTime", 120f, "Seconds for the frost to reach its most.");

        fogShow = config.Bind("Fog", "FogShow", true, "Fog and steam mist the visor.");
        fogWeather = config.Bind("Fog", "FogWeather", 0.6f, "Mist in foggy weather, 0 to 1.");
        fogSteam = config.Bind("Fog", "FogSteam", 0.8f, "Mist at a burst steam valve, 0 to 1.");
        fogInTime = config.Bind("Fog", "FogInTime", 4f, "Seconds for the visor to mist over.");
        fogOutTime = config.Bind("Fog", "FogOutTime", 10f, "Seconds for the mist to clear.");
        // By their descriptions, with the defaults mist takes 10 s to clear outside and 10 / 3 ≈
        // 3.3 s in the ship. At the sprint speed of 0.5 it takes twice as long, 20 s.
        fogShipClear = config.Bind("Fog", "FogShipClear", 3f, "How many times faster the mist clears in the ship.");
        fogSprintClear = config.Bind("Fog", "FogSprintClear", 0.5f, "Mist clearing speed while sprinting, 0.1 to 1.");

        breathShow = config.Bind("Breath", "BreathShow", true, "Your breath mists the visor in the cold.");
        breathStrength = config.Bind("Breath", "BreathStrength", 0.5f, "How much the breath mists, 0 to 1.");

        // Each list is one string, and the default separates names with a comma and a space, so
        // whoever splits it must trim the names. Matching against WeatherRegistry weather names is
        // left to the readers of these properties.
        rainWeatherNames = config.Bind("Modded weather", "RainWeatherNames", "Rain, Drizzle, Downpour", "WeatherRegistry weathers that rain, comma-separated.");
        snowWeatherNames = config.Bind("Modded weather", "SnowWeatherNames", "Snow, Snowfall", "WeatherRegistry weathers that snow, comma-separated.");
        heavySnowWeatherNames = config.Bind("Modded weather", "HeavySnowWeatherNames", "Blizzard", "WeatherRegistry weathers that snow heavily, comma-separated.");
        fogWeatherNames = config.Bind("Modded weather", "FogWeatherNames", "Fog, Mist, Smog", "WeatherRegistry weathers that fog, comma-separated.");
    }
}
