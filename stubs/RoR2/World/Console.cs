// Stand-in for the game's (RoR2) console: its settings variables (convars) by name, here the volume
// settings (0..100). Not the game's code.
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace RoR2
{
    public partial class Console : MonoBehaviour
    {
        public static Console instance { get; private set; }

        private readonly Dictionary<string, BaseConVar> conVars = new Dictionary<string, BaseConVar>();

        private void Awake()
        {
            instance = this;
            foreach (string name in new[] { "volume_master", "volume_sfx", "volume_music" })
                conVars[name] = new BaseConVar(name, "100");
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        public BaseConVar FindConVar(string name)
            => name != null && conVars.TryGetValue(name, out BaseConVar conVar) ? conVar : null;
    }

    public partial class BaseConVar
    {
        public string name { get; }
        private string value;

        internal BaseConVar(string name, string defaultValue)
        {
            this.name = name;
            value = defaultValue;
        }

        public string GetString() => value;

        /// <summary>Sets a volume; numbers are kept within 0..100 as the game's sliders do.</summary>
        public void SetString(string newValue)
        {
            if (float.TryParse(newValue, NumberStyles.Float, CultureInfo.InvariantCulture, out float number))
                newValue = Mathf.Clamp(number, 0f, 100f).ToString(CultureInfo.InvariantCulture);
            value = newValue;
        }
    }
}
