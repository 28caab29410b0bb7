/*
 * Replaces the body prefab's model with a prefab loaded from an AssetBundle in the plugin folder
 * and builds a separate display copy for selection screens. Apply binds the model and music
 * settings, loads the bundle, swaps matching shaders on the prefab's materials, then installs a
 * scaled, animated instance with hurtboxes in the body. It then clones the bundle prefab again for
 * the display. A missing file, a failed load or a missing prefab returns null before the body is
 * touched, and exceptions are logged and also yield null. Both copies are fitted to ModelHeight by
 * measuring their mesh bounds.
 */
using BepInEx.Configuration;
using R2API;
using RoR2;
using System;
using System.IO;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace SaitamaMod
{
    // 3D-модель из AssetBundle (материалы переводятся на шейдер HGStandard из игры).
    public static class SaitamaModelSystem
    {
        public static ConfigEntry<float> ModelOffsetY;
        public static ConfigEntry<float> ModelScale;
        public static ConfigEntry<float> ModelHeight;
        public static ConfigEntry<bool> MusicEnabled;
        public static ConfigEntry<float> MusicVolume;
        public static ConfigEntry<string> MusicFile;
        public static string PluginDir;

        // бандл держим загруженным
        public static AssetBundle Bundle;

        private const string PrefabName = "SaitamaModel";
        private const string BundleName = "saitamabundle";
        private static Shader hgShader;

        // Заменяет модель тела на модель из бандла и делает копию-дисплей для экранов выбора.
        // Возвращает копию-дисплей или null, если бандла нет (остаётся Коммандо).
        public static GameObject Apply(GameObject bodyPrefab, ConfigFile config, string pluginDir)
        {
            ModelOffsetY = config.Bind("Model", "ModelOffsetY", 0f,
                "Сдвиг модели по высоте относительно базового положения, метров "
                + "(если персонаж стоит в земле или парит)");
            ModelScale = config.Bind("Model", "ModelScale", 1f,
                "Масштаб модели (работает, если ModelHeight = 0)");
            ModelHeight = config.Bind("Model", "ModelHeight", 1.8f,
                "Рост модели в метрах: модель сама подгоняется под этот рост (0 = не подгонять, брать ModelScale)."
                + " Высота капсулы персонажа около 1.8 м");

            MusicEnabled = config.Bind("Music", "SelectMusicEnabled", true,
                "Сыграть музыку один раз, когда Сайтама выбран на экране выбора персонажа");
            MusicVolume = config.Bind("Music", "SelectMusicVolume", 0.6f,
                "Громкость музыки выбора (0..1), дополнительно умножается на громкость игры (master и music)");
            MusicFile = config.Bind("Music", "SelectMusicFile", "select_music",
                "Имя файла музыки без расширения, лежит в папке sounds (.mp3 или .wav)");

            // Stored before the bundle checks, so it is set even when loading fails.
            PluginDir = pluginDir;
            try
            {
                string path = Path.Combine(pluginDir, BundleName);
                if (!File.Exists(path))
                {
                    LimiterSystem.Log.LogWarning("Модель: файл " + path + " не найден, остаётся модель Коммандо");
                    return null;
                }
                AssetBundle bundle = AssetBundle.LoadFromFile(path);
                if (!bundle)
                {
                    LimiterSystem.Log.LogError("Модель: не удалось загрузить бандл " + path);
                    return null;
                }
                Bundle = bundle;
                GameObject model = bundle.LoadAsset<GameObject>(PrefabName);
                if (!model)
                {
                    LimiterSystem.Log.LogError("Модель: в бандле нет префаба " + PrefabName
                        + ". Есть: " + string.Join(", ", bundle.GetAllAssetNames()));
                    return null;
                }
                // Shaders are swapped on the bundle prefab's materials before any copy is made, so
                // the body model and the display copy both pick up the replaced shader.
                FixShaders(model);
                SetupBody(bodyPrefab, model);
                return MakeDisplay(model);
            }
            catch (Exception e)
            {
                LimiterSystem.Log.LogError("Модель: ошибка подключения: " + e);
                return null;
            }
        }

        // Меняет шейдеры Hopoo Games у материалов модели на настоящий HGStandard из игры.
        private static void FixShaders(GameObject prefab)
        {
            // The game's HGStandard shader is fetched once through Addressables and cached in a
            // static field; a failed load leaves it null, so the next call tries again.
            if (!hgShader)
            {
                try
                {
                    hgShader = Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion();
                }
                catch (Exception)
                {
                    hgShader = null;
                }
            }
            if (!hgShader)
            {
                LimiterSystem.Log.LogWarning("Модель: настоящий шейдер игры не найден, останутся шейдеры из бандла");
                return;
            }
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material m in r.sharedMaterials)
                {
                    if (!m || !m.shader)
                    {
                        continue;
                    }
                    // Only shaders whose names start with "Hopoo Games" are replaced; other
                    // materials keep the bundle's shader.
                    if (!m.shader.name.StartsWith("Hopoo Games"))
                    {
                        continue;
                    }
                    m.shader = hgShader;
                }
            }
        }

        // Ставит модель внутрь префаба тела: ModelLocator, аниматор, хитбоксы
        private static void SetupBody(GameObject bodyPrefab, GameObject modelPrefab)
        {
            CharacterBody body = bodyPrefab.GetComponent<CharacterBody>();
            ModelLocator locator = bodyPrefab.GetComponent<ModelLocator>();
            HealthComponent health = bodyPrefab.GetComponent<HealthComponent>();

            // Requires a ModelLocator on the body prefab; its modelBaseTransform becomes the
            // parent of the new model.
            Transform modelBase = locator.modelBaseTransform;
            Transform oldModel = locator.modelTransform;
            if (oldModel)
            {
                // Removed immediately, so the old model is gone before the new one is parented
                // under the same base.
                UnityEngine.Object.DestroyImmediate(oldModel.gameObject);
            }

            GameObject model = UnityEngine.Object.Instantiate(modelPrefab, modelBase);
            model.name = "mdlSaitama";
            model.transform.localPosition = new Vector3(0f, ModelOffsetY.Value, 0f);
            model.transform.localRotation = Quaternion.identity;
            // ModelScale is applied first; FitHeight then overrides it whenever ModelHeight is
            // positive and a height can be measured.
            model.transform.localScale = Vector3.one * ModelScale.Value;

            FitHeight(model);

            locator.modelTransform = model.transform;

            Animator animator = model.GetComponent<Animator>();
            if (animator)
            {
                animator.applyRootMotion = false; // перемещением управляет игра, не анимация
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }

            CharacterDirection direction = bodyPrefab.GetComponent<CharacterDirection>();
            if (direction)
            {
                // Receives null when the model has no Animator.
                direction.modelAnimator = animator;
            }

            CharacterModel characterModel = model.GetComponent<CharacterModel>();
            if (characterModel)
            {
                characterModel.body = body;
            }

            SetupHurtBoxes(model, health);

            // The driver goes on the model root, the same object as the Animator that SaitamaAnim
            // reaches through ModelLocator.modelTransform and searches for the driver.
            model.AddComponent<SaitamaAnimDriver>();
        }

        // меряет высоту по границам мешей и подгоняет масштаб под ModelHeight
        private static void FitHeight(GameObject model)
        {
            if (ModelHeight.Value <= 0f)
            {
                return;
            }

            // Starts inverted so that any corner widens the range; with no usable skinned mesh the
            // range stays negative and the height check below rejects it.
            float minY = float.MaxValue;
            float maxY = float.MinValue;
            foreach (SkinnedMeshRenderer smr in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (!smr.sharedMesh)
                {
                    continue;
                }
                Bounds b = smr.sharedMesh.bounds;
                // The three low bits of i pick the sign on x, y and z, which walks all eight
                // corners of the mesh's local bounds.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                    // Each corner is carried into the model root's local space, which excludes the
                    // root's own scale; multiplying by localScale.y below puts that scale back.
                    float y = model.transform.InverseTransformPoint(smr.transform.TransformPoint(corner)).y;
                    minY = Mathf.Min(minY, y);
                    maxY = Mathf.Max(maxY, y);
                }
            }
            float height = (maxY - minY) * model.transform.localScale.y;
            if (height < 0.1f)
            {
                LimiterSystem.Log.LogWarning("Модель: не удалось измерить рост, ModelHeight не применён");
                return;
            }
            // E.g. a measured height of 1.2 with ModelHeight 1.8 gives factor 1.5 and scales the
            // model up by half.
            float factor = ModelHeight.Value / height;
            model.transform.localScale *= factor;
        }

        // Хитбоксы: собираем HurtBoxGroup; если в префабе нет HurtBox, создаём запасную капсулу.
        private static void SetupHurtBoxes(GameObject model, HealthComponent health)
        {
            // An existing group and any HurtBoxes from the bundle are reused; only when there are
            // none is a fallback capsule built.
            HurtBoxGroup group = model.GetComponent<HurtBoxGroup>();
            if (!group)
            {
                group = model.AddComponent<HurtBoxGroup>();
            }

            HurtBox[] boxes = model.GetComponentsInChildren<HurtBox>(true);
            if (boxes.Length == 0)
            {
                GameObject goHurtBox = new GameObject("MainHurtbox");
                goHurtBox.transform.SetParent(model.transform, false);
                CapsuleCollider capsule = goHurtBox.AddComponent<CapsuleCollider>();
                // высота 1.8 м (как у капсулы персонажа), радиус 0.4 м
                float s = Mathf.Max(0.01f, model.transform.lossyScale.y);
                capsule.height = 1.8f / s;
                capsule.radius = 0.4f / s;
                capsule.center = new Vector3(0f, 0.9f / s, 0f);
                boxes = new HurtBox[] { goHurtBox.AddComponent<HurtBox>() };
                LimiterSystem.Log.LogWarning("Модель: в префабе не было HurtBox, создан запасной");
            }

            for (int i = 0; i < boxes.Length; i++)
            {
                HurtBox box = boxes[i];
                // слой entityPrecise, без него попадание не засчитывается
                box.gameObject.layer = LayerIndex.entityPrecise.intVal;
                // все коллайдеры хитбоксов включаем
                foreach (Collider c in box.GetComponents<Collider>())
                {
                    c.enabled = true;
                }
                box.healthComponent = health;
                box.hurtBoxGroup = group;
                // The index matches the position in the group's array, and the first box is the
                // single bullseye, which agrees with bullseyeCount and mainHurtBox below.
                box.indexInGroup = (short)i;
                box.isBullseye = i == 0;
            }
            group.hurtBoxes = boxes;
            group.mainHurtBox = boxes[0];
            group.bullseyeCount = 1;
        }

        // Копия-дисплей для экранов выбора: без хитбоксов, коллайдеров и CharacterModel
        private static GameObject MakeDisplay(GameObject modelPrefab)
        {
            // Cloned from the bundle prefab rather than the body instance, so stripping components
            // here leaves the body model intact.
            GameObject display = PrefabAPI.InstantiateClone(modelPrefab, "SaitamaDisplay", false);
            // у копии из бандла лишние хитбоксы и компоненты, их убираем
            foreach (HurtBoxGroup g in display.GetComponentsInChildren<HurtBoxGroup>(true))
            {
                UnityEngine.Object.DestroyImmediate(g);
            }
            foreach (HurtBox h in display.GetComponentsInChildren<HurtBox>(true))
            {
                UnityEngine.Object.DestroyImmediate(h);
            }
            foreach (Collider c in display.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(c);
            }
            foreach (CharacterModel m in display.GetComponentsInChildren<CharacterModel>(true))
            {
                UnityEngine.Object.DestroyImmediate(m);
            }
            // Fitted on its own because the clone carries the bundle prefab's scale, not the scale
            // set on the body instance.
            FitHeight(display);
            display.AddComponent<SaitamaLobbyAnim>();
            return display;
        }
    }
}
