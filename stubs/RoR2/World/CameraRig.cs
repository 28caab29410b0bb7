// Stand-in for the game's (RoR2) camera: CameraRigController (a player's scene camera following that
// player's body, its field of view reset each frame) and camera shake (ShakeEmitter with its Wave),
// which moves the cameras within its radius. Not the game's code.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2
{
    public partial class CameraRigController : MonoBehaviour
    {
        private static readonly List<CameraRigController> list = new List<CameraRigController>();
        public static ReadOnlyCollection<CameraRigController> readOnlyInstancesList { get; } = list.AsReadOnly();

        internal const float BaseFov = 60f;
        private static readonly Vector3 PivotOffset = new Vector3(0f, 1.5f, 0f);
        private const float Distance = 8f;

        public Camera sceneCam;
        /// <summary>The body followed (the viewing player's current body).</summary>
        public GameObject target;
        /// <summary>The player whose view this is.</summary>
        internal CharacterMaster viewer;

        private void OnEnable() => list.Add(this);
        private void OnDisable() => list.Remove(this);

        private void LateUpdate()
        {
            CharacterBody body = viewer ? viewer.GetBody() : null;
            if (body) target = body.gameObject;
            if (!sceneCam || !target) return;
            sceneCam.fieldOfView = BaseFov;
            InputBankTest input = target.GetComponent<InputBankTest>();
            Vector3 aim = input && input.aimDirection != Vector3.zero ? input.aimDirection.normalized : target.transform.forward;
            Vector3 pivot = target.transform.position + PivotOffset;
            Transform cam = sceneCam.transform;
            cam.position = pivot - aim * Distance + ShakeEmitter.OffsetAt(pivot);
            cam.rotation = Quaternion.LookRotation(aim);
        }
    }

    [Serializable]
    public struct Wave
    {
        public float amplitude;
        public float frequency;
        public float cycleOffset;

        internal float Evaluate(float t) => amplitude * Mathf.Sin((t * frequency + cycleOffset) * 2f * Mathf.PI);
    }

    public partial class ShakeEmitter : MonoBehaviour
    {
        private static readonly List<ShakeEmitter> list = new List<ShakeEmitter>();

        public Wave wave;
        public float duration;
        public float radius;
        public bool scaleShakeRadiusWithLocalScale;
        private float age;

        public static ShakeEmitter CreateSimpleShakeEmitter(Vector3 position, Wave wave, float duration, float radius, bool scaleShakeRadiusWithLocalScale)
        {
            var emitter = new GameObject("ShakeEmitter").AddComponent<ShakeEmitter>();
            emitter.transform.position = position;
            emitter.wave = wave;
            emitter.duration = duration;
            emitter.radius = radius;
            emitter.scaleShakeRadiusWithLocalScale = scaleShakeRadiusWithLocalScale;
            return emitter;
        }

        private void OnEnable() => list.Add(this);
        private void OnDisable() => list.Remove(this);

        private void Update()
        {
            age += Time.deltaTime;
            if (age >= duration) Destroy(gameObject);
        }

        private float Radius => scaleShakeRadiusWithLocalScale ? radius * transform.lossyScale.x : radius;

        /// <summary>This shake's strength now, fading out over its duration.</summary>
        private float Amplitude(Vector3 at)
        {
            if (age >= duration || (at - transform.position).magnitude > Radius) return 0f;
            float fade = 1f - age / Mathf.Max(duration, 1e-4f);
            return wave.Evaluate(age) * fade;
        }

        /// <summary>The camera offset of every shake reaching a point.</summary>
        internal static Vector3 OffsetAt(Vector3 point)
        {
            Vector3 offset = Vector3.zero;
            foreach (ShakeEmitter emitter in list)
                if (emitter) offset += new Vector3(0.6f, 1f, 0f) * emitter.Amplitude(point);
            return offset;
        }
    }
}
