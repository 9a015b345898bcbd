/*
 * Places gift-box presents in generated levels and keeps them consistent across Photon clients.
 * The plugin binds its settings and attaches a PresentEventRouter. Once per level, after the level
 * is generated and the game is in its main state, the router's Update calls
 * PresentSpawner.HostSpawnPresents on the host or when offline. Every present is built by
 * PresentPrefabBuilder and stored by id in the router's static Active table, which the other
 * methods read. When the local player opens a present, PresentInteraction plays its animation and
 * then sends the request to the host, which checks it before resolving it; effect, create and
 * destroy messages are then sent as events that clients accept only from the master client.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LordaRio
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class LordaRioPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "alranix.repo.lordario";
        public const string PluginName = "LordaRio";
        public const string PluginVersion = "2.0.2";

        /// <summary>
        /// Set in Awake and cleared in OnDestroy, so other code can tell whether the plugin is
        /// still loaded.
        /// </summary>
        internal static LordaRioPlugin Instance { get; private set; }
        internal static ManualLogSource Log { get; private set; }
        internal static ConfigEntry<float> ExplosionChance { get; private set; }
        internal static ConfigEntry<int> MinSpawnItems { get; private set; }
        internal static ConfigEntry<int> MaxSpawnItems { get; private set; }
        internal static ConfigEntry<int> MinPresents { get; private set; }
        internal static ConfigEntry<int> MaxPresents { get; private set; }
        internal static ConfigEntry<bool> SkipStartRoom { get; private set; }

        /// <summary>
        /// The router is added to the plugin's own GameObject, so OnDestroy removes it along with
        /// the plugin.
        /// </summary>
        private PresentEventRouter router;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            ExplosionChance = Config.Bind("Gameplay", "ExplosionChance", 0.2f, "Chance from 0 to 1 for a present to explode instead of dropping loot.");
            MinSpawnItems = Config.Bind("Gameplay", "MinSpawnItems", 1, "Minimum loot drops from a present.");
            MaxSpawnItems = Config.Bind("Gameplay", "MaxSpawnItems", 6, "Maximum loot drops from a present.");
            MinPresents = Config.Bind("Spawning", "MinPresents", 1, "Minimum presents per level.");
            MaxPresents = Config.Bind("Spawning", "MaxPresents", 3, "Maximum presents per level.");
            SkipStartRoom = Config.Bind("Spawning", "SkipStartRoom", true, "Skip the closest path points to the truck.");
            // From here the router's Update drives spawning each frame, and it reads the config
            // entries bound above.
            router = gameObject.AddComponent<PresentEventRouter>();
        }

        private void OnDestroy()
        {
            if (router) Destroy(router);
            Instance = null;
        }

        /// <summary>
        /// True when outside any Photon room or when this client is the master client, so offline
        /// play takes the host path with no networking.
        /// </summary>
        internal static bool IsHostOrOffline() { return !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient; }
        /// <summary>
        /// Unlike IsHostOrOffline, this is false offline; it marks code that should run only for a
        /// real networked host.
        /// </summary>
        internal static bool IsHost() { return PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient; }
        internal static bool IsOffline() { return !PhotonNetwork.InRoom; }
    }

    /// <summary>
    /// Loads the "treat" prefab from an asset bundle once and keeps both the bundle and the prefab
    /// in static fields for later calls.
    /// </summary>
    internal static class PresentAssetLoader
    {
        private static AssetBundle bundle;
        private static GameObject cachedTreat;

        internal static GameObject LoadTreatPrefab()
        {
            try
            {
                // The cached prefab is checked first, so after one successful load no more file or
                // bundle lookups happen.
                if (cachedTreat)
                    return cachedTreat;
                if (!bundle)
                {
                    string folder = Path.GetDirectoryName(typeof(LordaRioPlugin).Assembly.Location) ?? string.Empty;
                    string beside = Path.Combine(folder, "trick");
                    string sub = Path.Combine(folder, "Alranix", "trick");
                    // The bundle file is looked for next to the plugin DLL first, then in a
                    // subfolder beside it. Null is returned if neither path exists.
                    string chosen = File.Exists(beside) ? beside : sub;
                    if (!File.Exists(chosen))
                        return null;
                    bundle = AssetBundle.LoadFromFile(chosen);
                    if (!bundle)
                        return null;
                }
                cachedTreat = bundle.LoadAsset<GameObject>("treat");
                return cachedTreat;
            }
            catch
            {
                // Any exception from file access or bundle loading ends with null, so callers must
                // handle a missing prefab.
                return null;
            }
        }
    }

    /// <summary>
    /// Sends and receives the present's Photon events, tracks live presents by id and decides when
    /// a level gets its presents.
    /// </summary>
    internal sealed class PresentEventRouter : MonoBehaviour, IOnEventCallback
    {
        /// <summary>
        /// Custom Photon event codes, one for each kind of present message this router sends or
        /// handles.
        /// </summary>
        internal enum Ev : byte
        {
            Create = 61,
            Interact = 62,
            TreatFX = 63,
            ExplodeFX = 64,
            Destroy = 65,
        }

        /// <summary>
        /// Static and shared by all users, it maps a present id to its GameObject. It is cleared
        /// when the level generator changes or the router is disabled, so ids never carry over
        /// between levels.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, GameObject> Active =
            new System.Collections.Generic.Dictionary<string, GameObject>();
        private LevelGenerator generator;
        private float readyAt;
        private bool spawned;
        private bool callbackHooked;

        private void OnDisable()
        {
            generator = null;
            Active.Clear();
            RemoveCallbackHook();
        }

        public void OnEvent(EventData photonEvent)
        {
            try
            {
                // Only Interact may come from any client; every other code is dropped unless the
                // master client sent it. With no master client the comparison fails, so those
                // events are dropped too.
                if (photonEvent.Code != (byte)Ev.Interact &&
                    photonEvent.Sender != PhotonNetwork.MasterClient?.ActorNumber)
                    return;
                switch ((Ev)photonEvent.Code)
                {
                    case Ev.Create: ReceiveCreate(photonEvent.CustomData); break;
                    case Ev.Interact: ReceiveInteract(photonEvent.CustomData, photonEvent.Sender); break;
                    case Ev.TreatFX: PlayFXLocal(Ev.TreatFX, (Vector3)photonEvent.CustomData); break;
                    case Ev.ExplodeFX: PlayFXLocal(Ev.ExplodeFX, (Vector3)photonEvent.CustomData); break;
                    case Ev.Destroy: LocalDestroy(photonEvent.CustomData as string); break;
                }
            }
            catch
            {
            }
        }

        internal static void Raise(Ev code, object payload, ReceiverGroup receivers)
        {
            // In a connected room the event goes through Photon, and the chosen ReceiverGroup sets
            // who gets it; otherwise the matching local action runs right away.
            if (PhotonNetwork.InRoom && PhotonNetwork.IsConnectedAndReady)
            {
                PhotonNetwork.RaiseEvent((byte)code, payload,
                    new RaiseEventOptions { Receivers = receivers }, SendOptions.SendReliable);
                return;
            }
            try
            {
                switch (code)
                {
                    case Ev.TreatFX:
                        // Offline this matches PlayFXLocal: a small, silent effect with no damage
                        // for a treat, and a 1.2-size blast dealing 75 player and 160 enemy damage
                        // with force 4 for an explosion.
                        PresentInteraction.SpawnExplosionPrefab((Vector3)payload, 0.5f, 0, 0, 0f, true);
                        break;
                    case Ev.ExplodeFX:
                        PresentInteraction.SpawnExplosionPrefab((Vector3)payload, 1.2f, 75, 160, 4f, false);
                        break;
                    case Ev.Destroy:
                        LocalDestroy(payload as string);
                        break;
                    case Ev.Create:
                        // A Create payload is [id, position, rotation]; shorter or non-array
                        // payloads are ignored.
                        object[] a = payload as object[];
                        if (a != null && a.Length >= 3)
                            CreateLocalPresent(a[0] as string, (Vector3)a[1], (Quaternion)a[2]);
                        break;
                }
            }
            catch
            {
            }
        }

        internal static void CreateLocalPresent(string id, Vector3 position, Quaternion rotation)
        {
            try
            {
                if (string.IsNullOrEmpty(id)) return;
                // An id that is already present is ignored, so a repeated Create (for example the
                // host's own broadcast echo) never builds a second copy.
                if (Active.ContainsKey(id)) return;
                Active[id] = PresentPrefabBuilder.Build(id, position, rotation);
            }
            catch
            {
            }
        }

        internal static void LocalDestroy(string id)
        {
            try
            {
                if (string.IsNullOrEmpty(id)) return;
                // The entry is removed even when its GameObject was already destroyed elsewhere,
                // so stale ids do not stay in the table.
                if (Active.TryGetValue(id, out GameObject go) && go) Destroy(go);
                Active.Remove(id);
            }
            catch { }
        }

        internal static void PlayFXLocal(Ev code, Vector3 position)
        {
            try
            {
                switch (code)
                {
                    case Ev.TreatFX: PresentInteraction.SpawnExplosionPrefab(position, 0.5f, 0, 0, 0f, true); break;
                    case Ev.ExplodeFX: PresentInteraction.SpawnExplosionPrefab(position, 1.2f, 75, 160, 4f, false); break;
                }
            }
            catch
            {
            }
        }

        internal static void RequestInteract(string id, Vector3 position)
        {
            // The host or an offline player resolves at once; a client sends [id, position] to the
            // master client only, which checks it in ReceiveInteract.
            if (LordaRioPlugin.IsHostOrOffline())
            {
                PresentSpawner.HostResolveInteraction(id, position);
                return;
            }
            Raise(Ev.Interact, new object[] { id, position }, ReceiverGroup.MasterClient);
        }

        private void Update()
        {
            LevelGenerator current = LevelGenerator.Instance;
            // A new LevelGenerator instance means a new level, so tracked presents, the event
            // hook, the delay timer and the spawned flag are all reset.
            if (!ReferenceEquals(generator, current))
            {
                Active.Clear();
                RemoveCallbackHook();
                generator = current;
                readyAt = 0f;
                spawned = false;
            }
            if (!current || !RunManager.instance || !RunManager.instance.levelCurrent || !SemiFunc.RunIsLevel())
                return;
            // Clients hook callbacks too, so they can receive Create and FX events even though
            // they never spawn.
            if (!callbackHooked)
                EnsureCallbackHooked();
            if (spawned || !current.Generated || !GameDirector.instance || GameDirector.instance.currentState != GameDirector.gameState.Main)
                return;
            if (!LordaRioPlugin.IsHostOrOffline() || current.LevelPathPoints == null || current.LevelPathPoints.Count == 0)
                return;
            // readyAt of 0 means the delay has not started. If every condition first holds at
            // Time.time 10, readyAt becomes 10.5 and spawning happens on the first frame at or
            // after 10.5.
            if (readyAt == 0f)
                readyAt = Time.time + 0.5f;
            if (Time.time < readyAt)
                return;
            // Set before the call, so an exception in spawning cannot make it run again in this
            // level.
            spawned = true;
            PresentSpawner.HostSpawnPresents();
        }

        private void EnsureCallbackHooked()
        {
            // Hooking needs a connected room; offline this never registers, and Raise runs local
            // actions directly instead.
            if (!callbackHooked && PhotonNetwork.InRoom && PhotonNetwork.IsConnectedAndReady)
            {
                PhotonNetwork.AddCallbackTarget(this);
                callbackHooked = true;
            }
        }

        private void RemoveCallbackHook()
        {
            if (callbackHooked)
            {
                PhotonNetwork.RemoveCallbackTarget(this);
                callbackHooked = false;
            }
        }

        private static void ReceiveCreate(object customData)
        {
            // The host ignores Create events, so only clients build presents from them.
            if (LordaRioPlugin.IsHost()) return;
            object[] a = customData as object[];
            if (a != null && a.Length >= 3)
                CreateLocalPresent(a[0] as string, (Vector3)a[1], (Quaternion)a[2]);
        }

        private static void ReceiveInteract(object customData, int sender)
        {
            if (!LordaRioPlugin.IsHost()) return;
            // Only the id is taken from the payload; the position the client sent is not used.
            if (!(customData is object[] a) || a.Length < 1 || !(a[0] is string id)) return;
            if (!Active.TryGetValue(id, out GameObject go) || !go) return;
            PlayerAvatar player = SemiFunc.PlayerGetList()
                .FirstOrDefault(p => p && p.photonView && p.photonView.OwnerActorNr == sender);
            // The sender's avatar must exist and be within 6 units of the stored present, e.g. 5
            // units passes and 7 is rejected, looser than the 2-unit local use range.
            if (!player || Vector3.Distance(player.transform.position, go.transform.position) > 6f) return;
            // The host's own copy of the present supplies the position, not the client's report.
            PresentSpawner.HostResolveInteraction(id, go.transform.position);
        }

        /// <summary>
        /// Looks up a live present's position by id; it returns false for empty ids, unknown ids or
        /// destroyed objects.
        /// </summary>
        internal static bool TryLocate(string id, out Vector3 position)
        {
            position = default;
            if (string.IsNullOrEmpty(id)) return false;
            if (!Active.TryGetValue(id, out GameObject go) || !go) return false;
            position = go.transform.position;
            return true;
        }
    }

    /// <summary>
    /// Attached to each built present: it shows the open prompt to a nearby local player, plays the
    /// opening animation, then sends the interaction request.
    /// </summary>
    internal sealed class PresentInteraction : MonoBehaviour
    {
        private const string AnimationBool = "Present";
        private const string AnimationStateName = "Open Present";
        private const float AnimationDelaySeconds = 2f;
        private const float CooldownSeconds = 0.6f;
        private const float UseRange = 2f;

        /// <summary>
        /// Harmony field references into the game's explosion component, resolved once by
        /// EnsureFieldRefs and used to change each spawned explosion.
        /// </summary>
        private static AccessTools.FieldRef<ParticlePrefabExplosion, float> explosionSizeRef;
        private static AccessTools.FieldRef<ParticlePrefabExplosion, int> explosionDamageRef;
        private static AccessTools.FieldRef<ParticlePrefabExplosion, int> explosionDamageEnemyRef;
        private static AccessTools.FieldRef<ParticlePrefabExplosion, float> forceMultiplierRef;
        private static bool fieldRefsReady;
        private static bool fieldRefsFailed;

        private bool armed;
        private float nextUse;

        internal string Id { get; set; } = string.Empty;

        private System.Collections.IEnumerator Start()
        {
            // Waiting one frame before arming means a present cannot be opened in the frame it is
            // created.
            yield return null;
            armed = true;
            try
            {
                Animator anim = GetComponentInChildren<Animator>(true);
                if (anim != null)
                {
                    // AlwaysAnimate makes the opening animation run even when the renderer is
                    // culled. Rebind plus Update(0) resets the animator to its first pose.
                    anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                    anim.updateMode = AnimatorUpdateMode.Normal;
                    anim.Rebind();
                    anim.Update(0f);
                }
            }
            catch
            {
            }
        }

        private void Update()
        {
            // armed is cleared when the present is opened and never set again here, so each
            // present can be opened only once on this client.
            if (!armed) return;
            if (string.IsNullOrEmpty(Id)) return;
            if (Time.time < nextUse) return;
            if (!TryGetPlayerPosition(out Vector3 playerPos)) return;
            // Range is checked against the local player's controller, or the main camera as a
            // fallback, within 2 units.
            if (Vector3.Distance(playerPos, transform.position) > UseRange) return;
            SemiFunc.UIFocusText("Press <color=yellow>E</color> to open", Color.white, Color.yellow, 3f);
            if (SemiFunc.InputDown(InputKey.Interact))
            {
                nextUse = Time.time + CooldownSeconds;
                armed = false;
                // The trigger collider is turned off before the animation starts, so the box no
                // longer counts for interaction while it waits to resolve.
                DisableInteractionCollider();
                StartCoroutine(PlayAnimationThenResolve());
            }
        }

        internal static bool SpawnExplosionPrefab(Vector3 position, float size, int damage, int enemyDamage, float forceMultiplier, bool disableSound)
        {
            try
            {
                // The explosion prefab is loaded from Resources on every call; false is returned
                // if it is missing or anything throws.
                GameObject prefab = Resources.Load<GameObject>("Effects/Part Prefab Explosion");
                if (prefab == null) return false;
                GameObject go = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
                ParticlePrefabExplosion exp = go.GetComponent<ParticlePrefabExplosion>();
                if (exp != null)
                {
                    EnsureFieldRefs();
                    // If the field references could not be resolved, the explosion still spawns
                    // but keeps the prefab's own size, damage and force.
                    if (fieldRefsReady)
                    {
                        // Values are clamped: size to at least 0.01, damage and force to at least
                        // 0, so a negative argument cannot reach the component.
                        explosionSizeRef(exp) = Mathf.Max(0.01f, size);
                        explosionDamageRef(exp) = Mathf.Max(0, damage);
                        explosionDamageEnemyRef(exp) = Mathf.Max(0, enemyDamage);
                        forceMultiplierRef(exp) = Mathf.Max(0f, forceMultiplier);
                    }
                    if (disableSound)
                    {
                        // Muting every child AudioSource, including inactive ones, keeps the treat
                        // effect silent.
                        foreach (AudioSource src in go.GetComponentsInChildren<AudioSource>(true))
                            src.mute = true;
                    }
                }
                // True means an explosion object was created, even if it had no
                // ParticlePrefabExplosion component to adjust.
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static void EnsureFieldRefs()
        {
            // Resolution is tried only once; after a failure, later calls return at once without
            // retrying.
            if (fieldRefsReady || fieldRefsFailed) return;
            try
            {
                explosionSizeRef = AccessTools.FieldRefAccess<ParticlePrefabExplosion, float>("explosionSize");
                explosionDamageRef = AccessTools.FieldRefAccess<ParticlePrefabExplosion, int>("explosionDamage");
                explosionDamageEnemyRef = AccessTools.FieldRefAccess<ParticlePrefabExplosion, int>("explosionDamageEnemy");
                forceMultiplierRef = AccessTools.FieldRefAccess<ParticlePrefabExplosion, float>("forceMultiplier");
                fieldRefsReady = true;
            }
            catch
            {
                fieldRefsFailed = true;
            }
        }

        private System.Collections.IEnumerator PlayAnimationThenResolve()
        {
            Animator animator = null;
            bool usedBool = false;
            try
            {
                animator = GetComponentInChildren<Animator>(true);
                if (animator != null)
                {
                    // All layer weights are set to 1 so that the opening motion is not hidden by a
                    // layer with zero weight.
                    for (int layer = 0; layer < animator.layerCount; layer++)
                        animator.SetLayerWeight(layer, 1f);
                    // The "Present" bool parameter is used when the controller has it; otherwise
                    // the code cross-fades to the "Open Present" state on layer 0 if that exists,
                    // and with neither the wait still happens.
                    if (HasAnimationBool(animator))
                    {
                        animator.SetBool(AnimationBool, true);
                        usedBool = true;
                    }
                    else
                    {
                        int hash = Animator.StringToHash(AnimationStateName);
                        if (animator.HasState(0, hash))
                            animator.CrossFade(hash, 0.05f, 0, 0f);
                    }
                    animator.Update(0f);
                }
            }
            catch
            {
            }
            // Resolution waits 2 seconds whether or not an animation played, so the outcome always
            // comes after the same delay.
            yield return new WaitForSeconds(AnimationDelaySeconds);
            if (usedBool && animator != null)
            {
                try { animator.SetBool(AnimationBool, false); }
                catch { }
            }
            // Current position and id go to the router, which resolves the open directly on the
            // host or offline, or sends it to the master client.
            PresentEventRouter.RequestInteract(Id, transform.position);
        }

        private static bool HasAnimationBool(Animator animator)
        {
            try
            {
                // Parameters are searched by both name and type, so a non-bool parameter named
                // "Present" does not count.
                AnimatorControllerParameter[] parameters = animator.parameters;
                for (int i = 0; i < parameters.Length; i++)
                    if (parameters[i].type == AnimatorControllerParameterType.Bool &&
                        parameters[i].name == AnimationBool)
                        return true;
            }
            catch
            {
            }
            return false;
        }

        private static bool TryGetPlayerPosition(out Vector3 position)
        {
            PlayerController controller = PlayerController.instance;
            if (controller != null)
            {
                position = controller.transform.position;
                return true;
            }
            if (Camera.main != null)
            {
                position = Camera.main.transform.position;
                return true;
            }
            position = default;
            return false;
        }

        private void DisableInteractionCollider()
        {
            try
            {
                // The child is found by the name "InteractCollider", which PresentPrefabBuilder
                // gives it.
                Collider col = transform.Find("InteractCollider")?.GetComponent<Collider>();
                if (col != null)
                    col.enabled = false;
            }
            catch
            {
            }
        }
    }

    internal static class PresentPrefabBuilder
    {
        internal static GameObject Build(string id, Vector3 position, Quaternion rotation)
        {
            // The ray starts 0.5 above the given point and runs 2 down, so ground up to 1.5 below
            // is found. For position y=10 and a hit at 9.8, the box sits at 9.85 and is tilted to
            // the hit normal.
            Vector3 spawn = position + Vector3.up * 0.5f;
            if (Physics.Raycast(spawn, Vector3.down, out RaycastHit hit, 2f, ~0, QueryTriggerInteraction.Ignore))
            {
                spawn = hit.point + Vector3.up * 0.05f;
                rotation = Quaternion.FromToRotation(Vector3.up, hit.normal) * rotation;
            }
            // The GameObject's name ends with the present id, one root for each id.
            GameObject root = new GameObject("AlranixPresent_" + id);
            root.transform.position = spawn;
            root.transform.rotation = rotation;
            Rigidbody rb = root.AddComponent<Rigidbody>();
            rb.useGravity = false;
            rb.isKinematic = false;
            rb.collisionDetectionMode = CollisionDetectionMode.Discrete;
            rb.interpolation = RigidbodyInterpolation.None;
            // No gravity and all position and rotation frozen keep the present still while it
            // still has a non-kinematic Rigidbody.
            rb.constraints = RigidbodyConstraints.FreezePosition | RigidbodyConstraints.FreezeRotation;
            GameObject interactRoot = new GameObject("InteractCollider");
            interactRoot.transform.SetParent(root.transform, false);
            BoxCollider bc = interactRoot.AddComponent<BoxCollider>();
            bc.size = new Vector3(0.45f, 0.35f, 0.45f);
            // The center is raised by half the box height, so the trigger's bottom lies at the
            // root's origin on the ground.
            bc.center = new Vector3(0f, 0.175f, 0f);
            bc.isTrigger = true;
            root.AddComponent<PresentVisualBinder>();
            // The id is set right after the component is added, before its Start coroutine runs,
            // and Update ignores presents with an empty id.
            root.AddComponent<PresentInteraction>().Id = id;
            return root;
        }
    }

    /// <summary>
    /// Added to each present by PresentPrefabBuilder: it puts the treat visual under the present,
    /// where PresentInteraction looks for the Animator.
    /// </summary>
    internal sealed class PresentVisualBinder : MonoBehaviour
    {
        private void Awake()
        {
            GameObject prefab = PresentAssetLoader.LoadTreatPrefab();
            // Without the bundle the present keeps its collider and can still be opened, unseen.
            if (!prefab)
            {
                LordaRioPlugin.Log.LogWarning("Treat prefab not found; the present has no visual.");
                return;
            }
            Instantiate(prefab, transform.position, transform.rotation, transform);
        }
    }

    /// <summary>
    /// The host's side, also taken offline: where a level's presents stand and what an opened
    /// present gives. Clients learn both only through the router's events.
    /// </summary>
    internal static class PresentSpawner
    {
        /// <summary>
        /// How many path points nearest the truck SkipStartRoom leaves out, since they lie in the
        /// start room.
        /// </summary>
        private const int StartRoomPoints = 3;

        internal static void HostSpawnPresents()
        {
            LevelGenerator level = LevelGenerator.Instance;
            System.Collections.Generic.List<LevelPoint> points = level.LevelPathPoints.Where(p => p).ToList();
            if (LordaRioPlugin.SkipStartRoom.Value && level.LevelPathTruck)
            {
                Vector3 truck = level.LevelPathTruck.transform.position;
                points = points.OrderBy(p => Vector3.Distance(p.transform.position, truck)).Skip(StartRoomPoints).ToList();
            }
            int count = Math.Min(UnityEngine.Random.Range(LordaRioPlugin.MinPresents.Value, LordaRioPlugin.MaxPresents.Value + 1), points.Count);
            for (int i = 0; i < count; i++)
            {
                // A partial shuffle: the point picked is swapped out of the rest, so no two
                // presents share a point.
                int pick = UnityEngine.Random.Range(i, points.Count);
                Vector3 position = points[pick].transform.position;
                points[pick] = points[i];
                string id = Guid.NewGuid().ToString("N");
                Quaternion rotation = Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), Vector3.up);
                PresentEventRouter.CreateLocalPresent(id, position, rotation);
                PresentEventRouter.Raise(PresentEventRouter.Ev.Create, new object[] { id, position, rotation }, ReceiverGroup.Others);
            }
        }

        internal static void HostResolveInteraction(string id, Vector3 position)
        {
            // The present is removed before anything else, so a second request for it finds
            // nothing and resolves nothing.
            if (!PresentEventRouter.TryLocate(id, out _)) return;
            PresentEventRouter.LocalDestroy(id);
            PresentEventRouter.Raise(PresentEventRouter.Ev.Destroy, id, ReceiverGroup.Others);
            if (UnityEngine.Random.value < LordaRioPlugin.ExplosionChance.Value)
            {
                PresentEventRouter.Raise(PresentEventRouter.Ev.ExplodeFX, position, ReceiverGroup.All);
                return;
            }
            PresentEventRouter.Raise(PresentEventRouter.Ev.TreatFX, position, ReceiverGroup.All);
            GameObject[] loot = RunManager.instance.levelCurrent.ValuablePresets
                .SelectMany(v => v.tiny.Concat(v.small)).Where(p => p).ToArray();
            int drops = UnityEngine.Random.Range(LordaRioPlugin.MinSpawnItems.Value, LordaRioPlugin.MaxSpawnItems.Value + 1);
            Vector3 at = position + Vector3.up * 0.5f;
            for (int i = 0; i < drops && loot.Length > 0; i++)
            {
                GameObject prefab = loot[UnityEngine.Random.Range(0, loot.Length)];
                // In a room the drop must be a room object so every client has it; PUN finds it
                // by its resource path.
                if (PhotonNetwork.InRoom)
                    PhotonNetwork.InstantiateRoomObject("Valuables/" + prefab.name, at, Quaternion.identity);
                else
                    UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            }
        }
    }
}
