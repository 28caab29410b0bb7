/*
 * Registers the playable survivor when the plugin loads. Awake adds display strings, clones the
 * stock body and display prefabs synchronously, and sets base stats. It then passes the body
 * prefab to the limiter, model, exercise and skill systems in that order. Last, it registers the
 * body and a SurvivorDef as content. If the model system returns a display prefab, that prefab
 * replaces the cloned one in the SurvivorDef.
 */
using System.IO;
using BepInEx;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace SaitamaMod
{
    // Опциональная зависимость: Limiter сохраняется между раундами через
    // ProperSave, если он стоит. Без него мод работает как и раньше.
    [BepInDependency("com.KingEnderBrine.ProperSave", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class SaitamaPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.valvotra.saitamamod";
        public const string PluginName = "SaitamaMod";
        public const string PluginVersion = "0.1.2";

        public static GameObject SaitamaBodyPrefab;
        public static GameObject SaitamaDisplayPrefab;

        private void Awake()
        {
            // Entries without a language are the default text; those tagged "ru" add Russian text
            // for the same token.
            LanguageAPI.Add("SAITAMA_NAME", "Saitama");
            LanguageAPI.Add("SAITAMA_SUBTITLE", "Hero for Fun");
            LanguageAPI.Add("SAITAMA_DESC", "A bald hero who grows stronger with every workout.");
            LanguageAPI.Add("SAITAMA_DESC", "Лысый герой, который становится сильнее с каждой тренировкой.", "ru");
            LanguageAPI.Add("SAITAMA_OUTRO", "..and so he went off to the supermarket for the sales.");
            LanguageAPI.Add("SAITAMA_OUTRO", "..и он ушёл за скидками в супермаркет.", "ru");
            LanguageAPI.Add("SAITAMA_OUTRO_FAIL", "..and even that didn't upset him.");
            LanguageAPI.Add("SAITAMA_OUTRO_FAIL", "..и даже это его не расстроило.", "ru");

            // Тело персонажа клонируется с Commando
            var bodyPrefabAsync = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoBody.prefab");
            // WaitForCompletion blocks Awake until the asset is loaded, so the clone below has its
            // source prefab.
            GameObject bodyPrefab = bodyPrefabAsync.WaitForCompletion();

            // The body clone is registered for networking (true); the menu display clone below is
            // not (false).
            SaitamaBodyPrefab = PrefabAPI.InstantiateClone(bodyPrefab, "SaitamaBody", true);

            CharacterBody bodyComponent = SaitamaBodyPrefab.GetComponent<CharacterBody>();
            bodyComponent.name = "SaitamaBody";
            bodyComponent.baseNameToken = "SAITAMA_NAME";
            bodyComponent.subtitleNameToken = "SAITAMA_SUBTITLE";

            bodyComponent.baseMaxHealth = 110f;
            bodyComponent.baseDamage = 12f;
            bodyComponent.baseMoveSpeed = 6f;

            var displayPrefabAsync = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoDisplay.prefab");
            GameObject displayPrefab = displayPrefabAsync.WaitForCompletion();

            SaitamaDisplayPrefab = PrefabAPI.InstantiateClone(displayPrefab, "SaitamaDisplay", false);

            // Система Limiter
            string pluginRootPath = Path.GetDirectoryName(Info.Location);
            // Info.Location is the plugin file, so its folder is passed on as the root where the
            // other systems look for their files.
            LimiterSystem.Init(Config, Logger, SaitamaBodyPrefab, pluginRootPath);

            Sprite icon = LimiterSystem.LoadIcon(pluginRootPath, "portrait.png");
            // If no portrait is loaded, the cloned prefab keeps its existing portrait.
            if (icon)
            {
                bodyComponent.portraitIcon = icon.texture;
            }

            // Модель персонажа
            GameObject modelDisplay = SaitamaModelSystem.Apply(SaitamaBodyPrefab, Config, pluginRootPath);
            // A null result keeps the display clone made above.
            if (modelDisplay)
            {
                SaitamaDisplayPrefab = modelDisplay;
            }

            ExerciseSystem.Init(SaitamaBodyPrefab, Config, pluginRootPath);

            // Навыки персонажа для выбора в меню
            SaitamaSkillSystem.Init(SaitamaBodyPrefab, Config, pluginRootPath);

            // Adds the body prefab to content so it can be spawned; the SurvivorDef below refers
            // to it through bodyPrefab.
            ContentAddition.AddBody(SaitamaBodyPrefab);

            SurvivorDef survivorDef = ScriptableObject.CreateInstance<SurvivorDef>();
            survivorDef.cachedName = "SaitamaBody";
            survivorDef.bodyPrefab = SaitamaBodyPrefab;
            survivorDef.displayPrefab = SaitamaDisplayPrefab;
            survivorDef.displayNameToken = "SAITAMA_NAME";
            survivorDef.descriptionToken = "SAITAMA_DESC";
            survivorDef.outroFlavorToken = "SAITAMA_OUTRO";
            survivorDef.mainEndingEscapeFailureFlavorToken = "SAITAMA_OUTRO_FAIL";
            survivorDef.primaryColor = new Color(0.95f, 0.85f, 0.2f);
            survivorDef.desiredSortPosition = 100f;

            ContentAddition.AddSurvivorDef(survivorDef);
        }
    }
}
