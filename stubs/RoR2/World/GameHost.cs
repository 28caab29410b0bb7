// Stand-in for the game's (RoR2) own start-up and flow, as a host drives it. GameHost is the game
// stand-in's ONE marked host class (the game's API has no such members): boot the game's content,
// finish loading, start a run with a survivor for the local player, begin a stage or an intermission,
// spawn a monster, respawn a player, end the run, switch the language, read the sound events posted. Not the game's code.
//
// Order for a session: HostLoop.Reset(); GameHost.Boot(); load the plug-ins; GameHost.FinishLoading();
// GameHost.StartRun("SaitamaBody"); then HostLoop.Step/Run.
using System;
using System.Collections.Generic;
using System.Linq;
using R2API;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace RoR2
{
    public static partial class GameHost
    {
        /// <summary>The game's monsters published as spawn cards: asset folder, name (card "csc" + name,
        /// body name + "Body"), maximum health, damage.</summary>
        private static readonly (string folder, string name, float health, float damage)[] Monsters =
        {
            ("Beetle", "BeetleGuard", 480f, 14f), ("Imp", "Imp", 140f, 12f), ("Bison", "Bison", 480f, 15f),
            ("Golem", "Golem", 480f, 20f), ("LemurianBruiser", "LemurianBruiser", 720f, 20f), ("GreaterWisp", "GreaterWisp", 750f, 15f),
            ("ClayBruiser", "ClayBruiser", 500f, 15f), ("Titan", "Titan", 2100f, 40f), ("BeetleQueen", "BeetleQueen", 2100f, 25f),
            ("ClayBoss", "ClayBoss", 2100f, 20f), ("ImpBoss", "ImpBoss", 2800f, 16f), ("Vagrant", "Vagrant", 2100f, 15f),
            ("GrandParent", "GrandParent", 10000f, 50f),
        };

        /// <summary>The game's effect prefabs that the mod loads by address.</summary>
        private static readonly string[] EffectAddresses =
        {
            "RoR2/Base/Common/VFX/OmniImpactVFX.prefab",
            "RoR2/Base/Common/VFX/OmniExplosionVFX.prefab",
            "RoR2/Base/BeetleQueen/BeetleQueenBurrow.prefab",
        };

        private static GameObject holder;
        private static readonly List<GameObject> gameBodies = new List<GameObject>();
        private static readonly List<SurvivorDef> gameSurvivors = new List<SurvivorDef>();
        private static readonly List<GameObject> effectPrefabs = new List<GameObject>();
        private static readonly Dictionary<string, CharacterSpawnCard> cardsByBody = new Dictionary<string, CharacterSpawnCard>();
        /// <summary>The spawn card assets, one per monster for the life of the process as the game's assets
        /// are (a plug-in may keep them); each boot points them at that boot's master prefab.</summary>
        private static readonly Dictionary<string, CharacterSpawnCard> cardAssets = new Dictionary<string, CharacterSpawnCard>();
        /// <summary>The effect prefabs, likewise one per address for the life of the process (a plug-in may keep
        /// them), held outside every scene so that no reset destroys them.</summary>
        private static readonly Dictionary<string, GameObject> effectAssets = new Dictionary<string, GameObject>();
        private static GameObject assetHolder;

        /// <summary>
        /// Publishes the game's content before the plug-ins load: Commando's body and display, the
        /// effects, the standard shader, the monsters' spawn cards and masters, the game's buffs; and
        /// forgets what an earlier boot in this process left in the game's and R2API's tables.
        /// </summary>
        public static void Boot()
        {
            ResetGameState();
            holder = new GameObject("GameContent");
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);

            var app = new GameObject("RoR2Application");
            UnityEngine.Object.DontDestroyOnLoad(app);
            app.AddComponent<Console>();

            GameObject commando = BodyPrefabs.CommandoBody();
            gameBodies.Add(commando);
            Addressables.Register("RoR2/Base/Commando/CommandoBody.prefab", commando);
            GameObject commandoDisplay = BodyPrefabs.CommandoDisplay();
            Addressables.Register("RoR2/Base/Commando/CommandoDisplay.prefab", commandoDisplay);
            SurvivorDef commandoSurvivor = ScriptableObject.CreateInstance<SurvivorDef>();
            commandoSurvivor.name = commandoSurvivor.cachedName = "Commando";
            commandoSurvivor.bodyPrefab = commando;
            commandoSurvivor.displayPrefab = commandoDisplay;
            gameSurvivors.Add(commandoSurvivor);

            foreach (string address in EffectAddresses)
            {
                if (!effectAssets.TryGetValue(address, out GameObject effect) || !effect)
                    effect = effectAssets[address] = MakeEffect(System.IO.Path.GetFileNameWithoutExtension(address));
                effectPrefabs.Add(effect);
                Addressables.Register(address, effect);
            }
            Addressables.Register("RoR2/Base/Shaders/HGStandard.shader", new Shader("Hopoo Games/Deferred/Standard",
                new Dictionary<string, object> { ["_MainTex"] = null, ["_Color"] = Color.white }));

            foreach (var monster in Monsters)
            {
                CharacterSpawnCard card = MakeCard(monster.name + "Body", monster.health, monster.damage);
                Addressables.Register("RoR2/Base/" + monster.folder + "/" + card.name + ".asset", card);
            }

            RoR2Content.Buffs.Warbanner = MakeBuff("bdWarbanner", new Color(0.95f, 0.85f, 0.2f));
            RoR2Content.Buffs.AttackSpeedOnCrit = MakeBuff("bdAttackSpeedOnCrit", new Color(0.9f, 0.35f, 0.2f));
        }

        /// <summary>Builds the catalogs from the game's and the mods' content and raises RoR2Application.onLoad.</summary>
        public static void FinishLoading()
        {
            BuffCatalog.Init();
            BodyCatalog.Init(gameBodies.Concat(ContentAddition.bodies));
            SurvivorCatalog.Init(gameSurvivors.Concat(ContentAddition.survivors));
            EffectCatalog.Init(effectPrefabs);
            RoR2Application.loaded = true;
            RoR2Application.onLoad?.Invoke();
        }

        /// <summary>
        /// Starts a run on the server with the local player playing the named survivor (its cachedName
        /// or body name) and begins its first stage. difficultyScaling: 1 easy, 2 normal, 3 hard.
        /// Returns the local player's master.
        /// </summary>
        public static CharacterMaster StartRun(string survivorName = "SaitamaBody", float difficultyScaling = 2f, ulong seed = 1)
        {
            if (!RoR2Application.loaded) throw new InvalidOperationException("The game has not finished loading (GameHost.FinishLoading).");
            SurvivorDef survivor = SurvivorCatalog.allSurvivorDefs.FirstOrDefault(s => s.cachedName == survivorName || s.bodyPrefab.name == survivorName)
                ?? throw new ArgumentException("No survivor named " + survivorName);
            if (Run.instance) EndRun();

            var runObject = new GameObject("Run", typeof(NetworkIdentity));
            UnityEngine.Object.DontDestroyOnLoad(runObject);
            Run run = runObject.AddComponent<Run>();
            run.difficultyScaling = difficultyScaling;
            run.seed = seed;
            NetworkServer.Spawn(runObject);

            var userObject = new GameObject("NetworkUser");
            UnityEngine.Object.DontDestroyOnLoad(userObject);
            NetworkUser user = userObject.AddComponent<NetworkUser>();
            user.id = new NetworkUserId { value = 76561197960265729UL, subId = 0 };
            user.connection = NetworkHost.LocalConnection;

            var masterObject = new GameObject("PlayerMaster", typeof(NetworkIdentity));
            UnityEngine.Object.DontDestroyOnLoad(masterObject);
            CharacterMaster master = masterObject.AddComponent<CharacterMaster>();
            master.bodyPrefab = survivor.bodyPrefab;
            master.teamIndex = TeamIndex.Player;
            masterObject.AddComponent<PlayerCharacterMasterController>().networkUser = user;
            NetworkServer.Spawn(masterObject);

            run.Begin();
            BeginStage("golemplains");
            return master;
        }

        /// <summary>
        /// Leaves the current scene for a new one (a stage, or an intermission such as the bazaar) and
        /// builds it: flat ground, its lighting (a sun, sky and ambient light), the director, a teleporter on a stage, an out-of-bounds zone below
        /// the ground, the local player's camera; raises Stage.onServerStageBegin and spawns the
        /// players' bodies at the stage's spawn point.
        /// </summary>
        public static Stage BeginStage(string sceneName, SceneType sceneType = SceneType.Stage)
        {
            Run run = Run.instance ? Run.instance : throw new InvalidOperationException("No run (GameHost.StartRun).");
            if (Stage.instance && Stage.instance.sceneDef && Stage.instance.sceneDef.sceneType == SceneType.Stage)
            {
                run.stageClearCount++;
                run.RecalculateDifficulty();
            }
            HostLoop.LoadScene(sceneName);

            SceneDef sceneDef = ScriptableObject.CreateInstance<SceneDef>();
            sceneDef.name = sceneDef.cachedName = sceneName;
            sceneDef.sceneType = sceneType;

            var ground = new GameObject("Ground") { layer = LayerIndex.world.intVal };
            BoxCollider groundBox = ground.AddComponent<BoxCollider>();
            groundBox.center = new Vector3(0f, -1f, 0f);
            groundBox.size = new Vector3(400f, 2f, 400f);

            var director = new GameObject("Director");
            director.AddComponent<SceneInfo>().sceneDef = sceneDef;
            director.AddComponent<ClassicStageInfo>();
            director.AddComponent<DirectorCore>();

            // The scene's own lighting: a sun, its sky and ambient light.
            var sun = new GameObject("Directional Light");
            sun.transform.rotation = Quaternion.Euler(50f, -30f, 0f);
            Light sunLight = sun.AddComponent<Light>();
            sunLight.type = LightType.Directional;
            sunLight.color = new Color(1f, 0.96f, 0.84f);
            RenderSettings.skybox = new Material(Shader.Find("Skybox/Procedural")) { name = sceneName + "Sky" };
            RenderSettings.ambientIntensity = 1f;
            RenderSettings.ambientLight = RenderSettings.ambientSkyColor = new Color(0.4f, 0.45f, 0.5f);
            RenderSettings.ambientEquatorColor = new Color(0.3f, 0.3f, 0.3f);
            RenderSettings.ambientGroundColor = new Color(0.15f, 0.13f, 0.1f);
            RenderSettings.fogColor = new Color(0.6f, 0.65f, 0.7f);

            if (sceneType == SceneType.Stage)
            {
                var teleporter = new GameObject("Teleporter") { layer = LayerIndex.world.intVal };
                teleporter.transform.position = new Vector3(60f, 0.5f, 60f);
                teleporter.AddComponent<BoxCollider>().size = new Vector3(6f, 1f, 6f);
                teleporter.AddComponent<TeleporterInteraction>();
                teleporter.AddComponent<HoldoutZoneController>();
            }

            // Unity's "Ignore Raycast" layer, so that queries for ground never meet the zone.
            var outOfBounds = new GameObject("OutOfBoundsZone") { layer = 2 };
            outOfBounds.transform.position = new Vector3(0f, -5050f, 0f);
            outOfBounds.AddComponent<MapZone>().zoneType = MapZone.ZoneType.OutOfBounds;
            outOfBounds.GetComponent<BoxCollider>().size = new Vector3(10000f, 10000f, 10000f);

            var stageObject = new GameObject("Stage");
            Stage stage = stageObject.AddComponent<Stage>();
            stage.sceneDef = sceneDef;
            stage.spawnPosition = Vector3.zero;

            PlayerCharacterMasterController local = PlayerCharacterMasterController.instances
                .FirstOrDefault(p => p.networkUser && p.networkUser.connection == NetworkHost.LocalConnection);
            var camera = new GameObject("Main Camera") { tag = "MainCamera" };
            camera.AddComponent<Camera>();
            var rig = new GameObject("CameraRig");
            CameraRigController rigController = rig.AddComponent<CameraRigController>();
            rigController.sceneCam = camera.GetComponent<Camera>();
            rigController.viewer = local ? local.master : null;
            rig.AddComponent<UI.HUD>();

            stage.BeginServer();
            int index = 0;
            foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances.ToArray())
                Respawn(player.master, stage.spawnPosition + new Vector3(3f * index++, 0f, 0f));
            return stage;
        }

        /// <summary>Spawns a monster (a published one by body name, such as "ImpBody", or a new one of
        /// that name) through the director with its feet at footPosition. Returns its master.</summary>
        public static CharacterMaster SpawnMonster(string bodyName, Vector3 footPosition, TeamIndex team = TeamIndex.Monster)
        {
            if (!DirectorCore.instance) throw new InvalidOperationException("No stage (GameHost.StartRun / BeginStage).");
            if (!cardsByBody.TryGetValue(bodyName, out CharacterSpawnCard card) || !card.prefab)
                card = MakeCard(bodyName, 1000f, 20f);
            var placement = new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Direct, position = footPosition };
            GameObject spawned = DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(card, placement, Run.instance ? Run.instance.spawnRng : null)
            {
                teamIndexOverride = team,
                ignoreTeamMemberLimit = true
            });
            return spawned ? spawned.GetComponent<CharacterMaster>() : null;
        }

        /// <summary>Gives a player's master a new body on the current stage (its spawn point by default).</summary>
        public static CharacterBody Respawn(CharacterMaster master, Vector3? footPosition = null)
        {
            if (!master || !Stage.instance) return null;
            return master.SpawnBody(footPosition ?? Stage.instance.spawnPosition, Quaternion.identity);
        }

        /// <summary>Ends the run: its players' masters and the run go (Run.onRunDestroyGlobal is raised).</summary>
        public static void EndRun()
        {
            foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances.ToArray())
            {
                if (player.master && player.master.GetBody()) UnityEngine.Object.DestroyImmediate(player.master.GetBody().gameObject);
                if (player.networkUser) UnityEngine.Object.DestroyImmediate(player.networkUser.gameObject);
                UnityEngine.Object.DestroyImmediate(player.gameObject);
            }
            if (Run.instance) UnityEngine.Object.DestroyImmediate(Run.instance.gameObject);
        }

        /// <summary>Switches the game's language ("en", "ru"...).</summary>
        public static void SetLanguage(string name) => Language.currentLanguage = Language.Get(name);

        /// <summary>The sound events posted to the game's sound engine (Util.PlaySound) so far, oldest first.</summary>
        public static IReadOnlyList<(string soundEvent, GameObject source)> SoundEventsPosted => Util.postedSounds;

        private static void ResetGameState()
        {
            Language.ResetAll();
            LanguageAPI.Clear();
            ContentAddition.Clear();
            Chat.Clear();
            RoR2Application.onLoad = null;
            RoR2Application.loaded = false;
            Run.ClearEvents();
            Stage.ClearEvents();
            On.RoR2.MapZone.Clear();
            // G1's tables and events (bodies, buffs, combat, the stat hook).
            BuffCatalog.Clear();
            CharacterBody.ClearEvents();
            GlobalEventManager.ClearEvents();
            RecalculateStatsAPI.Clear();
            On.RoR2.HealthComponent.Clear();
            gameBodies.Clear();
            gameSurvivors.Clear();
            effectPrefabs.Clear();
            cardsByBody.Clear();
            BodyCatalog.Init(gameBodies);
            SurvivorCatalog.Init(gameSurvivors);
            EffectCatalog.Init(effectPrefabs);
        }

        /// <summary>A monster's body, its master prefab and the spawn card that spawns it.</summary>
        private static CharacterSpawnCard MakeCard(string bodyName, float health, float damage)
        {
            GameObject body = BodyPrefabs.Monster(bodyName, health, damage);
            gameBodies.Add(body);
            string baseName = bodyName.EndsWith("Body") ? bodyName.Substring(0, bodyName.Length - 4) : bodyName;
            var master = new GameObject(baseName + "Master", typeof(NetworkIdentity));
            master.transform.SetParent(holder.transform, false);
            CharacterMaster characterMaster = master.AddComponent<CharacterMaster>();
            characterMaster.bodyPrefab = body;
            characterMaster.teamIndex = TeamIndex.Monster;
            if (!cardAssets.TryGetValue(bodyName, out CharacterSpawnCard card) || !card)
            {
                card = cardAssets[bodyName] = ScriptableObject.CreateInstance<CharacterSpawnCard>();
                card.name = "csc" + baseName;
            }
            card.prefab = master;
            cardsByBody[bodyName] = card;
            BodyCatalog.Init(gameBodies.Concat(ContentAddition.bodies));
            return card;
        }

        private static GameObject MakeEffect(string name)
        {
            if (!assetHolder)
            {
                assetHolder = GameObject.NewAssetRoot("GameAssets");
                assetHolder.SetActive(false);
            }
            var effect = new GameObject(name);
            effect.transform.SetParent(assetHolder.transform, false);
            effect.AddComponent<EffectComponent>().applyScale = true;
            effect.AddComponent<ParticleSystem>();
            return effect;
        }

        private static BuffDef MakeBuff(string name, Color color)
        {
            BuffDef buff = ScriptableObject.CreateInstance<BuffDef>();
            buff.name = name;
            buff.buffColor = color;
            buff.canStack = false;
            var icon = new Texture2D(32, 32);
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++) icon.SetPixel(x, y, color);
            icon.Apply();
            buff.iconSprite = Sprite.Create(icon, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
            BuffCatalog.Register(buff);
            return buff;
        }
    }
}
