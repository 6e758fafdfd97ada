// Stand-in for the game's own classes (its Assembly-CSharp), in their namespaces: only the
// members the plug-in reads or patches. The patched methods keep real bodies and are never
// inlined, so Harmony's patches run. GameScene builds what the game's scene and prefabs hold.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public int health = 100;
        public bool isPlayerDead;
        public Camera gameplayCamera;
        public Transform cameraContainerTransform;
        public Transform localVisor;
        public bool isInsideFactory;
        public bool isInHangarShipRoom;
        public bool isUnderwater;
        public bool isSprinting;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ConnectClientToPlayerObject() { }

        /// Lowers health; at 0 the player dies.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown)
        {
            // The game's method takes further parameters between damageNumber and causeOfDeath;
            // here damage only lowers health and sets this flag.
            if (isPlayerDead) return;
            health = Mathf.Max(0, health - damageNumber);
            isPlayerDead = health == 0;
        }
    }
}

/// <summary>
/// A subset of the game's causes, so their numbers need not match the game's.
/// </summary>
public enum CauseOfDeath { Unknown, Bludgeoning, Gravity, Mauling, Drowning, Abandoned, Electrocution }

/// <summary>
/// The game's enum has more members and starts at None = -1, so a number given for a weather names
/// a different member here than in the game.
/// </summary>
public enum LevelWeatherType { None, Rainy, Stormy, Foggy, Flooded }

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;

    void Awake() => Instance = this;
}

public class SelectableLevel : ScriptableObject
{
    public bool levelIncludesSnowFootprints;
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;
    public SelectableLevel currentLevel;
    public bool inShipPhase;
    public PlayerControllerB[] allPlayerScripts;

    void Awake() => Instance = this;

    /// Brings every dead player back at full health.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReviveDeadPlayers()
    {
        foreach (var player in allPlayerScripts)
            if (player.isPlayerDead)
            {
                player.isPlayerDead = false;
                player.health = 100;
            }
    }
}

public class TimeOfDay : MonoBehaviour
{
    public static TimeOfDay Instance;
    public LevelWeatherType currentLevelWeather = LevelWeatherType.None;

    void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDayChanged() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncNewProfitQuotaClientRpc(int newProfitQuota) { }
}

public class EnemyAI : MonoBehaviour
{
    public Transform eye;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitEnemy(int force = 1) { }
}

public class SteamValveHazard : MonoBehaviour
{
#pragma warning disable CS0414 // read by the plug-in through Harmony
    private bool valveHasBurst;
    private bool valveHasBeenRepaired;
#pragma warning restore CS0414

    public void BurstValve()
    {
        valveHasBurst = true;
        valveHasBeenRepaired = false;
    }

    public void FixValve() => valveHasBeenRepaired = true;
}

/// Stand-in only: loads the game's scene as its prefabs would build it, for the example and
/// the tests. The local player's camera stands at (0, 1.6, 0) looking along +z.
public static class GameScene
{
    public static PlayerControllerB LocalPlayer, OtherPlayer;
    public static EnemyAI Enemy;
    public static SteamValveHazard Valve;
    public static Camera SecondCamera;
    /// A roof on layer 8 over the local player, inactive until the host puts the player under it.
    public static GameObject Roof;

    public static void Load()
    {
        Engine.LoadScene();
        new GameObject("Rendering").transform.SetParent(new GameObject("Systems").transform);
        var round = new GameObject("StartOfRound", typeof(StartOfRound)).GetComponent<StartOfRound>();
        round.currentLevel = ScriptableObject.CreateInstance<SelectableLevel>();
        new GameObject("TimeOfDay", typeof(TimeOfDay));
        var network = new GameObject("GameNetworkManager", typeof(GameNetworkManager)).GetComponent<GameNetworkManager>();
        LocalPlayer = Player("Player", new Vector3(0f, 1.6f, 0f));
        OtherPlayer = Player("Player (1)", new Vector3(0f, 1.6f, 5f));
        OtherPlayer.gameplayCamera.enabled = false;
        round.allPlayerScripts = new[] { LocalPlayer, OtherPlayer };
        network.localPlayerController = LocalPlayer;

        Enemy = new GameObject("Enemy", typeof(EnemyAI)).GetComponent<EnemyAI>();
        Enemy.eye = new GameObject("Eye").transform;
        Enemy.eye.SetParent(Enemy.transform);
        Enemy.eye.position = new Vector3(0f, 1.6f, 10f);
        Valve = new GameObject("SteamValve", typeof(SteamValveHazard)).GetComponent<SteamValveHazard>();
        Valve.transform.position = new Vector3(2f, 1.6f, 0f);
        SecondCamera = new GameObject("SecondCamera", typeof(Camera)).GetComponent<Camera>();
        SecondCamera.targetTexture = new RenderTexture(512, 512, 24, RenderTextureFormat.ARGB32) { name = "SecondCamera target" };
        SecondCamera.transform.position = new Vector3(0f, 3f, -20f);
        Roof = new GameObject("Roof", typeof(BoxCollider)) { layer = 8 };
        Roof.transform.position = new Vector3(0f, 5f, 0f);
        Roof.GetComponent<BoxCollider>().size = new Vector3(20f, 0.5f, 20f);
        Roof.SetActive(false);
    }

    static PlayerControllerB Player(string name, Vector3 eyes)
    {
        var player = new GameObject(name, typeof(PlayerControllerB)).GetComponent<PlayerControllerB>();
        player.cameraContainerTransform = Child(player.transform, "CameraContainer");
        player.cameraContainerTransform.position = eyes;
        player.gameplayCamera = Child(player.cameraContainerTransform, "MainCamera").gameObject.AddComponent<Camera>();
        player.gameplayCamera.transform.position = eyes;
        player.gameplayCamera.targetTexture = new RenderTexture(860, 520, 24, RenderTextureFormat.ARGB32) { name = name + " view" };
        player.localVisor = Child(player.transform, "LocalVisor");
        var glass = Child(player.localVisor, "VisorMesh").gameObject;
        glass.AddComponent<MeshFilter>().mesh = new Mesh { name = "Visor" };
        glass.AddComponent<MeshRenderer>().material = new Material(new Shader { name = "Visor" });
        var plane = Child(Child(player.localVisor, "ScavengerHelmet"), "Plane").gameObject.AddComponent<MeshRenderer>();
        plane.material = new Material(new Shader { name = "Helmet glass" });
        return player;
    }

    static Transform Child(Transform parent, string name)
    {
        var child = new GameObject(name).transform;
        child.SetParent(parent);
        return child;
    }
}
