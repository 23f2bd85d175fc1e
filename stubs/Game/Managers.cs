// Stand-in for the game's managers (GameNetworkManager, StartOfRound, RoundManager, HUDManager ...)
// and its small scene components: plain, written from what the mod expects of them. What the game
// would show on screen (tips, damage, deaths, spawns) is printed as "[game] ..." lines.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using UnityEngine.UI;

// What the game shows, as console lines.
public static class Game
{
    public static void Say(string text)
    {
        Console.Out.WriteLine("[game] " + text);
    }
}

public enum ScreenShakeType
{
    Big,
    Small,
    Long,
    VeryStrong
}

[Serializable]
public class UnlockableItem
{
    public string unlockableName;
    public Material suitMaterial;
}

public class UnlockablesList : ScriptableObject
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;

    private void Awake()
    {
        Instance = this;
    }

    // Patched by the mod (postfix); starts this process as the host.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        // Hosting starts as soon as this component starts, unlike the game, where hosting begins
        // from its menu.
        NetworkManager nm = GetComponent<NetworkManager>();
        if (nm == null)
        {
            nm = NetworkManager.Singleton;
        }
        if (nm != null && !nm.IsListening)
        {
            nm.StartHost();
        }
    }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public SelectableLevel[] levels = new SelectableLevel[0];
    public SelectableLevel currentLevel;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public PlayerControllerB localPlayerController;
    public bool allPlayersDead;
    public bool inShipPhase = true;
    public bool shipHasLanded;
    public bool shipIsLeaving;
    // Layers Default (0), Room (8) and Colliders (11).
    public int collidersAndRoomMaskAndDefault = (1 << 0) | (1 << 8) | (1 << 11);
    public Transform elevatorTransform;
    public Transform propsContainer;
    public Transform[] playerSpawnPositions = new Transform[0];
    public UnlockablesList unlockablesList;

    // Patched by the mod (postfix).
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        Instance = this;
    }

    // Patched by the mod (postfix).
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    public void SendChangedWeightEvent()
    {
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public NavMeshHit navHit;
    public SelectableLevel currentLevel;

    private void Awake()
    {
        Instance = this;
    }

    public Vector3 GetNavMeshPosition(Vector3 pos, NavMeshHit navMeshHit = default(NavMeshHit), float sampleRadius = 5f, int areaMask = -1)
    {
        if (NavMesh.SamplePosition(pos, out navMeshHit, sampleRadius, areaMask))
        {
            return navMeshHit.position;
        }
        return pos;
    }

    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        if (enemyType == null)
        {
            enemyType = currentLevel.Enemies[enemyNumber].enemyType;
        }
        GameObject enemy = Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        NetworkObject netObj = enemy.GetComponent<NetworkObject>();
        netObj.Spawn(true);
        Game.Say("spawned " + enemyType.enemyName + " at " + spawnPosition.ToString("F1"));
        return new NetworkObjectReference(netObj);
    }

    // Patched by the mod (prefix): the host lands on a moon.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewLevel(int randomSeed, SelectableLevel newLevel)
    {
        // This stub only records the level and marks the ship landed and the ship phase over; the
        // game starts generating the moon's interior here.
        currentLevel = newLevel;
        if (StartOfRound.Instance != null)
        {
            StartOfRound.Instance.currentLevel = newLevel;
            StartOfRound.Instance.inShipPhase = false;
            StartOfRound.Instance.shipHasLanded = true;
        }
        Game.Say("landed on " + newLevel.PlanetName);
    }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance;
    public Image holdingTwoHandedItem;
    public Image itemOnlySlotIcon;
    public Image[] itemSlotIcons;
    public RawImage playerScreenTexture;
    public TextMeshProUGUI chatText;
    public string lastTip;
    public ScreenShakeType lastShake;

    private void Awake()
    {
        // In the game these HUD parts come from its scene; here, empty child objects carrying the
        // components are created for each part that is unset.
        Instance = this;
        // The HUD's parts, so the mod has something to write to.
        if (holdingTwoHandedItem == null)
        {
            holdingTwoHandedItem = Part<Image>("HoldingTwoHanded");
        }
        if (itemOnlySlotIcon == null)
        {
            itemOnlySlotIcon = Part<Image>("ItemOnlySlotIcon");
        }
        if (itemSlotIcons == null || itemSlotIcons.Length == 0)
        {
            itemSlotIcons = new Image[4];
            for (int i = 0; i < itemSlotIcons.Length; i++)
            {
                itemSlotIcons[i] = Part<Image>("ItemSlotIcon" + i);
            }
        }
        if (playerScreenTexture == null)
        {
            playerScreenTexture = Part<RawImage>("PlayerScreen");
        }
        if (chatText == null)
        {
            chatText = Part<TextMeshProUGUI>("ChatText");
            chatText.font = ScriptableObject.CreateInstance<TMP_FontAsset>();
        }
    }

    private T Part<T>(string partName) where T : Component
    {
        GameObject go = new GameObject(partName);
        go.transform.SetParent(transform, false);
        return go.AddComponent<T>();
    }

    /// <summary>
    /// isWarning, useSave and prefsKey are ignored; in the game, a warning tip is shown differently
    /// and, with useSave, a tip already saved under prefsKey is not shown again.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        lastTip = headerText + ": " + bodyText;
        Game.Say("tip: " + lastTip);
    }

    public void ShakeCamera(ScreenShakeType shakeType)
    {
        // This stub only records the kind of shake; the game moves the camera.
        lastShake = shakeType;
    }

    public void ClearControlTips()
    {
    }
}

public class SoundManager : NetworkBehaviour
{
    public static SoundManager Instance;
    public AudioMixer diageticMixer;

    private void Awake()
    {
        Instance = this;
        if (diageticMixer == null)
        {
            diageticMixer = AudioMixer.Create("Diagetic", "Master");
        }
    }
}

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance;
    public Light sunDirect;
    public Light sunIndirect;

    private void Awake()
    {
        Instance = this;
    }
}

public class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance;
    public PlayerInput playerInput;

    private void Awake()
    {
        Instance = this;
    }
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

public class OccludeAudio : MonoBehaviour
{
    public bool useReverb;
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText;
    public string subText;
    public int nodeType;
    public int minRange = 1;
    public int maxRange = 7;
    public bool requiresLineOfSight = true;
    public int creatureScanID = -1;
}
