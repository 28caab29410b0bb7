using UnityEngine;

namespace SaitamaMod
{
    public class SaitamaLimiterData : MonoBehaviour
    {
        public int limiter;     // стаки Limiter
        /// <summary>
        /// Holds the remainder below PointsPerLimiter between promotions.
        /// </summary>
        public int joggingPoints; // накопленные очки бега, до PointsPerLimiter
    }
}
