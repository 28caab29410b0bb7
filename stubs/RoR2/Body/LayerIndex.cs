// Stand-in for the game's RoR2.LayerIndex: the physics layers the game puts things on (the level's
// geometry, the hurt boxes that attacks hit), as a layer number and its mask. Not the game's code.
namespace RoR2
{
    public partial struct LayerIndex
    {
        public static readonly LayerIndex world = new LayerIndex(11);
        public static readonly LayerIndex entityPrecise = new LayerIndex(14);

        public readonly int intVal;

        private LayerIndex(int layer) { intVal = layer; }

        public int mask => 1 << intVal;
    }
}
