/*
 * Spawns leveled mini-boss enemies near a living Saitama body on a repeating timer, and reacts
 * when configured final-boss bodies appear or die. Update drives all of it. Every 0.25 s it
 * rescales the models of level-buffed bodies. On the server it also handles the debug keys,
 * finishes pending spawns, refreshes the world-scale buff each second and counts down the spawn
 * timer. A spawn chooses a roster entry through PickEntry and ResolveCard, asks DirectorCore to
 * place it, and keeps the new master in pending until its body exists, when ApplyLevel stamps the
 * level buff and tag. Stage begin clears the per-stage lists and flags and restarts the timer from
 * FirstDelay.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SaitamaMod
{
    /// <summary>
    /// МИНИ-БОССЫ ПО УРОВНЯМ. Раз в Interval секунд рядом с живым Сайтамой выходит
    /// враг из списка Roster («уровень:Имя»). Уровень — максимальный или на 1 ниже (50/50):
    /// Roster: "1:LemurianBruiser,2:Imp,3:BeetleGuard,4:TitanGolemBody,5:ClayBoss"
    /// </summary>
    public class SaitamaThreatManager : MonoBehaviour
    {
        /// <summary>
        /// Spawned masters whose bodies may not exist yet; Update drains this list, applying the
        /// level once a body appears or dropping the entry after its deadline.
        /// </summary>
        private readonly List<Pending> pending = [];
        /// <summary>
        /// Living mini-bosses counted against MaxAlive; dead or destroyed bodies are pruned only
        /// when a spawn is attempted.
        /// </summary>
        private readonly List<CharacterBody> minis = [];
        /// <summary>
        /// Final-boss names already announced this stage, so a second body with the same name does
        /// not replay the sound.
        /// </summary>
        private readonly HashSet<string> finalSeen = [];
        private bool finalDefeated = false;
        /// <summary>
        /// Seconds until the next spawn; OnStageBegin overwrites this default with FirstDelay.
        /// </summary>
        private float spawnTimer = 45f;
        private float scaleTimer;

        /// <summary>
        /// Original model scale per resized body; being a key also marks a body as already scaled,
        /// so the multiplier is never applied twice.
        /// </summary>
        private readonly Dictionary<CharacterBody, Vector3> sized = [];
        private float sizeTimer;
        /// <summary>
        /// Last warning logged by Fail; an identical reason is not logged again until a successful
        /// spawn clears this.
        /// </summary>
        private string lastReason = "";

        private void Awake()
        {
            Stage.onServerStageBegin += OnStageBegin;
            Run.onRunStartGlobal += OnRunStart;
            CharacterBody.onBodyStartGlobal += OnBodyStart;
            GlobalEventManager.onCharacterDeathGlobal += OnDeath;
        }

        /// <summary>
        /// Unsubscribes the same four static events that Awake added; otherwise a destroyed manager
        /// would stay referenced by them and keep receiving callbacks.
        /// </summary>
        private void OnDestroy()
        {
            Stage.onServerStageBegin -= OnStageBegin;
            Run.onRunStartGlobal -= OnRunStart;
            CharacterBody.onBodyStartGlobal -= OnBodyStart;
            GlobalEventManager.onCharacterDeathGlobal -= OnDeath;
        }

        /// <summary>
        /// Resets the debug difficulty bonus so it does not carry into a new run.
        /// </summary>
        private void OnRunStart(Run run) => SaitamaThreat.DebugBonus = 0;

        private void OnStageBegin(Stage stage)
        {
            pending.Clear();
            minis.Clear();
            finalSeen.Clear();
            finalDefeated = false;
            spawnTimer = SaitamaThreat.FirstDelay.Value;
        }

        /// <summary>
        /// For example "ClayBossBody(Clone)" becomes "ClayBossBody"; a null or destroyed body
        /// yields an empty name, which InList never matches.
        /// </summary>
        private static string CleanName(CharacterBody body) =>
            body ? body.name.Replace("(Clone)", "").Trim() : "";

        /// <summary>
        /// Entries are split on commas or semicolons, trimmed and compared case-insensitively, so
        /// "Imp; beetle" matches "Beetle"; an empty list or empty name never matches.
        /// </summary>
        private static bool InList(string list, string name)
        {
            if (string.IsNullOrEmpty(list) || string.IsNullOrEmpty(name)) return false;
            foreach (var item in list.Split([',', ';'], System.StringSplitOptions.RemoveEmptyEntries))
                if (string.Equals(item.Trim(), name, System.StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>
        /// Any body carrying a SaitamaLimiterController counts, alive or not; callers filter
        /// liveness themselves where they need it.
        /// </summary>
        private static List<CharacterBody> SaitamaBodies()
        {
            var list = new List<CharacterBody>();
            foreach (var candidate in CharacterBody.readOnlyInstancesList)
                if (candidate && candidate.GetComponent<SaitamaLimiterController>())
                    list.Add(candidate);
            return list;
        }

        // Появление финального врага — один раз на имя играет ok;
        // победа над ним — checkmate.
        private void OnBodyStart(CharacterBody body)
        {
            if (!NetworkServer.active || !SaitamaThreat.FinalEnabled.Value || !body) return;
            string name = CleanName(body);
            if (!InList(SaitamaThreat.FinalSpawnBodies.Value, name)) return;
            // HashSet.Add returns false for a name already seen this stage, which stops repeats.
            if (!finalSeen.Add(name)) return;
            foreach (var saitama in SaitamaBodies())
                SaitamaEh.PlayOk(saitama);
        }

        /// <summary>
        /// Plays checkmate on every Saitama body the first time a listed body dies; finalDefeated
        /// blocks further triggers until OnStageBegin resets it.
        /// </summary>
        private void OnDeath(DamageReport report)
        {
            if (!NetworkServer.active || !SaitamaThreat.FinalEnabled.Value || finalDefeated) return;
            if (report == null || !report.victimBody) return;
            if (!InList(SaitamaThreat.FinalDefeatBodies.Value, CleanName(report.victimBody))) return;
            finalDefeated = true;
            foreach (var saitama in SaitamaBodies())
                SaitamaEh.PlayCheckmate(saitama);
        }

        // Размер мини-босса по уровню: модель масштабируется один раз,
        // исходный масштаб запоминается до гибели тела.
        private void ApplySizes()
        {
            if (SaitamaThreat.LevelBuff == null) return;
            // ориентир для буста = урон Сайтамы без варбаффа
            foreach (var saitama in CharacterBody.readOnlyInstancesList)
            {
                if (saitama && saitama.GetComponent<SaitamaLimiterController>())
                {
                    // Damage at the current level, e.g. baseDamage 12, levelDamage 2.4 and level 5
                    // give 12 + 2.4 × 4 = 21.6; only the first Saitama found is used.
                    SaitamaThreat.SaitamaBaseDamage = saitama.baseDamage +
                        saitama.levelDamage * (saitama.level - 1f);
                    break;
                }
            }
            foreach (var body in CharacterBody.readOnlyInstancesList)
            {
                // Skipping bodies already in sized keeps the multiply from compounding every 0.25
                // s.
                if (!body || sized.ContainsKey(body)) continue;
                int level = body.GetBuffCount(SaitamaThreat.LevelBuff);
                if (level <= 0) continue;
                var locator = body.GetComponent<ModelLocator>();
                var model = locator ? locator.modelTransform : null;
                if (!model) continue;
                sized[body] = model.localScale;
                // The original scale is stored before multiplying by SizeAt(level), so it remains
                // available until the body is gone.
                model.localScale *= SaitamaThreat.SizeAt(level);
            }
            // Destroyed bodies are collected first because removing from the dictionary while
            // enumerating it would throw; the Unity null check on the key detects destruction.
            List<CharacterBody> gone = null;
            foreach (var pair in sized)
                if (!pair.Key) (gone ??= []).Add(pair.Key);
            if (gone != null)
                foreach (var body in gone)
                    sized.Remove(body);
        }

        private void Update()
        {
            // Sizing runs ahead of the server check, so clients rescale models too.
            sizeTimer -= Time.deltaTime;
            if (sizeTimer <= 0f) { sizeTimer = 0.25f; ApplySizes(); }

            if (!NetworkServer.active || !Run.instance) return;

            // отладка: клавиша сложности мини-боссов (+1, Shift = +5);
            // клавиша спавна мини-босса
            if (LimiterSystem.DebugKeyEnabled != null && LimiterSystem.DebugKeyEnabled.Value && Input.GetKeyDown(SaitamaThreat.DebugDifficultyKey.Value))
            {
                // Holding Shift adds 5 instead of 1; the message shows the run's difficulty
                // coefficient plus this bonus and the name of the resulting top level.
                SaitamaThreat.DebugBonus += Input.GetKey(KeyCode.LeftShift)
                    ? 5f : 1f;
                // Exceptions while building the message are swallowed so a debug display error
                // cannot stop the rest of Update.
                try
                {
                    int max = SaitamaThreat.MaxLevel();
                    Chat.AddMessage(SaitamaLoc.T("Сложность мини-боссов: ", "Mini-boss difficulty: ")
                        + (Run.instance.difficultyCoefficient + SaitamaThreat.DebugBonus).ToString("0.0")
                        + SaitamaLoc.T(", уровень «", ", level “") + SaitamaThreat.LevelName(max) + SaitamaLoc.T("»", "”"));
                }
                catch (System.Exception) { }
            }
            if (LimiterSystem.DebugKeyEnabled != null && LimiterSystem.DebugKeyEnabled.Value && Input.GetKeyDown(SaitamaThreat.DebugSpawnKey.Value))
                TrySpawnMiniBoss();

            // довешиваем уровни заспавненным
            for (int index = pending.Count - 1; index >= 0; index--)
            {
                var entry = pending[index];
                // Entries whose master is gone or whose 5 s window has passed are dropped without
                // a level; entries whose body has not spawned yet wait for a later frame.
                if (!entry.master || Time.time > entry.until) { pending.RemoveAt(index); continue; }
                var body = entry.master.GetBody();
                if (!body) continue;
                ApplyLevel(body, entry.level);
                pending.RemoveAt(index);
            }

            // мировой буф: каждый tierStacks буффов на Сайтаме = +1 ступень
            scaleTimer -= Time.deltaTime;
            if (scaleTimer <= 0f)
            {
                scaleTimer = 1f;
                UpdateWorldScale();
            }

            // The world-scale buff keeps updating even when mini-boss spawning is disabled.
            if (!SaitamaThreat.MiniBossEnabled.Value) return;

            spawnTimer -= Time.deltaTime;
            if (spawnTimer > 0f) return;

            // The interval is floored at 10 s; a failed attempt instead sets a 15 s retry through
            // Fail.
            spawnTimer = Mathf.Max(10f, SaitamaThreat.Interval.Value);
            TrySpawnMiniBoss();
        }

        // Мировой вайб по наибольшему числу баффов лимитера у Сайтамы: каждые
        // tierStacks штук = +1 ступень для вражеских мини-боссов.
        private void UpdateWorldScale()
        {
            // Example: a highest limiter stack count of 23 with TierStacks 10 gives world 2;
            // TierStacks below 1 is treated as 1, so the division never uses zero.
            int step = Mathf.Max(1, SaitamaThreat.TierStacks.Value);
            int world = 0;
            if (SaitamaThreat.ScalingEnabled.Value)
            {
                int worst = 0;
                foreach (var saitama in SaitamaBodies())
                    worst = Mathf.Max(worst, saitama.GetBuffCount(LimiterSystem.LimiterBuff));
                world = worst / step;
            }
            foreach (var body in CharacterBody.readOnlyInstancesList)
            {
                if (!body || !body.teamComponent) continue;
                var team = body.teamComponent.teamIndex;
                // Player and None teams are skipped; among the rest, only bodies with the level
                // buff receive the world value and all others are forced to 0, so disabling
                // scaling clears it.
                if (team == TeamIndex.Player || team == TeamIndex.None) continue;
                int want = body.GetBuffCount(SaitamaThreat.LevelBuff) > 0 ? world : 0;
                // Writing only on a mismatch avoids resetting the same count every second.
                if (body.GetBuffCount(SaitamaThreat.WorldBuff) != want)
                    body.SetBuffCount(SaitamaThreat.WorldBuff.buffIndex, want);
            }
        }

        /// <summary>
        /// Retries 15 s later regardless of the configured interval, and logs the reason only when
        /// it differs from the previous one.
        /// </summary>
        private void Fail(string reason)
        {
            spawnTimer = 15f;
            if (reason != lastReason)
            {
                lastReason = reason;
                LimiterSystem.Log.LogWarning("Мини-боссы: " + reason);
            }
        }

        private void TrySpawnMiniBoss()
        {
            try
            {
                if (!SceneInfo.instance || !SceneInfo.instance.sceneDef) { Fail("нет данных о сцене"); return; }
                // Intermission stages return without Fail, so the timer keeps the regular interval
                // and nothing is logged.
                if (SceneInfo.instance.sceneDef.sceneType == SceneType.Intermission) return;

                if (!DirectorCore.instance) { Fail("нет DirectorCore"); return; }
                if (!ClassicStageInfo.instance) { Fail("нет ClassicStageInfo"); return; }

                // мертвые из счёта, чтобы не блокировали новых
                minis.RemoveAll(b => !b || !b.healthComponent || !b.healthComponent.alive);
                // The cap counts living minis plus pending spawns; a MaxAlive of 0 or less means
                // no cap.
                if (SaitamaThreat.MaxAlive.Value > 0 && (minis.Count + pending.Count) >= SaitamaThreat.MaxAlive.Value) return;

                var saitamaTargets = SaitamaBodies();
                saitamaTargets.RemoveAll(b => !b.healthComponent || !b.healthComponent.alive);
                if (saitamaTargets.Count == 0) { Fail("нет живого Сайтамы"); return; }

                // The integer Random.Range excludes its upper bound, so each index in the list can
                // be picked.
                var target = saitamaTargets[Random.Range(0, saitamaTargets.Count)];

                if (!PickEntry(out var card, out int level)) { Fail("в списке Roster нет подходящих врагов (проверь имена и уровни)"); return; }

                // Approximate placement around the chosen Saitama's feet, between 30 and 70 units
                // away.
                var placement = new DirectorPlacementRule
                {
                    placementMode = DirectorPlacementRule.PlacementMode.Approximate,
                    position = target.footPosition,
                    spawnOnTarget = target.gameObject.transform,
                    minDistance = 30f,
                    maxDistance = 70f
                };

                // The callback captures the level chosen by PickEntry; the master is queued in
                // pending because its body may not exist yet when the callback runs.
                var request = new DirectorSpawnRequest(card, placement, Run.instance.spawnRng)
                {
                    teamIndexOverride = TeamIndex.Monster,
                    ignoreTeamMemberLimit = true,
                    onSpawnedServer = (SpawnCard.SpawnResult result) =>
                    {
                        if (!result.success || !result.spawnedInstance) return;
                        var master = result.spawnedInstance.GetComponent<CharacterMaster>();
                        if (master)
                            pending.Add(new Pending { master = master, level = level, until = Time.time + 5f });
                    }
                };

                var spawned = DirectorCore.instance.TrySpawnObject(request);
                // A falsy result means the director placed nothing, reported through Fail with the
                // card name.
                if (!spawned) { Fail("не удалось найти место для " + card.name); return; }

                // Clearing lastReason lets the next failure be logged even if it repeats the
                // earlier reason.
                lastReason = "";
            }
            catch (System.Exception ex)
            {
                // Any exception becomes a throttled warning with the same 15 s retry.
                Fail("ошибка: " + ex.Message);
            }
        }

        /// <summary>
        /// Numbers are clamped to 1..5, so "7" gives 5 and "0" gives 1; otherwise a name from
        /// SaitamaThreat.Names or an English key maps to its index plus one; anything else gives 0,
        /// which PickEntry discards.
        /// </summary>
        private static int ParseLevel(string token)
        {
            token = token.Trim();
            if (int.TryParse(token, out int number)) return Mathf.Clamp(number, 1, 5);
            for (int i = 0; i < SaitamaThreat.Names.Length; i++)
                if (string.Equals(token, SaitamaThreat.Names[i], System.StringComparison.OrdinalIgnoreCase))
                    return i + 1;
            // английские ключи уровней
            string[] keys = ["wolf", "tiger", "demon", "dragon", "god"];
            for (int i = 0; i < keys.Length; i++)
                if (string.Equals(token, keys[i], System.StringComparison.OrdinalIgnoreCase))
                    return i + 1;
            return 0;
        }

        // Папки ассетов для врагов, чьё имя не совпадает с именем папки.
        private static readonly Dictionary<string, string> folderOverrides = new()
        {
            { "BeetleGuard", "Beetle" }, { "TitanBlackBeach", "Titan" },
            { "TitanGolemPlains", "Titan" }, { "TitanGooLake", "Titan" }, { "TitanDampCave", "Titan" }
        };

        /// <summary>
        /// Static, so it lasts across stages and manager instances; failed lookups are cached as
        /// null, so each missing name is searched and warned about once.
        /// </summary>
        private static readonly Dictionary<string, SpawnCard> cardCache = [];

        private static List<string> allKeys;

        /// <summary>
        /// The key list is gathered once, keeping string keys that end in .asset and contain
        /// "/csc"; if gathering throws, whatever was collected stays for the session. Each call
        /// returns every key ending in "/" plus the file name, case-insensitively.
        /// </summary>
        private static List<string> FindCardAddresses(string fileName)
        {
            if (allKeys == null)
            {
                allKeys = [];
                try
                {
                    foreach (var locator in UnityEngine.AddressableAssets.Addressables.ResourceLocators)
                        foreach (object key in locator.Keys)
                            if (key is string address && address.EndsWith(".asset", System.StringComparison.OrdinalIgnoreCase) && address.Contains("/csc"))
                                allKeys.Add(address);
                }
                catch (System.Exception) { }
            }
            var matches = new List<string>();
            foreach (var address in allKeys)
                if (address.EndsWith("/" + fileName, System.StringComparison.OrdinalIgnoreCase))
                    matches.Add(address);
            return matches;
        }

        // Сначала — уже загруженные в память карты (Resources.FindObjectsOfTypeAll),
        // потом адреса из ResourceLocators, в конце — угадывание по стандартным папкам.
        private static SpawnCard ResolveCard(string name)
        {
            if (cardCache.TryGetValue(name, out var cached)) return cached;

            SpawnCard found = null;
            // A path such as "RoR2/Base/Golem/cscGolem.asset" yields "cscGolem", and a bare
            // "Golem" becomes "cscGolem" after the prefix check.
            string cardName = name.Contains("/") ? System.IO.Path.GetFileNameWithoutExtension(name) : name;
            if (!cardName.StartsWith("csc", System.StringComparison.OrdinalIgnoreCase)) cardName = "csc" + cardName;

            // 1) уже в памяти — без I/O (мгновенно)
            try
            {
                // Compares loaded CharacterSpawnCard names exactly, so case matters here, unlike
                // the later address search.
                foreach (var loaded in Resources.FindObjectsOfTypeAll<CharacterSpawnCard>())
                    if (loaded && loaded.name == cardName) { found = loaded; break; }
            }
            catch (System.Exception) { }

            // 2) адреса из каталога Addressables
            if (!found)
            {
                foreach (var address in FindCardAddresses(cardName + ".asset"))
                {
                    // WaitForCompletion blocks the frame until the load ends; a failed load counts
                    // as not found and the next address is tried.
                    try { found = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<CharacterSpawnCard>(address).WaitForCompletion(); }
                    catch (System.Exception) { found = null; }
                    if (found) break;
                }
            }

            // 3) последнее средство — угадывание по стандартным папкам (мало попыток)
            if (!found)
            {
                var paths = new List<string>();
                // A name given as a path is tried verbatim; otherwise the file is tried under
                // Base, DLC1 and DLC2, e.g. "BeetleGuard" is first tried as
                // "RoR2/Base/Beetle/cscBeetleGuard.asset".
                if (name.Contains("/")) paths.Add(name);
                else
                {
                    string bare = cardName.StartsWith("csc") ? cardName.Substring(3) : cardName;
                    string folder = folderOverrides.TryGetValue(bare, out var over) ? over : bare;
                    paths.Add("RoR2/Base/" + folder + "/" + cardName + ".asset");
                    paths.Add("RoR2/DLC1/" + folder + "/" + cardName + ".asset");
                    paths.Add("RoR2/DLC2/" + folder + "/" + cardName + ".asset");
                }
                foreach (var path in paths)
                {
                    try { found = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<CharacterSpawnCard>(path).WaitForCompletion(); }
                    catch (System.Exception) { found = null; }
                    if (found) break;
                }
            }
            if (!found) LimiterSystem.Log.LogWarning("Мини-боссы: враг «" + name + "» не найден (укажи полный адрес, например RoR2/Base/Golem/cscGolem.asset)");
            cardCache[name] = found;
            return found;
        }

        // Подходящие враги из Roster: «уровень:Имя». Кандидат — ЛЮБОЙ из них
        // (случайный порядок); ступень уровня — случайные 50/50 между макс.
        // и (макс−1). Если для ступени карты нет — спускаемся ниже.
        // Выбранный уровень пишется в out.
        private bool PickEntry(out SpawnCard card, out int level)
        {
            card = null;
            level = 1;
            var all = new List<KeyValuePair<int, string>>(); // уровень → имя
            foreach (var part in (SaitamaThreat.Roster.Value ?? "").Split([',', ';'], System.StringSplitOptions.RemoveEmptyEntries))
            {
                // Entries without a colon or starting with one are skipped, as are unknown levels
                // and empty names; "3:BeetleGuard" becomes (3, BeetleGuard).
                int colon = part.IndexOf(':');
                if (colon <= 0) continue;
                int lvl = ParseLevel(part.Substring(0, colon));
                string nm = part.Substring(colon + 1).Trim();
                if (lvl > 0 && nm.Length > 0) all.Add(new KeyValuePair<int, string>(lvl, nm));
            }

            int top = SaitamaThreat.MaxLevel();
            // With top 5 the first tier is 5 or 4; with top 1 both branches clamp to 1, and a top
            // above 5 clamps to 5.
            int first = Mathf.Clamp(Random.value < 0.5f ? top : top - 1, 1, 5);
            for (int lvl = first; lvl >= 1; lvl--)
            {
                // Entries of a tier are tried in random order and removed when their card cannot
                // be resolved, so each is tried at most once per call before the search drops to
                // the next lower tier.
                var byTier = all.FindAll(e => e.Key == lvl);
                while (byTier.Count > 0)
                {
                    int pick = Random.Range(0, byTier.Count);
                    var found = ResolveCard(byTier[pick].Value);
                    if (found) { card = found; level = lvl; return true; }
                    byTier.RemoveAt(pick);
                }
            }
            // Reached only when no tier from the first one down to 1 has a resolvable entry.
            return false;
        }

        /// <summary>
        /// The buff count set here is what ApplySizes, UpdateWorldScale and OnGUI read; adding the
        /// body to minis counts it against MaxAlive.
        /// </summary>
        private void ApplyLevel(CharacterBody body, int level)
        {
            body.SetBuffCount(SaitamaThreat.LevelBuff.buffIndex, level);

            var tag = body.GetComponent<SaitamaThreatTag>();
            if (!tag) tag = body.gameObject.AddComponent<SaitamaThreatTag>();
            tag.level = level;

            minis.Add(body);

            if (SaitamaThreat.Announce.Value)
            {
                try
                {
                    // The announcement token suffix is clamped to 1..5, and any broadcast error is
                    // swallowed.
                    Chat.SendBroadcastChat(new Chat.SimpleChatMessage
                    {
                        baseToken = "SAITAMA_THREAT_ANNOUNCE_" + Mathf.Clamp(level, 1, 5)
                    });
                }
                catch (System.Exception) { }
            }
        }

        // значок и подпись уровня над мини-боссом
        private GUIStyle label;
        private void OnGUI()
        {
            // Only Repaint events draw, so layout and input passes skip all the work.
            if (UnityEngine.Event.current.type != EventType.Repaint) return;
            if (SaitamaThreat.ShowIcons == null || !SaitamaThreat.ShowIcons.Value) return;
            if (SaitamaThreat.LevelBuff == null) return;

            // Uses the first enabled scene camera among the camera rigs; without one nothing is
            // drawn.
            Camera camera = null;
            foreach (var component in CameraRigController.readOnlyInstancesList)
                if (component && component.sceneCam && component.sceneCam.enabled) { camera = component.sceneCam; break; }
            if (!camera) return;

            // Created lazily here because GUI.skin may only be accessed inside OnGUI.
            label ??= new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperCenter, fontStyle = FontStyle.Bold, fontSize = 15 };
            GUI.depth = -500;

            float maxDist = SaitamaThreat.IconMaxDistance.Value;
            foreach (var body in CharacterBody.readOnlyInstancesList)
            {
                if (!body) continue;
                int level = body.GetBuffCount(SaitamaThreat.LevelBuff);
                if (level <= 0 || !body.healthComponent || !body.healthComponent.alive) continue;

                // над моделью: верх хитбокса (или верх коллайдера), + запас
                float worldY = body.corePosition.y + body.radius + 1f;
                var hurtBox = body.mainHurtBox;
                // The top of the hurtbox collider plus 0.7 replaces the fallback height of core
                // plus radius plus 1.
                if (hurtBox && hurtBox.collider) worldY = hurtBox.collider.bounds.max.y + 0.7f;
                var world = new Vector3(body.corePosition.x, worldY, body.corePosition.z);
                var screen = camera.WorldToScreenPoint(world);
                // screen.z is the depth in front of the camera: zero or less is behind it, and
                // beyond IconMaxDistance is too far; a 100-pixel horizontal margin keeps partly
                // offscreen icons.
                if (screen.z <= 0f || screen.z > maxDist) continue;
                if (screen.x < -100f || screen.x > Screen.width + 100f) continue;

                // The icon shrinks with distance: at 30 units it is 2400/30 = 80 px; nearer than
                // about 21.4 units it caps at 112, and farther than about 54.5 it stays at 44.
                float size = Mathf.Clamp(2400f / Mathf.Max(screen.z, 1f), 44f, 112f);
                float x = screen.x - size * 0.5f;
                // GUI coordinates start at the top left while screen points start at the bottom
                // left, so y is flipped and the icon sits above the point.
                float y = Screen.height - screen.y - size;

                var texture = SaitamaThreat.GetIcon(level);
                GUI.color = Color.white;
                if (texture) GUI.DrawTexture(new Rect(x, y, size, size), texture, ScaleMode.ScaleToFit, true);

                // цветная подпись под значком, с тенью
                var color = SaitamaThreat.ColorOf(level);
                string mark = SaitamaThreat.LevelName(level);
                var rect = new Rect(screen.x - 80f, y + size, 160f, 24f);
                // A black copy offset by one pixel is drawn first as a shadow under the coloured
                // label.
                GUI.color = new Color(0f, 0f, 0f, 0.85f);
                GUI.Label(new Rect(rect.x + 1f, rect.y + 1f, rect.width, rect.height), mark, label);
                GUI.color = color;
                GUI.Label(rect, mark, label);
                GUI.color = Color.white;
            }
        }

        /// <summary>
        /// Spawned master awaiting its body, with the level to apply and the Time.time deadline
        /// after which it is dropped.
        /// </summary>
        private class Pending
        {
            public CharacterMaster master;
            public int level;
            public float until;
        }
    }

}
