// Stand-in for the game's player and items (GameNetcodeStuff.PlayerControllerB, GrabbableObject,
// FlashlightItem, Item ...): plain, written from what the mod expects of them: damage and death with
// a cause, line of sight from the camera, held items. Movement is the host's (it sets positions).
using System;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId;
        public ulong actualClientId;
        public string playerUsername = "Player";
        public Camera gameplayCamera;
        public Transform thisPlayerBody;
        public SkinnedMeshRenderer thisPlayerModel;
        public bool isPlayerDead;
        public bool isPlayerControlled = true;
        public bool isInsideFactory;
        public bool isTypingChat;
        public bool inTerminalMenu;
        public bool isSprinting;
        public bool disableMoveInput;
        public bool disableLookInput;
        public bool disableInteract;
        public int health = 100;
        public bool criticallyInjured;
        public float movementSpeed = 4.6f;
        public Vector3 externalForceAutoFade;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject ItemOnlySlot;
        public GrabbableObject currentlyHeldObject;
        public GrabbableObject currentlyHeldObjectServer;
        public bool isHoldingObject;
        public bool twoHanded;
        public bool twoHandedAnimation;
        public bool activatingItem;
        public bool IsInspectingItem;
        public float carryWeight = 1f;
        public Animator playerBodyAnimator;
        public Canvas usernameCanvas;
        public QuickMenuManager quickMenuManager;
        public float cameraUp;
        public float fearLevel;
        public CauseOfDeath causeOfDeath;
        public Transform deadBody;

        private void Awake()
        {
            // A collider to be found by enemies' trigger contact.
            if (GetComponent<Collider>() == null)
            {
                CapsuleCollider c = gameObject.AddComponent<CapsuleCollider>();
                c.center = new Vector3(0f, 1f, 0f);
                c.radius = 0.4f;
                c.height = 2f;
            }
        }

        public bool HasLineOfSightToPosition(Vector3 pos, float width = 45f, int range = 60, float proximityAwareness = -1f)
        {
            Vector3 from = gameplayCamera != null ? gameplayCamera.transform.position : transform.position + Vector3.up * 1.6f;
            Vector3 forward = gameplayCamera != null ? gameplayCamera.transform.forward : transform.forward;
            float d = Vector3.Distance(from, pos);
            if (d >= range)
            {
                return false;
            }
            if (d >= proximityAwareness && Vector3.Angle(forward, pos - from) > width)
            {
                return false;
            }
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
            return !Physics.Linecast(from, pos, mask, QueryTriggerInteraction.Ignore);
        }

        public void JumpToFearLevel(float targetFearLevel, bool onlyGoUp = true)
        {
            if (onlyGoUp && targetFearLevel < fearLevel)
            {
                return;
            }
            fearLevel = targetFearLevel;
        }

        /// <summary>
        /// This stub always allows death; the game's version can refuse it, depending on the state
        /// of the round.
        /// </summary>
        public bool AllowPlayerDeath()
        {
            return true;
        }

        /// <summary>
        /// This stub has no owner check, unlike the game, whose DamagePlayer and KillPlayer act
        /// only on the owning client. hasDamageSFX, callRPC and fallDamage are ignored here.
        /// </summary>
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default(Vector3))
        {
            if (isPlayerDead || !AllowPlayerDeath())
            {
                return;
            }
            // The game's rule: a first hit under 50 that would kill leaves the player at 5 HP.
            if (health - damageNumber <= 0 && !criticallyInjured && damageNumber < 50)
            {
                health = 5;
            }
            else
            {
                health = Mathf.Max(0, health - damageNumber);
            }
            criticallyInjured = health < 10;
            Game.Say(playerUsername + " took " + damageNumber + " damage (" + causeOfDeath + "), health " + health);
            if (health <= 0)
            {
                KillPlayer(force, true, causeOfDeath, deathAnimation);
            }
        }

        // A push (externalForceAutoFade) moves the player and fades out; with no gravity here,
        // only its flat part moves him.
        private void Update()
        {
            if (externalForceAutoFade.sqrMagnitude < 0.01f) return;
            transform.position += new Vector3(externalForceAutoFade.x, 0f, externalForceAutoFade.z) * Time.deltaTime;
            externalForceAutoFade = Vector3.Lerp(externalForceAutoFade, Vector3.zero, 5f * Time.deltaTime);
        }

        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, Vector3 positionOffset = default(Vector3), bool setOverrideDropItems = false)
        {
            if (isPlayerDead || !AllowPlayerDeath())
            {
                return;
            }
            DropAllHeldItemsAndSyncNonexact();
            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
            this.causeOfDeath = causeOfDeath;
            if (spawnBody)
            {
                // The body here is an empty GameObject, while the game spawns a ragdoll.
                GameObject body = new GameObject("PlayerBody (" + playerUsername + ")");
                body.transform.position = transform.position + positionOffset;
                deadBody = body.transform;
            }
            Game.Say(playerUsername + " died (" + causeOfDeath + ")" + (spawnBody ? "" : ", no body"));
            if (StartOfRound.Instance != null)
            {
                StartOfRound.Instance.allPlayersDead = Array.TrueForAll(StartOfRound.Instance.allPlayerScripts,
                    p => p == null || p.isPlayerDead || !p.isPlayerControlled);
            }
        }

        public void DisablePlayerModel(GameObject playerObject, bool enable = false, bool disableLocalArms = false)
        {
            // disableLocalArms is ignored; in the game, it also hides the local player's arms
            // model.
            foreach (SkinnedMeshRenderer r in playerObject.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                r.enabled = enable;
            }
        }

        public void DropAllHeldItemsAndSyncNonexact()
        {
            for (int i = 0; i < ItemSlots.Length; i++)
            {
                GrabbableObject item = ItemSlots[i];
                ItemSlots[i] = null;
                if (item != null)
                {
                    item.DiscardItem();
                }
            }
            if (ItemOnlySlot != null)
            {
                ItemOnlySlot.DiscardItem();
                ItemOnlySlot = null;
            }
            currentlyHeldObject = null;
            currentlyHeldObjectServer = null;
            isHoldingObject = false;
            twoHanded = false;
            carryWeight = 1f;
        }

        public void SetItemInElevator(bool droppedInShipRoom, bool droppedInElevator, GrabbableObject gObject)
        {
            gObject.isInShipRoom = droppedInShipRoom;
            gObject.isInElevator = droppedInElevator;
        }

        // For the host: puts the item in the first free slot and holds it.
        public void GrabItem(GrabbableObject item)
        {
            int slot = Array.FindIndex(ItemSlots, g => g == null);
            if (slot < 0)
            {
                return;
            }
            // What was in hand goes into its slot (pocketed).
            if (currentlyHeldObjectServer != null)
            {
                currentlyHeldObjectServer.isPocketed = true;
            }
            ItemSlots[slot] = item;
            item.isHeld = true;
            item.isPocketed = false;
            item.playerHeldBy = this;
            item.heldByPlayerOnServer = true;
            item.parentObject = transform;
            currentlyHeldObject = item;
            currentlyHeldObjectServer = item;
            isHoldingObject = true;
            carryWeight += (item.itemProperties != null ? item.itemProperties.weight : 1f) - 1f;
        }

        // The player drops what is in hand; it falls to the floor below.
        public void DiscardHeldObject()
        {
            // This stub takes no arguments, unlike the game's version, which can also place the
            // object at a given position or on a parent.
            GrabbableObject item = currentlyHeldObjectServer;
            int slot = Array.IndexOf(ItemSlots, item);
            if (item == null || slot < 0)
            {
                return;
            }
            ItemSlots[slot] = null;
            currentlyHeldObject = null;
            currentlyHeldObjectServer = null;
            isHoldingObject = false;
            carryWeight = Mathf.Max(1f, carryWeight - ((item.itemProperties != null ? item.itemProperties.weight : 1f) - 1f));
            item.DiscardItem();
        }
    }
}

