// Stand-in for the game's enemy classes (EnemyAI, EnemyType, SelectableLevel ...): plain, written
// from what the mod expects of them: AI intervals on the host, searches from AI node to AI node,
// behaviour states, targetable players, contact with players, death.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

[Serializable]
public class EnemyBehaviourState
{
    public string name;
}

[Serializable]
public class AISearchRoutine
{
    public bool inProgress;
    public bool randomized;
    public float searchPrecision = 5f;

    // The stand-in's own bookkeeping.
    public Vector3 currentSearchStartPosition;
    public List<GameObject> unsearchedNodes = new List<GameObject>();
    public GameObject currentTargetNode;
}

[Serializable]
public class MiscAnimation
{
}

public enum EnemySize
{
    Tiny,
    Medium,
    Giant
}

public enum EnemyWaterType
{
    Walk,
    Swim,
    Float
}

public enum NavSizeLimit
{
    NoLimit,
    MediumSpaces,
    SmallSpaces
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public AnimationCurve probabilityCurve;
    public AnimationCurve numberSpawnedFalloff;
    public bool useNumberSpawnedFalloff;
    public bool spawningDisabled;
    public float PowerLevel = 1f;
    public int DiversityPowerLevel;
    public int MaxCount = 1;
    public bool isOutsideEnemy;
    public bool isDaytimeEnemy;
    public bool canDie = true;
    public bool canBeStunned = true;
    public bool canBeDestroyed = true;
    public bool destroyOnDeath;
    public bool canSeeThroughFog;
    public bool disableAnimatorWhenFar;
    public float stunTimeMultiplier = 1f;
    public float doorSpeedMultiplier = 1f;
    public NavSizeLimit SizeLimit;
    public EnemySize EnemySize;
    public EnemyWaterType WaterType;
    public float timeToPlayAudio;
    public float loudnessMultiplier = 1f;
    public MiscAnimation[] miscAnimations = new MiscAnimation[0];
    public AudioClip[] audioClips = new AudioClip[0];
}

[Serializable]
public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;

    public SpawnableEnemyWithRarity()
    {
    }

    public SpawnableEnemyWithRarity(EnemyType enemyType, int rarity)
    {
        this.enemyType = enemyType;
        this.rarity = rarity;
    }
}

public class SelectableLevel : ScriptableObject
{
    public string PlanetName;
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public NavMeshAgent agent;
    public Transform eye;
    public AudioSource creatureVoice;
    public AudioSource creatureSFX;
    public Animator creatureAnimator;
    public float AIIntervalTime = 0.2f;
    public float updatePositionThreshold = 1f;
    public float syncMovementSpeed = 0.22f;
    public float exitVentAnimationTime = 1f;
    public int enemyHP = 3;
    public AISearchRoutine currentSearch;
    public EnemyBehaviourState[] enemyBehaviourStates = new EnemyBehaviourState[0];
    public EnemyBehaviourState currentBehaviourState;
    public int currentBehaviourStateIndex;
    public bool isEnemyDead;
    public bool ventAnimationFinished;
    public float stunNormalizedTimer;
    public bool movingTowardsTargetPlayer;
    public Vector3 destination;
    public GameObject[] allAINodes = new GameObject[0];
    public AudioClip dieSFX;
    public PlayerControllerB targetPlayer;
    public bool inSpecialAnimation;
    public Vector3 serverPosition;
    public float targetYRotation;

    private float aiTimer;
    private float ventTimer;

    /// <summary>
    /// This stub always gathers objects tagged AINode; the game's Start picks OutsideAINode nodes
    /// instead for an outside enemy.
    /// </summary>
    public virtual void Start()
    {
        allAINodes = GameObject.FindGameObjectsWithTag("AINode");
        if (agent == null)
        {
            agent = gameObject.GetComponentInChildren<NavMeshAgent>(false);
        }
        serverPosition = transform.position;
        destination = transform.position;
    }

