/*
 * Carries world facts and a two-way channel between a water generator and its caller. The
 * generator reads the radius, mode, run and plans, asks zone and nearby-water questions, queues
 * progress lines, and ends with one Complete or Fail. The caller drains lines through
 * TryTakeProgress and reads the outcome through TryTakeResult. All mutable state is guarded by the
 * gate lock, and a Cancel or the first Complete or Fail makes later Complete or Fail calls do
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using RiversAndLakes.Core;
using UnityEngine;

namespace RiversAndLakes.Api
{
    /// <summary>Context handed to a river/lake generator.</summary>
    public sealed class WaterGeneratorContext
    {
        private readonly System.Func<Vector2, bool> isGeneratedZone;
        private readonly WaterProximity existingWater;
        private readonly object gate = new object();
        private readonly Queue<string> progress = new Queue<string>();
        /// <summary>
        /// Volatile so the Cancelled property can be read without taking the lock and still see a
        /// Cancel made on another thread; writes happen under gate.
        /// </summary>
        private volatile bool cancelled;
        private bool finished;
        /// <summary>
        /// One entry per body: a copied spec and a complaint, with the spec null whenever a
        /// complaint exists; stays null until Complete copies without throwing.
        /// </summary>
        private List<List<(PlacementSpec, string)>> result;
        private string failure;
        private string completedSummary;
        private const int MaxProgressLines = 256;
        private const int MaxLineLength = 200;
        private const int MaxSummaryLength = 1000;

        internal WaterGeneratorContext(float worldRadius, bool newLandOnly, int run,
            System.Func<Vector2, bool> isGeneratedZone, WaterProximity existingWater,
            IReadOnlyList<RiversAndLakes.Core.PlanDocument> existingPlans)
        {
            WorldRadius = worldRadius;
            NewLandOnly = newLandOnly;
            Run = run;
            this.isGeneratedZone = isGeneratedZone;
            this.existingWater = existingWater;
            // A null plan list becomes an empty array, so readers can enumerate ExistingPlans
            // without a null check.
            ExistingPlans = existingPlans ?? Array.Empty<RiversAndLakes.Core.PlanDocument>();
        }

        internal IReadOnlyList<RiversAndLakes.Core.PlanDocument> ExistingPlans { get; }
        public float WorldRadius { get; }
        public bool NewLandOnly { get; }
        public int Run { get; }
        /// <summary>Optional completion text; read when Complete is called.</summary>
        public string Summary { get; set; }
        public bool Cancelled => cancelled;
        /// <summary>Safe: false when the zone check is missing or throws.</summary>
        public bool IsGeneratedZone(Vector2 point)
        {
            // A missing or throwing delegate reads as "not generated" instead of letting the
            // exception reach the generator.
            try { return isGeneratedZone != null && isGeneratedZone(point); }
            catch (Exception) { return false; }
        }
        public bool IsNearExistingWater(Vector2 point, float reach)
        {
            try { return existingWater != null && existingWater.Near(point.x, point.y, reach); }
            catch (Exception) { return false; }
        }
        /// <summary>Queues a status line (trimmed, at most 200 characters; the newest 256 lines are kept).</summary>
        public void Progress(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return;
            line = line.Trim();
            // Trimming runs before the cap, so a 250-character line keeps its first 200
            // non-padding characters.
            if (line.Length > MaxLineLength) line = line.Substring(0, MaxLineLength);
            lock (gate)
            {
                // Lines that arrive after Cancel are dropped, so the queue Cancel cleared stays
                // empty.
                if (cancelled) return;
                progress.Enqueue(line);
                while (progress.Count > MaxProgressLines) progress.Dequeue();
            }
        }
        /// <summary>Hands over the generated bodies, grouped; only the first Complete or Fail counts.</summary>
        public void Complete(IReadOnlyList<IReadOnlyList<BodySpec>> groups)
        {
            lock (gate)
            {
                if (cancelled || finished) return;
                // Finished is set before copying, so if copying throws, this call still counts as
                // the single outcome, recorded as a failure with result left null.
                finished = true;
                // Summary is captured at this moment; later changes to the property are not seen
                // by TryTakeResult.
                completedSummary = OneLine(Summary, MaxSummaryLength);
                try
                {
                    // Null groups give an empty list, and a null group gives an empty inner list,
                    // so group positions still match the input.
                    var copied = new List<List<(PlacementSpec, string)>>(groups != null ? groups.Count : 0);
                    if (groups != null)
                    {
                        foreach (IReadOnlyList<BodySpec> group in groups)
                        {
                            var bodies = new List<(PlacementSpec, string)>(group != null ? group.Count : 0);
                            if (group != null)
                                foreach (BodySpec body in group) bodies.Add(CopyOne(body));
                            copied.Add(bodies);
                        }
                    }
                    result = copied;
                }
                catch (Exception e) { failure = "reading the groups threw: " + e.Message; }
            }
        }
        /// <summary>Ends the run with a failure; only the first Complete or Fail counts.</summary>
        public void Fail(string reason)
        {
            lock (gate)
            {
                if (cancelled || finished) return;
                finished = true;
                failure = string.IsNullOrWhiteSpace(reason) ? "the generator failed" : reason.Trim();
            }
        }
        private static string OneLine(string text, int max)
        {
            // Runs of control characters and whitespace collapse to one space, so "a\r\n\tb"
            // becomes "a b"; text that ends up empty returns null.
            string cleaned = text == null ? string.Empty : Regex.Replace(text, @"[\p{C}\s]+", " ").Trim();
            if (cleaned.Length > max) cleaned = cleaned.Substring(0, max).TrimEnd();
            return cleaned.Length > 0 ? cleaned : null;
        }

        private static (PlacementSpec, string) CopyOne(BodySpec body)
        {
            try
            {
                PlacementSpec copy = RiversAndLakesApi.Copy(body, out string complaint);
                // When the copy produced a complaint, the spec is dropped and only the reason is
                // kept.
                return (complaint == null ? copy : null, complaint);
            }
            catch (Exception e) { return (null, "copying the body threw: " + e.Message); }
        }

        internal void Cancel() { lock (gate) { cancelled = true; progress.Clear(); } }
        internal bool TryTakeResult(out List<List<(PlacementSpec, string)>> groups, out string failure, out string summary)
        {
            // The out values are filled even when this returns false; true needs a finished,
            // uncancelled run, and nothing is cleared, so repeated calls give the same result.
            lock (gate) { groups = result; failure = this.failure; summary = completedSummary; return finished && !cancelled; }
        }
        internal bool TryTakeProgress(out string line)
        {
            // One line per call, oldest first; a caller loops until this returns false.
            lock (gate) { if (progress.Count > 0) { line = progress.Dequeue(); return true; } }
            line = null;
            return false;
        }
    }
}
