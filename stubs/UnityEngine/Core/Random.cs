// Stand-in for the engine: random numbers.
using System;

namespace UnityEngine
{
    public static class Random
    {
        private static System.Random s_random = new System.Random();

        /// <summary>A float in [min, max] (both ends included).</summary>
        public static float Range(float minInclusive, float maxInclusive) =>
            minInclusive + (float)s_random.NextDouble() * (maxInclusive - minInclusive);

        /// <summary>An int in [min, max) (max left out); min when the range is empty.</summary>
        public static int Range(int minInclusive, int maxExclusive) =>
            maxExclusive > minInclusive ? s_random.Next(minInclusive, maxExclusive) : minInclusive;

        public static float value => (float)s_random.NextDouble();

        public static Vector2 insideUnitCircle
        {
            get
            {
                double angle = s_random.NextDouble() * Math.PI * 2.0;
                double radius = Math.Sqrt(s_random.NextDouble());
                return new Vector2((float)(Math.Cos(angle) * radius), (float)(Math.Sin(angle) * radius));
            }
        }
    }
}