    public virtual void Update()
    {
        if (isEnemyDead)
        {
            return;
        }
        // Crawling out of the vent takes exitVentAnimationTime.
        if (!ventAnimationFinished)
        {
            ventTimer += Time.deltaTime;
            ventAnimationFinished = ventTimer >= exitVentAnimationTime;
        }
        if (stunNormalizedTimer > 0f)
        {
            float mult = enemyType != null && enemyType.stunTimeMultiplier > 0f ? enemyType.stunTimeMultiplier : 1f;
            stunNormalizedTimer = Mathf.Max(0f, stunNormalizedTimer - Time.deltaTime / mult);
        }
        if (!IsOwner)
        {
            return;
        }
        serverPosition = transform.position;
        aiTimer -= Time.deltaTime;
        if (aiTimer <= 0f)
        {
            aiTimer = AIIntervalTime;
            DoAIInterval();
        }
    }

    public virtual void DoAIInterval()
    {
        if (currentSearch != null && currentSearch.inProgress)
        {
            ContinueSearch(currentSearch);
        }
        if (movingTowardsTargetPlayer && targetPlayer != null)
        {
            destination = targetPlayer.transform.position;
        }
        if (agent != null && agent.enabled)
        {
            agent.SetDestination(destination);
        }
    }

    // Walks on to the next AI node once the last one is (nearly) reached.
    private void ContinueSearch(AISearchRoutine search)
    {
        bool arrived = Vector3.Distance(transform.position, destination) < 2f;
        if (search.currentTargetNode != null && !arrived)
        {
            return;
        }
        search.unsearchedNodes.RemoveAll(n => n == null);
        if (search.unsearchedNodes.Count == 0)
        {
            // Every node was visited: the search starts over.
            search.unsearchedNodes.AddRange(allAINodes);
            search.unsearchedNodes.Remove(search.currentTargetNode);
            if (search.unsearchedNodes.Count == 0)
            {
                return;
            }
        }
        GameObject next = search.unsearchedNodes[0];
        if (search.randomized)
        {
            next = search.unsearchedNodes[UnityEngine.Random.Range(0, search.unsearchedNodes.Count)];
        }
        else
        {
            foreach (GameObject n in search.unsearchedNodes)
            {
                if (Vector3.Distance(n.transform.position, search.currentSearchStartPosition)
                    < Vector3.Distance(next.transform.position, search.currentSearchStartPosition))
                {
                    next = n;
                }
            }
        }
        search.unsearchedNodes.Remove(next);
        search.currentTargetNode = next;
        SetDestinationToPosition(next.transform.position, false);
    }

    public void StartSearch(Vector3 startOfSearch, AISearchRoutine newSearch = null)
    {
        StopSearch(currentSearch, true);
        currentSearch = newSearch ?? new AISearchRoutine();
        currentSearch.currentSearchStartPosition = startOfSearch;
        currentSearch.unsearchedNodes = new List<GameObject>(allAINodes);
        currentSearch.currentTargetNode = null;
        currentSearch.inProgress = true;
    }

    public void StopSearch(AISearchRoutine search, bool clear = true)
    {
        if (search == null)
        {
            return;
        }
        search.inProgress = false;
        if (clear)
        {
            search.unsearchedNodes.Clear();
            search.currentTargetNode = null;
        }
    }

