/*
 * Holds the thirteen Float4 vectors that WaveParams.ToShaderVectors fills, each reachable by
 * field, by index or by its shader property name. The names array, Get and Set all use the same
 * order from 0 to 12, Lake0 through Lod, so a new vector needs an entry in all three.
 */
using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core.Waves
{
    /// <summary>
    /// The thirteen uniform vectors a shader evaluation takes, engine-free.
    /// </summary>
    public sealed class WaveUniforms
    {
        public Float4 Lake0;
        public Float4 Lake1;
        public Float4 Lake2;
        public Float4 Lake3;
        public Float4 Lake4;
        public Float4 Lake5;
        public Float4 LakeShore;
        public Float4 LakeShoreAmp;
        public Float4 River0;
        public Float4 River1;
        public Float4 River2;
        public Float4 River3;
        public Float4 Lod;

        private static readonly string[] names =
        {
            "_WwLake0", "_WwLake1", "_WwLake2", "_WwLake3", "_WwLake4", "_WwLake5",
            "_WwLakeShore", "_WwLakeShoreAmp",
            "_WwRiver0", "_WwRiver1", "_WwRiver2", "_WwRiver3", "_WwLod",
        };

        /// <summary>
        /// Shader property names in index order, exposed as a read-only view of the shared static
        /// array.
        /// </summary>
        public static IReadOnlyList<string> Names
        {
            get { return names; }
        }

        public Float4 Get(int index)
        {
            switch (index)
            {
                case 0: return Lake0; case 1: return Lake1; case 2: return Lake2; case 3: return Lake3;
                case 4: return Lake4; case 5: return Lake5; case 6: return LakeShore; case 7: return LakeShoreAmp;
                case 8: return River0; case 9: return River1; case 10: return River2; case 11: return River3;
                case 12: return Lod;
                // An index outside 0 to 12 throws rather than returning a default vector.
                default: throw new ArgumentOutOfRangeException("index");
            }
        }

        public void Set(int index, Float4 value)
        {
            switch (index)
            {
                case 0: Lake0 = value; break; case 1: Lake1 = value; break; case 2: Lake2 = value; break;
                case 3: Lake3 = value; break; case 4: Lake4 = value; break; case 5: Lake5 = value; break;
                case 6: LakeShore = value; break; case 7: LakeShoreAmp = value; break;
                case 8: River0 = value; break; case 9: River1 = value; break; case 10: River2 = value; break;
                case 11: River3 = value; break; case 12: Lod = value; break;
                default: throw new ArgumentOutOfRangeException("index");
            }
        }

        /// <summary>
        /// Matches names exactly and case-sensitively, unlike WaveParams.TrySet. An unknown or null
        /// name sets nothing and returns false.
        /// </summary>
        public bool TrySet(string name, Float4 value)
        {
            for (int i = 0; i < names.Length; i++)
            {
                if (names[i] == name)
                {
                    Set(i, value);
                    return true;
                }
            }
            return false;
        }
    }
}