public enum CauseOfDeath
{
    Unknown,
    Bludgeoning,
    Gravity,
    Blast,
    Strangulation,
    Suffocation,
    Mauling,
    Gunshots,
    Crushing,
    Drowning,
    Abandoned,
    Electrocution,
    /// <summary>
    /// The game's CauseOfDeath goes on past Kicking with further causes that this stub lacks.
    /// </summary>
    Kicking
}

public class Item : ScriptableObject
{
    public string itemName;
    public bool isScrap;
    public float weight = 1f;
    public string grabAnim;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool isHeld;
    public bool isPocketed;
    public bool isHeldByEnemy;
    public GameNetcodeStuff.PlayerControllerB playerHeldBy;
    public bool isInShipRoom;
    public bool isInElevator;
    public bool isInFactory = true;
    public bool grabbable = true;
    public bool grabbableToEnemies = true;
    public bool heldByPlayerOnServer;
    public Transform parentObject;
    public bool hasHitGround = true;
    public float fallTime = 1f;
    public Vector3 startFallingPosition;
    public Vector3 targetFloorPosition;
    public int floorYRot = -1;
    public bool isBeingUsed;

    public virtual void Update()
    {
        if (parentObject != null && (isHeld || isHeldByEnemy))
        {
            transform.SetPositionAndRotation(parentObject.position, parentObject.rotation);
            return;
        }
        // Falls to targetFloorPosition (in the parent's space) in a quarter of a second.
        if (fallTime < 1f)
        {
            fallTime = Mathf.Min(1f, fallTime + Time.deltaTime * 4f);
            transform.localPosition = Vector3.Lerp(startFallingPosition, targetFloorPosition, fallTime);
            hasHitGround = fallTime >= 1f;
        }
    }