    /// <summary>
    /// checkForPath is ignored and true is always returned; in the game, a requested path check
    /// makes this return false when the position cannot be reached.
    /// </summary>
    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false)
    {
        movingTowardsTargetPlayer = false;
        destination = position;
        return true;
    }

    public void SetMovingTowardsTargetPlayer(PlayerControllerB playerScript)
    {
        targetPlayer = playerScript;
        movingTowardsTargetPlayer = true;
    }

    public void SwitchToBehaviourStateOnLocalClient(int stateIndex)
    {
        currentBehaviourStateIndex = stateIndex;
        if (enemyBehaviourStates != null && stateIndex >= 0 && stateIndex < enemyBehaviourStates.Length)
        {
            currentBehaviourState = enemyBehaviourStates[stateIndex];
        }
    }

    // Patched by the mod (by name; the first parameter must stay "playerScript").
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlayerIsTargetable(PlayerControllerB playerScript, bool cannotBeInShip = false, bool overrideInsideFactoryCheck = false, bool checkIfInsideFactory = false)
    {
        // cannotBeInShip and checkIfInsideFactory are ignored here; in the game, cannotBeInShip
        // makes a player inside the ship room untargetable.
        if (playerScript == null || playerScript.isPlayerDead || !playerScript.isPlayerControlled)
        {
            return false;
        }
        // An inside enemy only targets players inside the facility (and an outside one those outside).
        bool insideEnemy = enemyType == null || !enemyType.isOutsideEnemy;
        if (!overrideInsideFactoryCheck && playerScript.isInsideFactory != insideEnemy)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// This stub returns any targetable player, while the game's version returns null unless the
    /// player is the local client's own.
    /// </summary>
    public PlayerControllerB MeetsStandardPlayerCollisionConditions(Collider other, bool inKillAnimation = false, bool overrideIsInsideFactoryCheck = false)
    {
        if (isEnemyDead || inKillAnimation || other == null)
        {
            return null;
        }
        PlayerControllerB player = other.GetComponent<PlayerControllerB>();
        if (player == null)
        {
            player = other.GetComponentInParent<PlayerControllerB>();
        }
        if (player == null || !PlayerIsTargetable(player, false, overrideIsInsideFactoryCheck, false))
        {
            return null;
        }
        return player;
    }

    public virtual void OnCollideWithPlayer(Collider other)
    {
    }

    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
    }

    /// <summary>
    /// With destroy set, this stub removes the object even when enemyType.canBeDestroyed is false;
    /// the game checks that flag first.
    /// </summary>
    public virtual void KillEnemy(bool destroy = false)
    {
        if (destroy)
        {
            Destroy(gameObject);
            return;
        }
        if (isEnemyDead)
        {
            return;
        }
        isEnemyDead = true;
        if (creatureVoice != null && dieSFX != null)
        {
            creatureVoice.PlayOneShot(dieSFX, 1f);
        }
        if (agent != null)
        {
            agent.speed = 0f;
        }
        Game.Say((enemyType != null ? enemyType.enemyName : name) + " died");
    }

    public void KillEnemyOnOwnerClient(bool overrideDestroy = false)
    {
        if (IsOwner)
        {
            KillEnemy(overrideDestroy);
        }
    }
}

public class FlowermanAI : EnemyAI
{
}

// Trigger contact: tells mainScript about every living player inside this object's collider.
public class EnemyAICollisionDetect : MonoBehaviour
{
    public EnemyAI mainScript;

    /// <summary>
    /// The game reports contact through OnTriggerStay physics callbacks; this stub polls every
    /// frame instead, counting a player when a point 1 unit above his position lies in the
    /// collider's bounds. Bounds.Expand(0.8) adds 0.8 to the size, 0.4 on each side, so a collider
    /// whose top is at 0.7 still catches a player standing on the ground at 0, checked at height 1.
    /// </summary>
    private void Update()
    {
        if (mainScript == null || StartOfRound.Instance == null)
        {
            return;
        }
        Collider own = GetComponent<Collider>();
        if (own == null || !own.enabled)
        {
            return;
        }
        Bounds b = own.bounds;
        b.Expand(0.8f); // the player's own width
        foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
        {
            if (p == null || p.isPlayerDead || !p.isPlayerControlled)
            {
                continue;
            }
            Vector3 at = p.transform.position + Vector3.up;
            Collider pc = p.GetComponent<Collider>();
            if (pc != null && b.Contains(at))
            {
                mainScript.OnCollideWithPlayer(pc);
            }
        }
    }
}
