/*
 * Writes falls and heightfields as hand-built JSON into a caller's StringBuilder; each method
 * appends one complete object and returns the same builder so calls can be chained. A fall object
 * always carries its fixed vector and number keys, then adds drape, lower water, flag and merged
 * sections only when present. Each optional section writes its own leading comma, so the object
 * stays valid whichever ones appear. Heightfield writes the grid's origin, cell and size, then
 * every height in one flat array.
 */
using System.Globalization;
using System.Text;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// Writes waterfall emitters and terrain heightfields as JSON.  Numbers are
    /// written in round-trip form with the invariant culture.
    /// </summary>
    public static class FallEmitterJson
    {
        /// <summary>Writes one fall, with its merged fall if it has one.</summary>
        public static StringBuilder Write(StringBuilder json, PlanVolumes.FallEmitter fall)
            => Write(json, fall, true);

        /// <summary>
        /// withMerged is false for the nested call, so a merged fall's own Merged is never written
        /// and nesting stops one level deep.
        /// </summary>
        static StringBuilder Write(StringBuilder json, PlanVolumes.FallEmitter fall, bool withMerged)
        {
            json.Append('{');
            // The zone is written as an [x, z] pair; its Y is not written.
            Key(json, "zone").Append('[')
                .Append(fall.Zone.X.ToString(CultureInfo.InvariantCulture))
                .Append(',')
                .Append(fall.Zone.Z.ToString(CultureInfo.InvariantCulture))
                .Append("],");
            Vec(json, "foot", fall.Foot).Append(',');
            Vec(json, "lip", fall.Lip).Append(',');
            Vec(json, "direction", fall.Direction).Append(',');
            Vec(json, "lip_left", fall.LipLeft).Append(',');
            Vec(json, "lip_right", fall.LipRight).Append(',');
            Key(json, "half_width").Append(Num(fall.HalfWidth)).Append(',');
            Key(json, "drop").Append(Num(fall.Drop)).Append(',');
            Key(json, "approach_speed").Append(Num(fall.ApproachSpeed)).Append(',');
            Key(json, "foot_run").Append(Num(fall.FootRun)).Append(',');
            // No trailing comma here, because each optional section below opens with its own
            // comma.
            Key(json, "pool_level").Append(Num(fall.PoolLevel));
            if (fall.HasDrape)
            {
                json.Append(',');
                Key(json, "drape_columns")
                    .Append(fall.DrapeColumns.ToString(CultureInfo.InvariantCulture))
                    .Append(',');
                // Drape points are flattened into x,y,z triples in list order, so point i starts
                // at value 3i; drape_columns lets a reader split them back into rows.
                Key(json, "drape").Append('[');
                for (int i = 0; i < fall.Drape.Count; i++)
                {
                    var point = fall.Drape[i];
                    if (i > 0) json.Append(',');
                    json.Append(Num(point.X)).Append(',')
                        .Append(Num(point.Y)).Append(',')
                        .Append(Num(point.Z));
                }
                json.Append(']');
                // chain_joints appears only inside a drape and only when the list is non-empty.
                if (fall.ChainJoints.Count > 0)
                {
                    json.Append(',');
                    Key(json, "chain_joints").Append('[');
                    for (int i = 0; i < fall.ChainJoints.Count; i++)
                        json.Append(i > 0 ? "," : string.Empty)
                            .Append(fall.ChainJoints[i].ToString(CultureInfo.InvariantCulture));
                    json.Append(']');
                }
            }
            // The lower water's triangles, three corners each, flattened.
            if (fall.LowerWater != null)
            {
                json.Append(',');
                Key(json, "lower_water_triangles").Append('[');
                for (int i = 0; i < fall.LowerWater.Count; i++)
                    for (int k = 0; k < 3; k++)
                    {
                        var vertex = fall.LowerWater.Corner(i, k);
                        // i + k > 0 is false only for the first corner of the first triangle, so
                        // every later value is preceded by a comma; e.g. triangle 1, corner 0
                        // gives 1 + 0 > 0 and takes a comma.
                        json.Append(i + k > 0 ? "," : string.Empty)
                            .Append(Num(vertex.X)).Append(',')
                            .Append(Num(vertex.Y)).Append(',')
                            .Append(Num(vertex.Z));
                    }
                json.Append(']');
            }
            if (fall.FeedsFall)
            {
                json.Append(',');
                Key(json, "feeds_fall").Append("true");
            }
            if (fall.FedByFall)
            {
                json.Append(',');
                Key(json, "fed_by_fall").Append("true");
            }
            if (fall.Absorbed)
            {
                json.Append(',');
                Key(json, "absorbed").Append("true");
            }
            // The nested object follows the key directly, because Key already ends in a colon.
            if (withMerged && fall.Merged != null)
            {
                json.Append(',');
                Key(json, "merged");
                Write(json, fall.Merged, false);
            }
            return json.Append('}');
        }

        /// <summary>The heightfield, row by row; missing ground is null.</summary>
        public static StringBuilder Heightfield(StringBuilder json, FallGround field)
        {
            json.Append('{');
            Key(json, "x0").Append(Num(field.X0)).Append(',');
            Key(json, "z0").Append(Num(field.Z0)).Append(',');
            Key(json, "cell").Append(Num(field.Cell)).Append(',');
            Key(json, "width")
                .Append(field.Width.ToString(CultureInfo.InvariantCulture))
                .Append(',');
            Key(json, "depth")
                .Append(field.Depth.ToString(CultureInfo.InvariantCulture))
                .Append(',');
            Key(json, "heights").Append('[');
            // Rows are the outer loop and columns the inner, so output order matches the row-major
            // index j*Width+i. With Width 3, (i 0, j 1) is index 3.
            for (int j = 0; j < field.Depth; j++)
                for (int i = 0; i < field.Width; i++)
                {
                    float height = field.Height(i, j);
                    // Only flat index 0 skips the comma.
                    if (j * field.Width + i > 0) json.Append(',');
                    // Missing ground is written as null rather than through Num, which would turn
                    // NaN into 0 and hide the gap.
                    json.Append(float.IsNaN(height) ? "null" : Num(height));
                }
            return json.Append("]}");
        }

        static StringBuilder Key(StringBuilder json, string name)
            => json.Append('"').Append(name).Append("\":");

        static StringBuilder Vec(StringBuilder json, string name, Float3 value)
            => Key(json, name).Append('[')
                .Append(Num(value.X)).Append(',')
                .Append(Num(value.Y)).Append(',')
                .Append(Num(value.Z)).Append(']');

        static string Num(float value)
        {
            // JSON has no literal for NaN or infinity, so these become 0; "R" writes a string that
            // parses back to the same float.
            if (float.IsNaN(value) || float.IsInfinity(value)) return "0";
            return value.ToString("R", CultureInfo.InvariantCulture);
        }
    }
}
