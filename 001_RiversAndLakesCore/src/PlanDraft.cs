/*
 * Builds an editable copy of a PlanDocument, copying each setting by assignment and the knot, fall
 * and carve keep-out entries into new lists that belong to the draft.
 */
using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    public sealed class PlanDraft
    {
        public PlanKind Kind { get; set; }
        /// <summary>
        /// The initializer defaults here (half width 4, automatic look, flow scale 1, shore, grass
        /// and ground options on) apply only to drafts built directly; FromDocument overwrites
        /// every one of them.
        /// </summary>
        public float HalfWidth { get; set; } = 4;
        public List<PlanKnot> Knots { get; } = new List<PlanKnot>();
        public List<int> Falls { get; } = new List<int>();
        public string Name { get; set; } = string.Empty;
        public WaterLook Look { get; set; } = WaterLook.Auto;
        public float FlowScale { get; set; } = 1;
        public FlowDirection FlowDirection { get; set; }
        public bool ShoreEnabled { get; set; } = true;
        public ShoreSettings Shore { get; set; } = ShoreSettings.Default;
        public bool HideGrass { get; set; } = true;
        public bool PaintGround { get; set; } = true;
        public Liquid Liquid { get; set; }
        public bool Fish { get; set; }
        /// <summary>Circles reserved from carving, copied like the knots.</summary>
        public List<CarveKeepOut> CarveKeepOuts { get; } = new List<CarveKeepOut>();

        /// <summary>
        /// Throws on a null document. The three lists are read-only properties, so their entries
        /// are appended rather than the lists being replaced. Adding or removing knots, falls or
        /// keep-outs on the draft therefore leaves the document's own lists unchanged.
        /// </summary>
        public static PlanDraft FromDocument(PlanDocument document)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            var draft = new PlanDraft
            {
                Kind = document.Kind,
                HalfWidth = document.HalfWidth,
                Name = document.Name,
                Look = document.Look,
                FlowScale = document.FlowScale,
                FlowDirection = document.FlowDirection,
                ShoreEnabled = document.ShoreEnabled,
                Shore = document.Shore,
                HideGrass = document.HideGrass,
                PaintGround = document.PaintGround,
                Liquid = document.Liquid,
                Fish = document.Fish
            };
            draft.Knots.AddRange(document.Knots);
            draft.Falls.AddRange(document.Falls);
            draft.CarveKeepOuts.AddRange(document.CarveKeepOuts);
            return draft;
        }
    }
}
