using BepInEx;
using UnityEngine;
using RoR2;
using R2API;
using System.IO;

namespace SaitamaMod
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class SaitamaPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.valvotra.saitamamod";
        public const string PluginName = "SaitamaMod";
        public const string PluginVersion = "0.1.0";

        public static GameObject SaitamaBodyPrefab;
        public static GameObject SaitamaDisplayPrefab;

        private void Awake()
        {
            // Tokens without a language argument are the default text; the "ru" entries override
            // them for Russian.
            LanguageAPI.Add("SAITAMA_NAME", "Saitama");
            LanguageAPI.Add("SAITAMA_SUBTITLE", "Hero for Fun");
            LanguageAPI.Add("SAITAMA_DESC", "A bald hero who grows stronger with every workout.");
            LanguageAPI.Add("SAITAMA_DESC", "Лысый герой, который становится сильнее с каждой тренировкой.", "ru");
            LanguageAPI.Add("SAITAMA_OUTRO", "..and so he went off to the supermarket for the sales.");
            LanguageAPI.Add("SAITAMA_OUTRO", "..и он ушёл за скидками в супермаркет.", "ru");
            LanguageAPI.Add("SAITAMA_OUTRO_FAIL", "..and even that didn't upset him.");
            LanguageAPI.Add("SAITAMA_OUTRO_FAIL", "..и даже это его не расстроило.", "ru");

            var commandoBody = UnityEngine.AddressableAssets.Addressables
                .LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoBody.prefab")
                .WaitForCompletion();
            // The body is cloned from the Commando prefab with networking on, since it is spawned
            // over the network; the display clone stays local.
            SaitamaBodyPrefab = PrefabAPI.InstantiateClone(commandoBody, "SaitamaBody", true);
            CharacterBody body = SaitamaBodyPrefab.GetComponent<CharacterBody>();
            // The component's name is shared with its GameObject, so this also renames the prefab
            // object.
            body.name = "SaitamaBody";
            body.baseNameToken = "SAITAMA_NAME";
            body.subtitleNameToken = "SAITAMA_SUBTITLE";
            body.baseMaxHealth = 110f;
            body.baseDamage = 12f;
            body.baseMoveSpeed = 6f;

            var commandoDisplay = UnityEngine.AddressableAssets.Addressables
                .LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoDisplay.prefab")
                .WaitForCompletion();
            SaitamaDisplayPrefab = PrefabAPI.InstantiateClone(commandoDisplay, "SaitamaDisplay", false);
            string mpath = Path.GetDirectoryName(Info.Location);
            // Limiter setup needs the body prefab and the plugin folder before the model, exercise
            // and skill systems are applied.
            LimiterSystem.Init(Config, Logger, SaitamaBodyPrefab, mpath);

            Sprite icon = LimiterSystem.LoadIcon(mpath, "portrait.png");
            if (icon) body.portraitIcon = icon.texture;

            GameObject model = SaitamaModelSystem.Apply(SaitamaBodyPrefab, Config, mpath);
            // When a custom model loads, it replaces the Commando display clone as the lobby
            // display.
            if (model) SaitamaDisplayPrefab = model;

            ExerciseSystem.Init(SaitamaBodyPrefab, Config, mpath);
            SaitamaSkillSystem.Init(SaitamaBodyPrefab, Config, mpath);

            // The body has to be registered before the SurvivorDef that references it.
            ContentAddition.AddBody(SaitamaBodyPrefab);

            var survivorDef = ScriptableObject.CreateInstance<SurvivorDef>();
            // cachedName matches the body name used as the survivor identifier.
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