    public void DiscardItem()
    {
        isHeld = false;
        isPocketed = false;
        heldByPlayerOnServer = false;
        playerHeldBy = null;
        parentObject = null;
        transform.position = GetItemFloorPosition();
        fallTime = 1f;
        hasHitGround = true;
    }

    public void GrabItemFromEnemy(EnemyAI enemy)
    {
        isHeldByEnemy = true;
    }

    public void DiscardItemFromEnemy()
    {
        isHeldByEnemy = false;
    }

    public void EnablePhysics(bool enable)
    {
        foreach (Collider c in GetComponentsInChildren<Collider>())
        {
            c.enabled = enable;
        }
        Rigidbody rb = GetComponent<Rigidbody>();
        if (rb != null)
        {
            rb.isKinematic = !enable;
        }
    }

    public void EnableItemMeshes(bool enable)
    {
        foreach (Renderer r in GetComponentsInChildren<Renderer>())
        {
            r.enabled = enable;
        }
    }

    // The floor straight below the start (transform.position when none is given), else the start.
    public Vector3 GetItemFloorPosition(Vector3 startPosition = default(Vector3))
    {
        if (startPosition == Vector3.zero)
        {
            startPosition = transform.position;
        }
        int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
        RaycastHit hit;
        // Cast from a little above, so a start lying on the floor still finds it.
        if (Physics.Raycast(startPosition + Vector3.up * 0.25f, Vector3.down, out hit, 80f, mask, QueryTriggerInteraction.Ignore))
        {
            return hit.point;
        }
        return startPosition;
    }
}

public class FlashlightItem : GrabbableObject
{
    public void SwitchFlashlight(bool on)
    {
        // This stub only sets isBeingUsed; the game's version also turns the flashlight's light on
        // or off.
        isBeingUsed = on;
    }
}

public class RagdollGrabbableObject : GrabbableObject
{
}
