/*
 * Holds the tank's tunables and the per-kind record that PondState reads and changes as it breeds,
 * grows and hands out fish.
 */
using System.Collections.Generic;

namespace FeelGood.Fishing
{
    /// <summary>Tunables of the fish tank's breeding.</summary>
    public sealed class PondSettings
    {
        public double BreedSeconds = 1800;
        public double GrowSeconds = 3600;
        public int Capacity = 12;
        public int MaxSize = 3;
        public float BirthFood = 1f;
        public float GrowFood = 1f;
        public float FoodCap = 30f;
        public int MaxPairs = 3;
        public double MaxCatchUp = 54000;
        public double Step = 30;
    }

    public sealed class PondKind
    {
        public string Prefab;
        /// <summary>Sizes of this kind that are in the tank, one entry per fish.
        /// Sizes.Count is the head count.</summary>
        public List<int> Sizes = new List<int>();
        /// <summary>
        /// Progress toward the next birth and the next growth, counted in pair-seconds and
        /// small-fish-seconds. Advance adds the step length times the number of pairs or undersized
        /// fish.
        /// </summary>
        public double Breed;
        public double Grow;

        public int Count { get { return Sizes.Count; } }
    }
}
