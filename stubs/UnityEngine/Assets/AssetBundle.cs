// Stand-in for Unity's engine: AssetBundle. Only Unity's editor can write a real bundle, so this
// one reads a bundle's plain form, a short UTF-8 text that lists what the bundle holds, and builds
// those assets. Not Unity's code.
//
// The plain form, one entry a line, '#' starting a comment, numbers with a '.' decimal point:
//   PlainAssetBundle 1                      first line, always
//   prefab <name>                           the prefab (one), kept under an inactive holder
//   material <name> <shader name>           a material of a shader of that name (the rest of the line)
//   skin <object> <cx cy cz> <sx sy sz>      a child object with a SkinnedMeshRenderer of every material,
//                                           its mesh bounded by that centre and size (metres)
//   bone <name> <parent|-> <x y z>          a bone object under its parent (or the prefab), at that local position
//   human <HumanBodyBones> <bone>           the avatar's humanoid bone of that name (makes the animator human)
//   controller <name>                       the prefab's Animator and its controller
//   param <name>                            a bool parameter of the controller
//   state <name> <seconds>                  a state of the controller and its clip's length (the first is the default)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public partial class AssetBundle : Object
    {
        private readonly List<Object> assets = new List<Object>();

        private AssetBundle() { }

        /// <summary>The bundle at path, or null (with an error logged) when the file is missing or not a bundle.</summary>
        public static AssetBundle LoadFromFile(string path)
        {
            string[] lines;
            try { lines = File.ReadAllLines(path, new UTF8Encoding(false, true)); }
            catch (DecoderFallbackException) { lines = new string[0]; }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            AssetBundle bundle = Build(lines);
            if (bundle == null)
            {
                Debug.LogError("Unable to read header from archive file: " + path);
                return null;
            }
            bundle.name = Path.GetFileName(path);
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object
            => assets.OfType<T>().FirstOrDefault(a => a && string.Equals(a.name, name, StringComparison.OrdinalIgnoreCase));

        public T[] LoadAllAssets<T>() where T : Object => assets.OfType<T>().Where(a => a).ToArray();

        public string[] GetAllAssetNames() => assets.Select(a => a.name.ToLowerInvariant()).ToArray();

        private static AssetBundle Build(string[] lines)
        {
            var rows = lines.Select(l => { int c = l.IndexOf('#'); return (c >= 0 ? l.Substring(0, c) : l).Trim(); })
                .Where(l => l.Length > 0).ToList();
            if (rows.Count < 2 || rows[0] != "PlainAssetBundle 1") return null;

            GameObject holder = null;
            try
            {
                var bundle = new AssetBundle();
                holder = new GameObject("AssetBundle holder");
                holder.SetActive(false);
                holder.hideFlags = HideFlags.HideAndDontSave;
                DontDestroyOnLoad(holder);
                GameObject prefab = null;
                var materials = new List<Material>();
                var human = new List<Animator.HumanBone>();
                RuntimeAnimatorController controller = null;

                foreach (string row in rows.Skip(1))
                {
                    string[] f = row.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    string kind = f[0];
                    if (kind == "prefab" && f.Length == 2 && prefab == null)
                    {
                        prefab = new GameObject(f[1]);
                        prefab.transform.SetParent(holder.transform, false);
                        bundle.assets.Add(prefab);
                        continue;
                    }
                    if (prefab == null) return Fail(holder);
                    switch (kind)
                    {
                        case "material" when f.Length >= 3:
                        {
                            string shaderName = row.Split(new[] { ' ', '\t' }, 3, StringSplitOptions.RemoveEmptyEntries)[2].Trim();
                            Shader shader = bundle.assets.OfType<Shader>().FirstOrDefault(s => s.name == shaderName);
                            if (shader == null) bundle.assets.Add(shader = new Shader(shaderName));
                            var material = new Material(shader) { name = f[1] };
                            materials.Add(material);
                            bundle.assets.Add(material);
                            break;
                        }
                        case "skin" when f.Length == 8:
                        {
                            var mesh = new Mesh { name = f[1], bounds = new Bounds(Vec(f, 2), Vec(f, 5)) };
                            var part = new GameObject(f[1]);
                            part.transform.SetParent(prefab.transform, false);
                            var skin = part.AddComponent<SkinnedMeshRenderer>();
                            skin.sharedMesh = mesh;
                            skin.sharedMaterials = materials.ToArray();
                            bundle.assets.Add(mesh);
                            break;
                        }
                        case "bone" when f.Length == 6:
                        {
                            Transform parent = f[2] == "-" ? prefab.transform
                                : prefab.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == f[2]);
                            if (parent == null) return Fail(holder);
                            var bone = new GameObject(f[1]);
                            bone.transform.SetParent(parent, false);
                            bone.transform.localPosition = Vec(f, 3);
                            break;
                        }
                        case "human" when f.Length == 3 && Enum.TryParse(f[1], out HumanBodyBones id):
                            human.Add(new Animator.HumanBone { bone = id, boneName = f[2] });
                            break;
                        case "controller" when f.Length == 2 && controller == null:
                            controller = new RuntimeAnimatorController { name = f[1] };
                            bundle.assets.Add(controller);
                            break;
                        case "param" when f.Length == 2 && controller != null:
                            controller.parameters.Add(f[1]);
                            break;
                        case "state" when f.Length == 3 && controller != null:
                            controller.states.Add((f[1], Animator.StringToHash(f[1]), Num(f[2])));
                            break;
                        default:
                            return Fail(holder);
                    }
                }
                if (prefab == null) return Fail(holder);
                if (controller != null)
                {
                    // Set up as Unity's model importer makes an animator: culled when not seen.
                    Animator animator = prefab.AddComponent<Animator>();
                    animator.runtimeAnimatorController = controller;
                    animator.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
                    animator.SetHuman(human.ToArray());
                }
                foreach (Object asset in bundle.assets) HostLoop.RegisterAsset(asset);
                return bundle;
            }
            catch (FormatException) { return Fail(holder); }
        }

        private static AssetBundle Fail(GameObject holder)
        {
            if (holder) DestroyImmediate(holder);
            return null;
        }

        private static float Num(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        private static Vector3 Vec(string[] f, int at) => new Vector3(Num(f[at]), Num(f[at + 1]), Num(f[at + 2]));
    }
}
