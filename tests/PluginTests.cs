// The plugin as the loader joins it and the frame step drives it, with the game's stand-in filled in.
using System;
using System.IO;
using System.Linq;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;
using Ev = LordaRio.PresentEventRouter.Ev;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LordaRio.Tests
{
    /// <summary>
    /// Each test starts and ends with Dispose, through the constructor and xUnit's IDisposable,
    /// because the scene, PhotonNetwork's state and the config file are static and shared. For the
    /// same reason, the assembly turns off parallel tests.
    /// </summary>
    public sealed class PluginTests : IDisposable
    {
        /// <summary>
        /// This is the same path the BaseUnityPlugin stub builds from the working folder and the
        /// GUID, so what Load writes is what the plugin reads.
        /// </summary>
        private static readonly string ConfigPath =
            Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", LordaRioPlugin.PluginGuid + ".cfg");

        public PluginTests() => Dispose();

        public void Dispose()
        {
            // The Transform array is taken before anything is destroyed, so children of an object
            // destroyed earlier in the loop come up already destroyed, and the check skips them.
            foreach (Transform t in Object.FindObjectsOfType<Transform>())
                if (t) Object.Destroy(t.gameObject);
            PhotonNetwork.InRoom = PhotonNetwork.IsConnectedAndReady = PhotonNetwork.IsMasterClient = false;
            PhotonNetwork.MasterClient = null;
            // RaiseEvent reads LocalPlayer.ActorNumber, so even offline tests need a local player;
            // actor 1 matches the master that JoinRoom uses.
            PhotonNetwork.LocalPlayer = new Player(1);
            PhotonNetwork.Sent.Clear();
        }

        /// <summary>A floor at y 0, ten path points 1 above it along x every 4 units, the truck at x -2.</summary>
        private static void MakeLevel()
        {
            BoxCollider floor = new GameObject("Floor").AddComponent<BoxCollider>();
            floor.size = new Vector3(100f, 1f, 100f);
            floor.center = new Vector3(0f, -0.5f, 0f);
            LevelGenerator level = new GameObject("Level").AddComponent<LevelGenerator>();
            for (int i = 0; i < 10; i++) level.LevelPathPoints.Add(Point(i * 4f));
            level.LevelPathTruck = Point(-2f);
            level.Generated = true;
            LevelGenerator.Instance = level;
            LevelValuables valuables = new LevelValuables();
            valuables.tiny.Add(Prefab("Valuables/Valuable Cup"));
            valuables.small.Add(Prefab("Valuables/Valuable Clock"));
            RunManager.instance = new GameObject("Run").AddComponent<RunManager>();
            RunManager.instance.levelCurrent = new Level { ValuablePresets = { valuables } };
            GameDirector.instance = new GameObject("Director").AddComponent<GameDirector>();
            GameDirector.instance.currentState = GameDirector.gameState.Main;
            SemiFunc.InLevel = true;
            GameObject explosion = Prefab("Effects/Part Prefab Explosion");
            explosion.AddComponent<ParticlePrefabExplosion>();
            // The AudioSource goes on the prefab itself, not a child, so the tests can read mute
            // with GetComponent on the spawned effect.
            explosion.AddComponent<AudioSource>();
            PlayerController.instance = new GameObject("Player").AddComponent<PlayerController>();
            PlayerController.instance.transform.position = new Vector3(-2f, 1f, 0f);
        }

        private static LevelPoint Point(float x)
        {
            LevelPoint point = new GameObject("Point").AddComponent<LevelPoint>();
            // y 1 puts each point one unit above the floor's top at 0, so a present built there
            // must be lowered to reach the ground.
            point.transform.position = new Vector3(x, 1f, 0f);
            return point;
        }

        private static GameObject Prefab(string path)
        {
            // The prefab is named after the last path part: "Valuables/Valuable Cup" gives
            // "Valuable Cup", which Loot matches by its prefix.
            GameObject prefab = new GameObject(Path.GetFileName(path));
            Resources.Add(path, prefab);
            return prefab;
        }

        /// <summary>Does the loader's part: the user's config file, then the plugin on its GameObject.</summary>
        private static LordaRioPlugin Load(string config)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            // The file is written before AddComponent because the plugin's base constructor reads
            // it while AddComponent creates the plugin.
            File.WriteAllText(ConfigPath, config);
            return new GameObject("BepInEx_Manager").AddComponent<LordaRioPlugin>();
        }

        private static void Run(float seconds)
        {
            for (int i = 0; i < (int)Math.Round(seconds / 0.1f); i++) MonoBehaviour.Step(0.1f);
        }

        private static PresentInteraction[] Presents() => Object.FindObjectsOfType<PresentInteraction>();
        private static ParticlePrefabExplosion[] Explosions() => Object.FindObjectsOfType<ParticlePrefabExplosion>();
        /// <summary>
        /// This searches Transforms, so any live object whose name starts with "Valuable" counts;
        /// the prefabs are out of the scene and never match.
        /// </summary>
        private static GameObject[] Loot() => Object.FindObjectsOfType<Transform>()
            .Select(t => t.gameObject).Where(g => g.name.StartsWith("Valuable")).ToArray();

        /// <summary>The local player steps within a unit of the present and presses E.</summary>
        private static void Open(PresentInteraction present, float distance = 1f)
        {
            // Press marks E down for the next frame, and the single step of Run(0.1f) is that
            // frame.
            PlayerController.instance.transform.position = present.transform.position + new Vector3(distance, 0f, 0f);
            SemiFunc.Press(InputKey.Interact);
            Run(0.1f);
        }

        /// <summary>
        /// Reads a private field through Harmony's Traverse, for the values the plugin sets on a
        /// spawned effect.
        /// </summary>
        private static T Field<T>(object instance, string name) => Traverse.Create(instance).Field<T>(name).Value;

        private static void JoinRoom(bool master)
        {
            PhotonNetwork.InRoom = PhotonNetwork.IsConnectedAndReady = true;
            PhotonNetwork.IsMasterClient = master;
            PhotonNetwork.MasterClient = new Player(1);
            // Actor 1 is always the master and a client plays actor 2, so events from actor 3 come
            // from neither of them.
            PhotonNetwork.LocalPlayer = master ? PhotonNetwork.MasterClient : new Player(2);
        }

        /// <summary>
        /// Hands the event straight to the callback targets, as if it came from the network, so it
        /// never shows in PhotonNetwork.Sent.
        /// </summary>
        private static void Receive(Ev code, int sender, object data) =>
            PhotonNetwork.Receive(new EventData { Code = (byte)code, Sender = sender, CustomData = data });

        private static Vector3 Pos(GameObject go) => go.transform.position;

        [Fact]
        public void Load_ReadsTheUsersValueWritesTheDefaultsAndRemovesTheRouterOnUnload()
        {
            // The user sets only MaxPresents, so every other entry must come back as its default
            // and be written into the file.
            LordaRioPlugin plugin = Load("[Spawning]\nMaxPresents = 5\n");

            Assert.Equal(5, LordaRioPlugin.MaxPresents.Value);
            Assert.Equal(0.2f, LordaRioPlugin.ExplosionChance.Value);
            string written = File.ReadAllText(ConfigPath);
            Assert.Contains("MaxPresents = 5", written);
            Assert.Contains("ExplosionChance = 0.2", written);
            Assert.Contains("## Skip the closest path points to the truck.", written);
            PresentEventRouter router = plugin.GetComponent<PresentEventRouter>();
            Assert.True(router);
            // Destroy acts immediately in the stub, so the next line can check that destroying the
            // plugin took its router with it.
            Object.Destroy(plugin);
            Assert.False(router);
        }

        [Fact]
        public void Spawn_PlacesMinToMaxPresentsAtDistinctPointsAwayFromTheTruckAfterHalfASecond()
        {
            MakeLevel();
            Load("[Spawning]\nMinPresents = 2\nMaxPresents = 4\n");

            // Three frames (0.3 s) is too early for any present; after seven frames (0.7 s) they
            // stand.
            Run(0.3f);
            Assert.Empty(Presents());
            Run(0.4f);
            float[] xs = Presents().Select(p => (float)Math.Round(p.transform.position.x)).ToArray();
            Assert.InRange(xs.Length, 2, 4);
            Assert.Equal(xs.Length, xs.Distinct().Count());
            // The points sit at x 0, 4, 8, …, 36, so an x below 12 would be one of the three
            // points closest to the truck at -2, which must be skipped by default.
            Assert.DoesNotContain(xs, x => x < 12f);
        }

        [Theory]
        [InlineData(true, 7)]
        [InlineData(false, 10)]
        public void Spawn_NeverPlacesMorePresentsThanThePointsLeft(bool skipStartRoom, int expected)
        {
            MakeLevel();
            // Twelve presents are wanted but there are only ten points. With the three closest to
            // the truck skipped, seven remain; otherwise all ten do. The count is therefore capped
            // by the points left.
            Load($"[Spawning]\nMinPresents = 12\nMaxPresents = 12\nSkipStartRoom = {skipStartRoom}\n");

            Run(1f);

            Assert.Equal(expected, Presents().Length);
        }

        [Fact]
        public void Spawn_HappensOncePerLevelAndAfreshOnANewLevel()
        {
            MakeLevel();
            Load("[Spawning]\nMinPresents = 2\nMaxPresents = 2\n");
            Run(1f);
            string[] first = Presents().Select(p => p.Id).ToArray();
            // Two more seconds must spawn nothing new, leaving the same ids in the same order.
            Run(2f);
            Assert.Equal(first, Presents().Select(p => p.Id).ToArray());

            foreach (PresentInteraction present in Presents()) Object.Destroy(present.gameObject);
            // A new LevelGenerator stands for a new level; the last level's presents were removed
            // above, so only the new spawn is counted.
            MakeLevel();
            Run(1f);

            string[] second = Presents().Select(p => p.Id).ToArray();
            Assert.Equal(2, second.Length);
            // Ids must not repeat across levels.
            Assert.Empty(second.Intersect(first));
        }

        [Fact]
        public void Spawn_NeverHappensOnAClient()
        {
            JoinRoom(master: false);
            MakeLevel();
            Load("");

            // This is enough time for a spawn, yet a client neither places presents nor raises any
            // event.
            Run(2f);

            Assert.Empty(Presents());
            Assert.Empty(PhotonNetwork.Sent);
        }

        [Fact]
        public void Build_SnapsToTheGroundBelowWithTheTreatVisualAndATrigger()
        {
            MakeLevel();
            Load("[Spawning]\nMinPresents = 1\nMaxPresents = 1\n");
            Run(1f);

            GameObject present = Presents().Single().gameObject;
            // The point is at y 1 and the floor top at 0, so the present must be lowered to 0.05,
            // checked to three decimals.
            Assert.Equal(0.05f, Pos(present).y, 3);
            Assert.NotNull(present.transform.Find("treat"));
            Collider trigger = present.transform.Find("InteractCollider").GetComponent<Collider>();
            Assert.True(trigger.isTrigger);
        }

        [Fact]
        public void Build_WithoutTheBundle_LeavesAPresentThatStillOpens()
        {
            string bundle = Path.Combine(Path.GetDirectoryName(typeof(LordaRioPlugin).Assembly.Location), "trick");
            // The bundle file "trick" next to the plugin assembly is moved aside so that loading
            // it fails.
            File.Move(bundle, bundle + ".aside");
            void ForgetBundle()
            {
                // Clears the loader's cached bundle and treat so the next build tries to load
                // again. The finally block does this again after restoring the file, so later
                // tests get the treat.
                AccessTools.Field(typeof(PresentAssetLoader), "bundle").SetValue(null, null);
                AccessTools.Field(typeof(PresentAssetLoader), "cachedTreat").SetValue(null, null);
            }
            try
            {
                ForgetBundle();
                MakeLevel();
                Load("[Spawning]\nMinPresents = 1\nMaxPresents = 1\n");
                Run(1f);
                PresentInteraction present = Presents().Single();
                Assert.Null(present.transform.Find("treat"));

                Open(present);
                Run(2.5f);

                // Even without the treat visual, the present still opens and is gone 2.5 s after
                // E.
                Assert.False(present);
            }
            finally
            {
                File.Move(bundle + ".aside", bundle);
                ForgetBundle();
            }
        }

        [Fact]
        public void Open_WithinTwoUnitsEBlastsAfterTwoSecondsWithTheExplosionsValues_OutOfRangeNothing()
        {
            MakeLevel();
            // ExplosionChance 1 makes every opening a blast.
            Load("[Gameplay]\nExplosionChance = 1\n[Spawning]\nMinPresents = 1\nMaxPresents = 1\n");
            Run(1f);
            PresentInteraction present = Presents().Single();

            // Three units is outside the range, so three seconds pass with the present untouched.
            Open(present, distance: 3f);
            Run(3f);
            Assert.True(present);

            Open(present);
            // The present still stands 1.6 s after E (the Open frame plus 15 more) and is gone
            // after another second, so the blast delay falls between those times.
            Run(1.5f);
            Assert.True(present);
            Run(1f);
            Assert.False(present);
            ParticlePrefabExplosion blast = Explosions().Single();
            // These values come from the plugin writing the spawned effect's private fields.
            Assert.Equal(1.2f, Field<float>(blast, "explosionSize"));
            Assert.Equal(75, Field<int>(blast, "explosionDamage"));
            Assert.Equal(160, Field<int>(blast, "explosionDamageEnemy"));
            Assert.Equal(4f, Field<float>(blast, "forceMultiplier"));
            Assert.False(blast.GetComponent<AudioSource>().mute);
            // A blast drops no loot.
            Assert.Empty(Loot());
        }

        [Fact]
        public void Resolve_ExplosionChanceZero_GivesASilentTreatAndLootOnce()
        {
            MakeLevel();
            // ExplosionChance 0 makes every opening a treat, with two or three loot drops.
            Load("[Gameplay]\nExplosionChance = 0\nMinSpawnItems = 2\nMaxSpawnItems = 3\n[Spawning]\nMinPresents = 1\nMaxPresents = 1\n");
            Run(1f);
            PresentInteraction present = Presents().Single();
            string id = present.Id;
            Vector3 at = present.transform.position;
            Open(present);
            Run(2.5f);

            Assert.False(present);
            ParticlePrefabExplosion treat = Explosions().Single();
            Assert.Equal(0.5f, Field<float>(treat, "explosionSize"));
            Assert.Equal(0, Field<int>(treat, "explosionDamage"));
            Assert.True(treat.GetComponent<AudioSource>().mute);
            GameObject[] loot = Loot();
            Assert.InRange(loot.Length, 2, 3);
            // Each drop must appear half a unit above the present's position.
            Assert.All(loot, l => Assert.Equal(at.y + 0.5f, Pos(l).y, 3));

            // A second interact for the same id, after the present is gone, must add neither an
            // effect nor loot.
            PresentEventRouter.RequestInteract(id, at);

            Assert.Single(Explosions());
            Assert.Equal(loot.Length, Loot().Length);
        }

        [Fact]
        public void Host_SendsCreateAndResolvesAnInteractOnlyFromWithinSixUnits()
        {
            JoinRoom(master: true);
            MakeLevel();
            Load("[Gameplay]\nExplosionChance = 0\n[Spawning]\nMinPresents = 1\nMaxPresents = 1\n");
            PlayerAvatar avatar = new GameObject("Avatar").AddComponent<PlayerAvatar>();
            avatar.photonView = avatar.gameObject.AddComponent<PhotonView>();
            // The avatar belongs to actor 2, so the host can match the sender of an event to this
            // avatar through its PhotonView owner.
            avatar.photonView.OwnerActorNr = 2;
            Run(1f);
            PresentInteraction present = Presents().Single();
            var create = PhotonNetwork.Sent.Single();
            Assert.Equal((byte)Ev.Create, create.Event.Code);
            Assert.Equal(ReceiverGroup.Others, create.Receivers);
            // The Create payload is an array whose first element is the present's id.
            Assert.Equal(present.Id, ((object[])create.Event.CustomData)[0]);

            avatar.transform.position = present.transform.position + new Vector3(7f, 0f, 0f);
            // Sender 2's avatar is seven units away, so the host must ignore this request.
            Receive(Ev.Interact, 2, new object[] { present.Id, present.transform.position });
            Assert.True(present);

            avatar.transform.position = present.transform.position + new Vector3(5f, 0f, 0f);
            // At five units the request is honored even though the payload's position is
            // Vector3.up, so range is judged by the sender's avatar, not by the sent position.
            Receive(Ev.Interact, 2, new object[] { present.Id, Vector3.up });

            Assert.False(present);
            Assert.Contains(PhotonNetwork.Sent, s => s.Event.Code == (byte)Ev.Destroy && s.Receivers == ReceiverGroup.Others);
            Assert.Contains(PhotonNetwork.Sent, s => s.Event.Code == (byte)Ev.TreatFX && s.Receivers == ReceiverGroup.All);
            Assert.NotEmpty(Loot());
        }

        [Fact]
        public void Client_TakesCreateAndDestroyOnlyFromTheMasterAndSendsInteractToIt()
        {
            JoinRoom(master: false);
            MakeLevel();
            LordaRioPlugin plugin = Load("");
            // One frame lets Start run on the plugin's behaviours before any event arrives.
            Run(0.1f);
            // The payload holds the id, the position and the rotation, in that order.
            object[] create = { "gift", new Vector3(12f, 1f, 0f), Quaternion.identity };

            // Actor 3 is not the master, so its Create must be ignored.
            Receive(Ev.Create, 3, create);
            Assert.Empty(Presents());
            Receive(Ev.Create, 1, create);
            PresentInteraction present = Presents().Single();
            Run(0.2f);
            Open(present);
            Run(2.5f);

            // The client's only event is the Interact. It is sent to the master and not delivered
            // locally, because this client is not the master, so the present stays until the host
            // answers.
            var interact = PhotonNetwork.Sent.Single();
            Assert.Equal((byte)Ev.Interact, interact.Event.Code);
            Assert.Equal(ReceiverGroup.MasterClient, interact.Receivers);
            Assert.Equal("gift", ((object[])interact.Event.CustomData)[0]);
            // A Destroy from a non-master is ignored; only the master's Destroy removes the
            // present.
            Receive(Ev.Destroy, 3, "gift");
            Assert.True(present);
            Receive(Ev.Destroy, 1, "gift");
            Assert.False(present);

            // With the plugin destroyed its router no longer listens, so even the master's Create
            // builds nothing.
            Object.Destroy(plugin);
            Receive(Ev.Create, 1, create);
            Assert.Empty(Presents());
        }
    }
}
