/*
 * Draws plan mode for committed plans, for parked workspace drafts and for the draft being edited,
 * as world-space meshes and screen-space labels and link glyphs. Tick drives everything: it
 * compares stored versions, revisions and object references with what it last built. When
 * something moved, it refreshes the body list, the draft body and the parked bodies, then rebuilds
 * the committed layer, the draft layer, the links and the label specs, and then animates.
 * PlaceLabels runs separately from Canvas.willRenderCanvases to project the labels, and PickLink
 * reads the screen points it stores. All state is static; Enter must come before Tick, and Exit
 * destroys what was created and resets the caches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Jotunn.Managers;
using RiversAndLakes.Core;
using RiversAndLakes.Gameplay;
using UnityEngine;
using UnityEngine.UI;

namespace RiversAndLakes.PlanMode
{
    // In-world rendering for plan mode. Two layers are shown at once: the *schematic* (soft
    // navigation chevrons, banks, fall hatch, tags, link glyphs - see PlanSchematic for why it
    // isn't a drawing of the water) and, toggleable, the *final geometry*.
    //
    // Everything is rebuilt wholesale, and only when something changed: the document, the
    // draft revision, the workspace, the camera having moved (culling), the flow solve or the
    // mode. The per-frame work is the chevron travel, the connection marker's pulse, and nothing else.
    internal static class PlanOverlay
    {
        /// <summary>
        /// In Final mode the committed layer and every label are left empty, and the draft keeps
        /// only its bank outline. Schematic is the mode passed as true to
        /// PlanVolumeManager.SetPlanModeDebugSurfaces.
        /// </summary>
        public enum OverlayMode { Both, Schematic, Final }

        // Held off the finished surface so this reads as a plan overlaid on the world rather than
        // the draft itself.
        private const float Lift = 0.08f;
        // Alpha of the other plans while one is selected.
        private const float DimAlpha = 0.45f;

        // Labels farther than this from the camera are hidden.
        private const float LabelDistance = 250f;
        // Plans whose bounds lie farther than this from the camera are not drawn.
        private const float CullRadius = 800f;
        // The camera has to travel this far before the plans are culled again.
        private const float RecullDistance = 100f;
        // A link glyph must be within this many screen pixels of the cursor to be picked.
        private const float LinePickPixels = 16f;
        /// <summary>
        /// Bank line widths in world units, passed as the full width to AddLine and AddDashed; the
        /// draft being edited uses the wider one.
        /// </summary>
        private const float BankWidth = 0.3f;
        private const float SelectedWidth = 0.45f;

        // Fall diagonal-hatch period, world metres.
        private const float HatchPeriod = 1.2f;

        /// <summary>
        /// Slot in s_icons after the link-kind glyphs, used for the refusal marker.
        /// </summary>
        private const int WarningIcon = 4;
        /// <summary>
        /// World size used both as the width of the fall outline segments and as the half-size of
        /// the landing crosses.
        /// </summary>
        private const float FootprintMark = 0.3f;
        /// <summary>
        /// Icons are 48 pixels square. IconPixel is 2/48, the width of one pixel in the icon's
        /// -1..1 space, so pixel 0 maps to u = -0.979 and pixel 47 to u = 0.979. StrokeHalf is a
        /// stroke's half-thickness in that space, about 1.9 pixels.
        /// </summary>
        private const int IconSize = 48;
        private const float IconPixel = 0.041666668f;
        private const float StrokeHalf = 0.08f;

        /// <summary>
        /// Overlay palette. WithAlpha replaces the alpha of these colours when a plan is drawn
        /// dimmed.
        /// </summary>
        private static readonly Color32 RiverColor = new Color32(108, 188, 255, 255);
        private static readonly Color32 LakeColor = new Color32(63, 202, 180, 255);
        private static readonly Color32 FallColor = new Color32(255, 143, 58, 255);
        private static readonly Color32 LinkColor = new Color32(243, 230, 200, 255);
        private static readonly Color32 GoldColor = new Color32(255, 210, 74, 255);
        private static readonly Color32 WarningColor = new Color32(255, 74, 74, 255);
        private static readonly Color32 InkColor = new Color32(36, 44, 54, 255);
        private static readonly Color32 StillColor = new Color32(154, 164, 174, 255);

        /// <summary>
        /// Set by Enter and cleared by Exit; Tick and PlaceLabels return at once while it is false.
        /// </summary>
        private static bool s_active;

        // ----- Derived-geometry cache -------------------------------------------------------

        private static int s_bodyVersion = -1;
        /// <summary>
        /// Per plan id, the document, derivation and schematic last built. RebuildBodies reuses a
        /// schematic when the derivation reference and the document content are both unchanged. The
        /// dictionary is replaced on each body rebuild, which drops plans that are gone or out of
        /// range. s_bodyVersion starts at -1 so the first Tick always rebuilds.
        /// </summary>
        private static Dictionary<Guid, (PlanDocument, PlanVolumes.Derivation, PlanSchematic.Body)> s_schematics = new Dictionary<Guid, (PlanDocument, PlanVolumes.Derivation, PlanSchematic.Body)>();
        /// <summary>
        /// s_bodies and s_documents are filled in the same order, one entry per plan that
        /// RebuildBodies keeps; PlanSchematic.Links reads the documents together with s_bodyById.
        /// </summary>
        private static readonly List<PlanSchematic.Body> s_bodies = new List<PlanSchematic.Body>();
        private static readonly List<PlanDocument> s_documents = new List<PlanDocument>();
        /// <summary>
        /// Plan id to schematic; RebuildLinks swaps draft and parked bodies into it for the length
        /// of one link derivation.
        /// </summary>
        private static Dictionary<Guid, PlanSchematic.Body> s_bodyById = new Dictionary<Guid, PlanSchematic.Body>();
        private static List<PlanSchematic.Link> s_links = new List<PlanSchematic.Link>();
        /// <summary>
        /// The draft reference and revision that the cached s_draftBody was built from; a revision
        /// of -1 means no draft.
        /// </summary>
        private static SplineDraft s_draftRef;
        private static int s_draftRevision = -1;
        private static PlanSchematic.Body s_draftBody;
        /// <summary>
        /// Workspace.Version and the BodyFlows snapshot at the last committed build. The snapshot
        /// is compared by reference, so any new solve object triggers a rebuild.
        /// </summary>
        private static int s_builtWorkspace = -1;
        private static WaterBodySet s_builtSolve;

        // ----- Parked inspections ---------------------------

        private sealed class Parked
        {
            /// <summary>
            /// The workspace entry this slot shows; null for slots past s_parkedCount.
            /// </summary>
            public BodyEntry Entry;
            // The Draft revision the body was built from: the schematic is rebuilt only when
            // a load or an edit moved it.
            public int Revision;
            /// <summary>
            /// Schematic built from the entry's draft, or null when the preview is missing or
            /// failed to build.
            /// </summary>
            public PlanSchematic.Body Body;
        }

        /// <summary>
        /// Pool of parked slots. Only the first s_parkedCount are live, and slots are reused rather
        /// than freed so their bodies survive a reordering.
        /// </summary>
        private static readonly List<Parked> s_parked = new List<Parked>();
        private static int s_parkedCount;
        /// <summary>
        /// Scratch list that Workspace.Entries refills on every SyncParked.
        /// </summary>
        private static readonly List<BodyEntry> s_open = new List<BodyEntry>();
        /// <summary>
        /// Originals displaced by SwapBody, restored in RebuildLinks' finally block.
        /// </summary>
        private static readonly List<KeyValuePair<Guid, PlanSchematic.Body>> s_swapped = new List<KeyValuePair<Guid, PlanSchematic.Body>>();

        // ----- Change detection --------------------------------------------------------

        private static OverlayMode s_builtMode;
        /// <summary>
        /// Set by Enter and whenever fall footprints change, so the next Tick rebuilds the
        /// committed layer.
        /// </summary>
        private static bool s_forceRebuild = true;

        // ----- World objects -------------------------------------------------------------

        private static GameObject s_root;
        /// <summary>
        /// These materials are shared by both layers, so one colour change in Animate affects
        /// committed and draft chevrons alike.
        /// </summary>
        private static Material s_lineMaterial;
        private static Material s_hatchMaterial;
        /// <summary>
        /// One material per chevron phase group; AddBody spreads chevrons over them by Order % 3.
        /// </summary>
        private static readonly Material[] s_chevronMaterials = new Material[3];
        private static Texture2D s_hatchTexture;
        /// <summary>
        /// Each layer owns its meshes, so the committed layer can be kept while only the draft
        /// layer is repainted.
        /// </summary>
        private static Layer s_committedLayer;
        private static Layer s_draftLayer;

        /// <summary>
        /// Mesh filters for one layer: lines (banks and outlines), fall hatch bands and three
        /// chevron groups.
        /// </summary>
        private sealed class Layer
        {
            public MeshFilter Lines, Hatch;
            public readonly MeshFilter[] Chevrons = new MeshFilter[3];
        }

        // The plan being edited, which is skipped in the committed layer.
        private static Guid? s_builtSkip;
        /// <summary>
        /// Whether a draft was selected at the last build; this decides whether every other plan is
        /// dimmed.
        /// </summary>
        private static bool s_builtSelection;

        // The cull centre, moved with every body rebuild.
        private static Vector3 s_cullCentre;

        // ----- Labels --------------------------------------------------------------------

        private static GameObject s_uiRoot;
        /// <summary>
        /// Pool of label objects, grown to the largest spec count and never shrunk while active;
        /// the first s_labelCount hold current specs.
        /// </summary>
        private static Font s_font;
        private static readonly List<Label> s_labels = new List<Label>();
        /// <summary>
        /// Specs collected by RebuildLabels, index-aligned with s_labels.
        /// </summary>
        private static readonly List<LabelSpec> s_specs = new List<LabelSpec>();
        private static int s_labelCount;
        /// <summary>
        /// Camera found lazily by PlaceLabels and then reused by CameraPosition.
        /// </summary>
        private static Camera s_camera;
        /// <summary>
        /// Indexed by the link kind cast to int, plus the WarningIcon slot.
        /// </summary>
        private static readonly Sprite[] s_icons = new Sprite[5];
        /// <summary>
        /// Textures behind the icon sprites, kept so that Exit can destroy them.
        /// </summary>
        private static readonly List<Texture2D> s_iconTextures = new List<Texture2D>();
        /// <summary>
        /// Index of the label that Animate pulses, or -1 for none.
        /// </summary>
        private static int s_pendingLabel = -1;

        /// <summary>
        /// One pooled screen label, showing either its text or its icon image.
        /// </summary>
        private sealed class Label
        {
            public GameObject Go;
            public RectTransform Rect;
            public Text Text;
            public Image Image;
            public LabelSpec Spec;
            /// <summary>
            /// Mirrors the GameObject's active state, so SetVisible calls SetActive only on a
            /// change; PickLink ignores labels that are not visible.
            /// </summary>
            public bool Visible;
            /// <summary>
            /// Last projected screen position, offset included; PlaceLabels writes it and PickLink
            /// reads it.
            /// </summary>
            public Vector2 Screen;
        }

        /// <summary>
        /// What one label shows. Icon -1 means text, and any other value indexes s_icons. Offset is
        /// in canvas pixels and is scaled at placement. HasLink marks a link glyph that PickLink
        /// can return.
        /// </summary>
        private struct LabelSpec
        {
            public Vector3 World;
            public Vector2 Offset;
            public string Text;
            public int Icon;
            public Color32 Color;
            public bool Pulse;
            public bool HasLink;
            public PlanSchematic.Link Link;
        }

        // Builders and geometry staging, cleared per build.

        private static readonly MeshBuilder s_lines = new MeshBuilder();
        /// <summary>
        /// One builder per mesh kind, shared by both layers: BeginLayer clears them and EndLayer
        /// copies them into one layer's meshes.
        /// </summary>
        private static readonly MeshBuilder s_hatch = new MeshBuilder();
        private static readonly MeshBuilder[] s_chevrons = { new MeshBuilder(), new MeshBuilder(), new MeshBuilder() };

        // The two layers' toggles cycle through both, schematic only and final only.
        public static OverlayMode Mode { get; private set; } = OverlayMode.Both;

        /// <summary>
        /// A second call while active is ignored. Forcing a rebuild and resetting the body version
        /// make the first Tick rebuild everything.
        /// </summary>
        public static void Enter()
        {
            if (s_active) return;
            s_active = true;
            s_forceRebuild = true;
            s_bodyVersion = -1;
            PlanVolumeManager.SetPlanModeDebugSurfaces(Mode == OverlayMode.Schematic);
            // Labels are placed just before the canvases render.
            Canvas.willRenderCanvases += PlaceLabels;
        }

        /// <summary>
        /// Undoes Enter completely: it unsubscribes PlaceLabels, destroys meshes, materials,
        /// textures, sprites and both roots, and empties every cache. Meshes are destroyed
        /// explicitly because they are assets assigned through sharedMesh, and destroying their
        /// GameObjects does not free them.
        /// </summary>
        public static void Exit()
        {
            if (!s_active) return;
            s_active = false;

            Canvas.willRenderCanvases -= PlaceLabels;

            if (s_committedLayer != null) DestroyLayerMeshes(s_committedLayer);
            if (s_draftLayer != null) DestroyLayerMeshes(s_draftLayer);
            s_committedLayer = null;
            s_draftLayer = null;
            if (s_root != null) UnityEngine.Object.Destroy(s_root);
            s_root = null;

            DestroyObject(ref s_lineMaterial);
            DestroyObject(ref s_hatchMaterial);
            DestroyObject(ref s_hatchTexture);
            for (int i = 0; i < s_chevronMaterials.Length; i++) DestroyObject(ref s_chevronMaterials[i]);

            if (s_uiRoot != null) UnityEngine.Object.Destroy(s_uiRoot);
            s_uiRoot = null;
            s_labels.Clear();
            s_specs.Clear();
            s_labelCount = 0;
            s_pendingLabel = -1;
            for (int i = 0; i < s_icons.Length; i++) DestroyObject(ref s_icons[i]);
            foreach (var t in s_iconTextures) UnityEngine.Object.Destroy(t);
            s_iconTextures.Clear();
            s_font = null;
            s_camera = null;

            s_bodies.Clear();
            // TrimExcess releases the list capacity that grew while plan mode ran.
            s_bodies.TrimExcess();
            // Replaced rather than cleared, which drops the dictionary's grown capacity.
            s_schematics = new Dictionary<Guid, (PlanDocument, PlanVolumes.Derivation, PlanSchematic.Body)>();
            s_documents.Clear();
            s_documents.TrimExcess();
            s_bodyById = new Dictionary<Guid, PlanSchematic.Body>();
            s_links = new List<PlanSchematic.Link>();
            FallFootprints.Clear();
            s_labels.TrimExcess();
            s_specs.TrimExcess();
            s_lines.Release();
            s_hatch.Release();
            foreach (var b in s_chevrons) b.Release();

            s_bodyVersion = -1;
            s_draftRef = null;
            s_draftRevision = -1;
            s_draftBody = null;
            s_parked.Clear();
            s_parkedCount = 0;
            s_open.Clear();
            s_builtWorkspace = -1;
        }

        // ----- Modes -------------------------------------------------------

        public static void CycleMode()
        {
            // Cycles Both to Schematic to Final and back to Both.
            SetMode(Mode == OverlayMode.Both ? OverlayMode.Schematic
                : Mode == OverlayMode.Schematic ? OverlayMode.Final
                : OverlayMode.Both);
        }

        public static void SetMode(OverlayMode mode)
        {
            Mode = mode;
            // Debug surfaces follow the mode only while active; otherwise Enter applies the
            // current mode.
            if (s_active) PlanVolumeManager.SetPlanModeDebugSurfaces(Mode == OverlayMode.Schematic);
        }

        /// <summary>The link whose glyph is nearest the cursor, within LinePickPixels.</summary>
        public static PlanSchematic.Link? PickLink(Vector2 screen)
        {
            // Starting the best distance at LinePickPixels rejects anything farther than 16
            // pixels. An equal distance replaces the current best, so on a tie the later label
            // wins. Positions come from the last PlaceLabels pass.
            PlanSchematic.Link? best = null;
            float bestDistance = LinePickPixels;
            for (int i = 0; i < s_labelCount; i++)
            {
                var label = s_labels[i];
                if (!label.Visible || !label.Spec.HasLink) continue;
                float d = Vector2.Distance(label.Screen, screen);
                if (d > bestDistance) continue;
                bestDistance = d;
                best = label.Spec.Link;
            }
            return best;
        }

        // ----- Tick ----------------------------------------------------------------------

        /// <summary>Rebuild whatever changed, then animate.</summary>
        public static void Tick()
        {
            if (!s_active) return;

            // Footprints are advanced first so that a changed footprint can force this same
            // frame's rebuild.
            FallFootprints.Tick();
            if (FallFootprints.ConsumeChanged()) s_forceRebuild = true;
            var draftBody = SelectedBody.Draft;
            Guid? skip;
            // The plan open in an edit session is left out of the committed layer because the
            // draft layer already shows it.
            if (EditSession.Active && EditSession.TargetSnapshot != null)
                skip = EditSession.TargetSnapshot.PlanId;
            else
                skip = (Guid?)null;
            bool selection = draftBody != null;

            var now = CameraPosition();
            float dx = now.x - s_cullCentre.x, dz = now.z - s_cullCentre.z;
            // Bodies are rebuilt when the surface set's version moves or the camera has travelled
            // more than RecullDistance horizontally from the last cull centre. Example: centre (0,
            // 0) and camera at (80, 70) give 6400 + 4900 = 11300 > 10000, so the plans are culled
            // again.
            bool bodiesChanged = PlanSurfaces.Instance.Version != s_bodyVersion || dx * dx + dz * dz > RecullDistance * RecullDistance;
            if (bodiesChanged)
                RebuildBodies(now);

            // A different draft object, or a new revision of the same one, rebuilds the draft
            // schematic.
            bool draftChanged = !ReferenceEquals(draftBody, s_draftRef) || (draftBody != null && draftBody.Revision != s_draftRevision);
            if (draftChanged)
            {
                s_draftRef = draftBody;
                s_draftRevision = draftBody != null ? draftBody.Revision : -1;
                s_draftBody = BuildDraftBody(draftBody);
            }

            // Runs every tick; it returns true only when the set of parked entries or one of their
            // revisions changed.
            bool parkedChanged = SyncParked();

            var mode = Mode;
            bool modeChanged = mode != s_builtMode;
            bool solveChanged = !ReferenceEquals(BodyFlows.Snapshot, s_builtSolve);
            // Any of these invalidates the committed layer; a draft change on its own does not.
            bool committedChanged = s_forceRebuild || bodiesChanged || modeChanged || parkedChanged || solveChanged || Workspace.Version != s_builtWorkspace || !Nullable.Equals(skip, s_builtSkip) || (selection != s_builtSelection);

            if (committedChanged || draftChanged)
            {
                // World objects are created lazily on the first rebuild after Enter.
                EnsureWorldObjects();
                s_builtSkip = skip;
                s_builtSelection = selection;
                s_builtWorkspace = Workspace.Version;
                s_builtMode = Mode;
                s_forceRebuild = false;
                if (committedChanged)
                {
                    // Draft-only invalidations reuse the committed meshes and paint only the preview.
                    s_builtSolve = BodyFlows.Snapshot;
                    BuildCommittedLayer(skip, selection);
                }
                BuildDraftLayer();
                // Links read the draft body only while a plan is being edited, that is, while skip
                // is set. A draft-only change without a skip keeps the old links.
                if (committedChanged || skip.HasValue)
                    RebuildLinks(skip);
                // Labels are rebuilt on every rebuild, after the links they display.
                RebuildLabels(draftBody, skip, selection);
            }

            // Runs every active frame, even when nothing was rebuilt.
            Animate();
        }

        private static Vector3 CameraPosition()
        {
            // Prefers the camera cached by PlaceLabels, then the game camera, then Camera.main;
            // with none of them the origin is used.
            var cam = s_camera != null ? s_camera : GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
            return cam != null ? cam.transform.position : Vector3.zero;
        }

        // ----- Overlay data --------------------------------------------------------------

        private static void RebuildBodies(Vector3 eye)
        {
            // The eye passed in becomes the new cull centre that Tick measures camera travel
            // against.
            s_bodyVersion = PlanSurfaces.Instance.Version;
            s_cullCentre = eye;

            s_bodies.Clear();
            s_documents.Clear();
            s_bodyById.Clear();
            float ocean = PlanSurfaces.OceanLevel;
            // The previous cache is used only for lookups during this pass; any plan not reached
            // below is dropped.
            var oldSchematics = s_schematics;
            s_schematics = new Dictionary<Guid, (PlanDocument, PlanVolumes.Derivation, PlanSchematic.Body)>();
            foreach (var document in PlanSurfaces.Instance.Documents)
            {
                var entry = PlanSurfaces.Instance.EntryOf(document.PlanId);
                // Plans beyond CullRadius are skipped entirely: they get no schematic, no links
                // and no labels.
                if (!Near(document, entry, eye)) continue;
                var derivation = entry != null ? entry.Derivation : null;
                PlanSchematic.Body body = null;
                // A cached schematic is reused only when the derivation is the same object and the
                // document content matches.
                if (oldSchematics.TryGetValue(document.PlanId, out var cached)
                    && ReferenceEquals(cached.Item2, derivation) && cached.Item1.SameContent(document))
                {
                    body = cached.Item3;
                }
                else try
                {
                    // A plan whose build throws is logged and left out, so one failing plan does
                    // not stop the others.
                    body = PlanSchematic.Build(document, derivation, ocean);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("[RiversAndLakes] schematic failed for plan " + document.PlanId.ToString("N", CultureInfo.InvariantCulture) + ": " + e.Message);
                }
                if (body == null) continue;
                s_schematics[document.PlanId] = (document, derivation, body);
                s_bodies.Add(body);
                s_documents.Add(document);
                s_bodyById[document.PlanId] = body;
            }
        }

        private static bool Near(PlanDocument document, PlanSurfaces.Entry entry, Vector3 eye)
        {
            // Box distance, not centre distance: a wide river's centre can be out of range while
            // its bank is right at your feet.
            float x0, z0, x1, z1;
            // Entry bounds are used when present. An infinite MinX means the entry has none, so
            // the box is built from the knots.
            if (entry != null && !float.IsInfinity(entry.MinX))
            {
                x0 = entry.MinX; z0 = entry.MinZ; x1 = entry.MaxX; z1 = entry.MaxZ;
            }
            else
            {
                float stroke = RiverShape.DrawnHalfWidth(document.HalfWidth);
                x0 = z0 = float.PositiveInfinity;
                x1 = z1 = float.NegativeInfinity;
                foreach (var k in document.Knots)
                {
                    // The knot box is widened by the larger of the drawn half-width and any knot's
                    // own width.
                    stroke = Mathf.Max(stroke, k.Width ?? 0f);
                    x0 = Mathf.Min(x0, k.Pos.X); z0 = Mathf.Min(z0, k.Pos.Z);
                    x1 = Mathf.Max(x1, k.Pos.X); z1 = Mathf.Max(z1, k.Pos.Z);
                }
                x0 -= stroke; z0 -= stroke; x1 += stroke; z1 += stroke;
            }
            // Per-axis distance from the eye to the box, zero inside it. Example: for a box
            // spanning x 0..100, an eye at x 150 gives px 50 and an eye at x 40 gives 0.
            float px = Mathf.Max(0f, Mathf.Max(x0 - eye.x, eye.x - x1));
            float pz = Mathf.Max(0f, Mathf.Max(z0 - eye.z, eye.z - z1));
            return px * px + pz * pz <= CullRadius * CullRadius;
        }

        /// <summary>Build one schematic per open workspace entry other than the selected one.
        /// Returns whether anything changed, so Tick rebuilds only then.</summary>
        private static bool SyncParked()
        {
            Workspace.Entries(s_open);
            var selected = Workspace.Selected;
            bool changed = false;
            int n = 0;
            foreach (var entry in s_open)
            {
                // The selected entry is drawn as the draft, not as a parked body.
                if (ReferenceEquals(entry, selected)) continue;
                while (n >= s_parked.Count) s_parked.Add(new Parked());
                if (!ReferenceEquals(s_parked[n].Entry, entry))
                {
                    // When this slot holds another entry, a later live slot that holds this entry
                    // is swapped in, so its built body is kept rather than rebuilt.
                    for (int j = n + 1; j < s_parkedCount; j++)
                        if (ReferenceEquals(s_parked[j].Entry, entry))
                        {
                            var swap = s_parked[n]; s_parked[n] = s_parked[j]; s_parked[j] = swap;
                            changed = true;
                            break;
                        }
                }
                var parked = s_parked[n++];
                // A slot is rebuilt when it holds a different entry or the entry's draft revision
                // has moved.
                if (!ReferenceEquals(parked.Entry, entry) || parked.Revision != entry.Draft.Revision)
                {
                    parked.Entry = entry;
                    parked.Revision = entry.Draft.Revision;
                    parked.Body = BuildDraftBody(entry.Draft);
                    changed = true;
                }
            }
            // Slots past the new count are cleared so they keep no stale entries or bodies; a
            // change in count on its own also counts as a change.
            for (int j = n; j < s_parkedCount; j++) { s_parked[j].Entry = null; s_parked[j].Body = null; }
            changed |= n != s_parkedCount;
            s_parkedCount = n;
            return changed;
        }

        /// <summary>The plan being edited is not committed, so its schematic is built here rather
        /// than read from the committed set. Rebuilt only when the draft's revision moves.</summary>
        private static PlanSchematic.Body BuildDraftBody(SplineDraft draft)
        {
            // No draft, or no preview document, yields no body.
            if (draft == null || draft.PreviewDocument == null) return null;
            try
            {
                return PlanSchematic.Build(draft.PreviewDocument, draft.PreviewDerivation, PlanModeSession.OceanLevel);
            }
            catch (Exception)
            {
                return null; // The panel already says why it is invalid.
            }
        }

        /// <summary>Relationships need every body's bank geometry, so this runs after RebuildBodies.
        /// The edited and parked bodies are swapped in for their committed schematics while the
        /// links are derived, then the originals are restored.</summary>
        private static void RebuildLinks(Guid? skip)
        {
            s_swapped.Clear();
            // The edited draft stands in for the committed schematic of the plan being edited.
            if (skip.HasValue) SwapBody(skip.Value, s_draftBody);
            for (int i = 0; i < s_parkedCount; i++)
            {
                // New entries have no committed schematic to replace.
                if (s_parked[i].Entry.IsNew) continue;
                SwapBody(s_parked[i].Entry.PlanId, s_parked[i].Body);
            }
            try
            {
                // Links are derived over the committed documents, with the edited and parked
                // bodies standing in for their plans.
                s_links = PlanSchematic.Links(s_documents, s_bodyById);
            }
            catch (Exception e)
            {
                // A join that cannot be derived is missing, not wrong.
                s_links = new List<PlanSchematic.Link>();
                Plugin.Log.LogWarning("[RiversAndLakes] schematic links failed: " + e.Message);
            }
            finally
            {
                // Restored even when derivation throws, so the committed cache never keeps a draft
                // body.
                foreach (var kv in s_swapped) s_bodyById[kv.Key] = kv.Value;
                s_swapped.Clear();
            }
        }

        private static void SwapBody(Guid planId, PlanSchematic.Body edited)
        {
            // Nothing is swapped when there is no edited body or the plan is not among the culled
            // committed bodies.
            if (edited != null && s_bodyById.TryGetValue(planId, out var original))
            {
                // Restored once the links are derived.
                s_swapped.Add(new KeyValuePair<Guid, PlanSchematic.Body>(planId, original));
                s_bodyById[planId] = edited;
            }
        }

        // ----- Animation -----------------------------------------------------------------

        /// <summary>Per frame: chevron travel phase and the connection marker's pulse.
        /// All derived from unscaledTime, so the overlay stays alive while paused.</summary>
        private static void Animate()
        {
            float t = Time.unscaledTime;
            float travel = t * 0.8f;
            for (int i = 0; i < s_chevronMaterials.Length; i++)
            {
                if (s_chevronMaterials[i] == null) continue;
                // The three chevron groups brighten in turn, each a third of a cycle behind the
                // one before. At 0.8 cycles per second the period is 1.25 s. Example at t = 0:
                // group 0 has phase 1 and alpha 1.0; group 1 has cos(-2π/3) = -0.5, phase 0.25 and
                // alpha 0.475.
                float phase = 0.5f + 0.5f * Mathf.Cos(2f * Mathf.PI * (travel - i / 3f));
                s_chevronMaterials[i].color = new Color(1f, 1f, 1f, 0.3f + 0.7f * phase);
            }

            if (s_pendingLabel >= 0 && s_pendingLabel < s_labelCount)
            {
                var label = s_labels[s_pendingLabel];
                if (label.Image != null)
                {
                    // Alpha swings between 0.35 and 1 at 6 radians per second, about one cycle per
                    // second, and the scale follows it from 0.9875 to 1.15.
                    float phase = 0.35f + 0.65f * (0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 6f));
                    label.Image.color = new Color(1f, 1f, 1f, phase);
                    label.Rect.localScale = Vector3.one * (0.9f + 0.25f * phase);
                }
            }
        }

        // ----- World objects ---------------------------------------------------------

        private static void EnsureWorldObjects()
        {
            // Created once after each Enter; Exit destroys the root and clears the reference.
            if (s_root != null) return;

            s_root = new GameObject("RiversAndLakes_PlanOverlay");
            // Kept across scene loads; only Exit destroys it.
            UnityEngine.Object.DontDestroyOnLoad(s_root);

            s_lineMaterial = OverlayMaterial(null);
            s_hatchTexture = HatchTexture();
            s_hatchMaterial = OverlayMaterial(s_hatchTexture);
            for (int i = 0; i < s_chevronMaterials.Length; i++) s_chevronMaterials[i] = OverlayMaterial(null);

            s_committedLayer = CreateLayer("Committed");
            s_draftLayer = CreateLayer("Draft");
        }

        private static Material OverlayMaterial(Texture2D texture)
        {
            // The white base colour leaves the tint neutral; Animate later rewrites the chevron
            // materials' colour.
            var material = PreviewRenderer.UnlitMaterial(Color.white);
            if (texture != null) material.mainTexture = texture;
            // Over the terrain, the sea and the placed pieces.
            material.renderQueue = 3100;
            return material;
        }

        /// <summary>
        /// Both layers get the same shared materials; only their meshes differ.
        /// </summary>
        private static Layer CreateLayer(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(s_root.transform, false);
            var layer = new Layer
            {
                Lines = CreateMeshObject(go, "Lines", s_lineMaterial),
                Hatch = CreateMeshObject(go, "FallBands", s_hatchMaterial)
            };
            for (int i = 0; i < 3; i++)
                layer.Chevrons[i] = CreateMeshObject(go, "Chevrons" + i, s_chevronMaterials[i]);
            return layer;
        }

        /// <summary>
        /// Shadows are off both ways, so the overlay neither casts nor receives them.
        /// </summary>
        private static MeshFilter CreateMeshObject(GameObject parent, string name, Material material)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            var filter = go.AddComponent<MeshFilter>();
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return filter;
        }

        private static void DestroyLayerMeshes(Layer layer)
        {
            DestroyMesh(layer.Lines);
            DestroyMesh(layer.Hatch);
            foreach (var filter in layer.Chevrons) DestroyMesh(filter);
        }

        private static void DestroyMesh(MeshFilter filter)
        {
            if (filter != null && filter.sharedMesh != null)
            {
                UnityEngine.Object.Destroy(filter.sharedMesh);
                filter.sharedMesh = null;
            }
        }

        /// <summary>
        /// Destroys the object if it is still alive, then clears the field in every case.
        /// </summary>
        private static void DestroyObject<T>(ref T obj) where T : UnityEngine.Object
        {
            if (obj != null) UnityEngine.Object.Destroy(obj);
            obj = null;
        }

        private static void BuildCommittedLayer(Guid? skip, bool selection)
        {
            BeginLayer();

            // In Final mode nothing is added, so EndLayer deactivates every committed mesh.
            if (Mode != OverlayMode.Final)
            {
                // While a draft is selected the dimmed alpha is (byte)(0.45 × 255) = 114.
                byte alpha = selection ? (byte)(DimAlpha * 255f) : (byte)255;
                foreach (var body in s_bodies)
                    if ((!skip.HasValue || body.PlanId != skip.Value) && !Workspace.Suppresses(body.PlanId))
                        AddBody(body, alpha, false, false, SolveOf(body));
                // Parked inspections are drawn without a flow solve.
                for (int i = 0; i < s_parkedCount; i++)
                    if (s_parked[i].Body != null)
                        AddBody(s_parked[i].Body, alpha, false, false, null, true);
            }

            EndLayer(s_committedLayer);
        }

        private static void BuildDraftLayer()
        {
            BeginLayer();

            // The draft is drawn at full alpha, in gold and with the wider line; in Final mode
            // only its banks are drawn.
            if (s_draftBody != null)
                AddBody(s_draftBody, 255, true, Mode == OverlayMode.Final, null, true);

            EndLayer(s_draftLayer);
        }

        private static void BeginLayer()
        {
            s_lines.Clear();
            s_hatch.Clear();
            foreach (var b in s_chevrons) b.Clear();
        }

        /// <summary>
        /// Apply deactivates any mesh whose builder ended empty.
        /// </summary>
        private static void EndLayer(Layer layer)
        {
            s_lines.Apply(layer.Lines);
            s_hatch.Apply(layer.Hatch);
            for (int i = 0; i < 3; i++) s_chevrons[i].Apply(layer.Chevrons[i]);
        }

        /// <summary>The flow result for this body, or null when it is stale, missing, or sampled on a
        /// different centerline. Null means Against is unknown, and the calm chevron is the right
        /// rendering for unknown.</summary>
        private static WaterBodyFlow SolveOf(PlanSchematic.Body body)
        {
            // The solve must be fresh, and its along-centerline samples must match this body's
            // centerline count so that chevron sample indices line up.
            if (s_builtSolve == null || s_builtSolve.IsStale(body.PlanId)) return null;
            var shared = s_builtSolve.ForPlan(body.PlanId);
            float[] d;
            if (shared == null || (d = shared.AlongOf(body.PlanId)) == null || d.Length != body.Centerline.Count) return null;
            return shared;
        }

        private static void AddBody(PlanSchematic.Body body, byte alpha, bool selected, bool outlineOnly, WaterBodyFlow solved = null, bool draft = false)
        {
            float lineWidth = selected ? SelectedWidth : BankWidth;

            // Still water is dashed so the plan's own water never reads as live flow. The selected
            // plan is drawn in gold.
            if (body.Kind == PlanKind.Lake)
                s_lines.AddDashed(body.Shore, true, lineWidth, 2f, 1.2f, WithAlpha(selected ? GoldColor : LakeColor, alpha));
            else
            {
                // Rivers draw both banks as solid lines, closed when the body is closed.
                Color32 bank = WithAlpha(selected ? GoldColor : RiverColor, alpha);
                s_lines.AddLine(body.LeftBank, body.Closed, lineWidth, bank);
                s_lines.AddLine(body.RightBank, body.Closed, lineWidth, bank);
            }

            if (outlineOnly) return; // the reference mode keeps only the outline

            Color32 live = WithAlpha(RiverColor, alpha);
            Color32 still = WithAlpha(StillColor, alpha);
            Color32 warning = WithAlpha(WarningColor, alpha);
            foreach (var c in body.Chevrons)
            {
                // A chevron is coloured as pooling only when the solve says the flow runs against
                // it at its sample.
                bool pooling = solved != null && solved.Against(body.PlanId, c.Sample);
                Color32 colour = pooling ? warning : c.Still ? still : live;
                // Order % 3 assigns each chevron to one of the three animated groups.
                s_chevrons[c.Order % 3].AddChevron(c, colour);
            }

            Color32 fallColor = WithAlpha(FallColor, alpha);
            for (int f = 0; f < body.Falls.Count; f++)
            {
                var band = body.Falls[f];
                // The outline is lifted along the band's own normal, so it stays over the hatch.
                s_hatch.AddBand(band, WithAlpha(new Color32(255, 255, 255, 255), alpha), HatchPeriod, out var normal);
                // The hatch is lifted by Lift (0.08) along the normal, so this outline at about
                // 0.1 sits roughly 0.02 above it.
                Vector3 fallLift = normal * 0.099999994f;
                s_lines.AddSegment(V(band.LipLeft) + fallLift, V(band.LipRight) + fallLift, FootprintMark, fallColor, normal);
                s_lines.AddSegment(V(band.FootLeft) + fallLift, V(band.FootRight) + fallLift, FootprintMark, fallColor, normal);
                s_lines.AddSegment(V(band.LipLeft) + fallLift, V(band.FootLeft) + fallLift, FootprintMark, fallColor, normal);
                s_lines.AddSegment(V(band.LipRight) + fallLift, V(band.FootRight) + fallLift, FootprintMark, fallColor, normal);
                // Landing crosses are drawn only for bands that have an emitter and a footprint
                // found for this plan, draft flag and fall index.
                var footprint = band.Emitter != null
                    ? FallFootprints.Get(body.PlanId, draft, f, band.Emitter, body.Liquid) : null;
                if (footprint != null)
                    foreach (var land in footprint.Landed)
                        AddCross(V(land), FootprintMark, fallColor);
            }
        }

        /// <summary>Where the water lands: a flat cross centred on the landing point.</summary>
        private static void AddCross(Vector3 centre, float half, Color32 color)
        {
            // Lifted 0.11 straight up, above the lines' Lift of 0.08. Example: a half of 0.3 gives
            // two 0.12-wide diagonals around the centre, from (-0.3, -0.3) to (0.3, 0.3) and from
            // (-0.3, 0.3) to (0.3, -0.3).
            Vector3 c = centre + Vector3.up * 0.11f;
            s_lines.AddSegment(c + new Vector3(-half, 0f, -half), c + new Vector3(half, 0f, half), 0.12f, color, Vector3.up);
            s_lines.AddSegment(c + new Vector3(-half, 0f, half), c + new Vector3(half, 0f, -half), 0.12f, color, Vector3.up);
        }

        private static Color32 WithAlpha(Color32 color, byte alpha)
        {
            return new Color32(color.r, color.g, color.b, alpha);
        }

        private static Vector3 V(Float3 p) { return new Vector3(p.X, p.Y, p.Z); }

        /// <summary>A 32px tileable diagonal-stripe mask in the fall colour, with a faint
        /// background between the stripes.</summary>
        private static Texture2D HatchTexture()
        {
            // The period equals the texture size, so the stripes wrap seamlessly under Repeat.
            // Pixels with (x + y) mod 32 below 12 form the stripe at alpha 230, and the other 20
            // diagonals get alpha 70. Example: (5, 4) sums to 9, a stripe; (10, 10) sums to 20,
            // background.
            const int size = 32, period = size;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "RiversAndLakes_OverlayHatch" };
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    bool stripe = ((x + y) % period) < 12;
                    pixels[y * size + x] = new Color32(FallColor.r, FallColor.g, FallColor.b, stripe ? (byte)230 : (byte)70);
                }
            tex.SetPixels32(pixels);
            // Passing makeNoLongerReadable as true frees the CPU copy of the pixels once they are
            // uploaded.
            tex.Apply(false, true);
            return tex;
        }

        // ----- Labels -------------------------------------------------------------------

        /// <summary>Collects the label specs (body tags and fall labels, link glyphs, draft markers)
        /// and assigns them to pooled labels in that order.</summary>
        private static void RebuildLabels(SplineDraft draft, Guid? skip, bool selection)
        {
            s_specs.Clear();
            s_pendingLabel = -1;
            // Text uses the same dimmed alpha as the committed lines while a draft is selected.
            byte textAlpha = selection ? (byte)(DimAlpha * 255f) : (byte)255;

            if (Mode != OverlayMode.Final)
            {
                foreach (var body in s_bodies)
                    if ((!skip.HasValue || body.PlanId != skip.Value) && !Workspace.Suppresses(body.PlanId))
                        AddBodyLabels(body, textAlpha);
                for (int i = 0; i < s_parkedCount; i++)
                {
                    if (s_parked[i].Body != null)
                        AddBodyLabels(s_parked[i].Body, textAlpha);
                    // A refused parked draft still gets its marker even when its body failed to
                    // build.
                    AddRefusedMarker(s_parked[i].Entry.Draft, parked: true);
                }
                if (s_draftBody != null)
                    AddBodyLabels(s_draftBody, 255);
            }

            if (Mode != OverlayMode.Final)
                foreach (var link in s_links)
                {
                    // A link that touches the plan being edited stays at full alpha while the
                    // others dim.
                    bool touches = skip.HasValue && link.Touches(skip.Value);
                    s_specs.Add(new LabelSpec { World = V(link.Position) + Vector3.up * Lift, Icon = (int)link.Kind, Color = WithAlpha(new Color32(255, 255, 255, 255), selection && !touches ? textAlpha : (byte)255), HasLink = true, Link = link });
                }

            if (Mode != OverlayMode.Final) AddDraftMarkers(draft);

            EnsureUi();
            // Without the GUI no labels exist: the count drops to zero, and the next rebuild tries
            // again.
            if (s_uiRoot == null) { s_labelCount = 0; return; }

            while (s_labels.Count < s_specs.Count) s_labels.Add(CreateLabel());
            // Labels past the current specs are hidden but kept for reuse.
            for (int i = 0; i < s_labels.Count; i++)
            {
                var label = s_labels[i];
                if (i >= s_specs.Count) { SetVisible(label, false); continue; }

                var spec = s_specs[i];
                label.Spec = spec;
                bool isIcon = spec.Icon >= 0;
                label.Text.enabled = !isIcon;
                label.Image.enabled = isIcon;
                if (isIcon)
                {
                    label.Image.sprite = s_icons[spec.Icon];
                    label.Image.color = spec.Color;
                }
                else
                {
                    if (label.Text.text != spec.Text) label.Text.text = spec.Text;
                    label.Text.color = spec.Color;
                }
                // The scale is reset because Animate scales the pulsing label.
                label.Rect.localScale = Vector3.one;
                // When several specs pulse, only the last one is kept as the pending label.
                if (spec.Pulse) s_pendingLabel = i;
            }
            s_labelCount = s_specs.Count;
        }

        private static void AddBodyLabels(PlanSchematic.Body body, byte alpha)
        {
            // Tags float 16 canvas pixels above their anchor in the lake or river colour; fall
            // labels sit at the band's label position with no Lift.
            Color32 river = WithAlpha(body.Kind == PlanKind.Lake ? LakeColor : RiverColor, alpha);
            foreach (var tag in body.Tags)
                s_specs.Add(new LabelSpec { World = V(tag.Position) + Vector3.up * Lift, Offset = new Vector2(0f, 16f), Text = tag.Text, Icon = -1, Color = river });

            Color32 falls = WithAlpha(FallColor, alpha);
            foreach (var band in body.Falls)
                s_specs.Add(new LabelSpec { World = V(band.LabelPosition), Offset = new Vector2(0f, 0f), Text = band.Label, Icon = -1, Color = falls });
        }

        private static void AddDraftMarkers(SplineDraft draft)
        {
            if (draft == null) return;

            // The pending connection marker shows the link kind the join would form, taken from
            // the draft body at the connection start. Loop is true when the target chain has a
            // polygon.
            if (!EditSession.Active && draft.PendingConnection.HasValue)
            {
                var target = draft.PendingConnection.Value;
                var chains = draft.Connectable.Chains;
                bool loop = target.ChainIndex >= 0 && target.ChainIndex < chains.Count
                    && chains[target.ChainIndex].Polygon != null;
                var from = draft.ConnectionFrom;
                var kind = PlanSchematic.KindAt(s_draftBody, new Float3(from.x, from.y, from.z), loop);
                s_specs.Add(new LabelSpec { World = V(target.Point) + Vector3.up * Lift, Icon = (int)kind, Color = new Color32(255, 255, 255, 255), Pulse = true });
            }

            AddRefusedMarker(draft, parked: false);
        }

        /// <summary>The knots' centroid is drawn as a warning marker with the reason while the
        /// preview is refused.</summary>
        private static void AddRefusedMarker(SplineDraft draft, bool parked)
        {
            // Markers appear only for a refused draft with at least one knot, which also keeps the
            // centroid's divisor non-zero.
            if (draft.Refused && draft.Knots.Count > 0)
            {
                Vector3 marker = Vector3.zero;
                foreach (var knot in draft.Knots) marker += knot;
                marker /= draft.Knots.Count;
                // An icon and a caption share the centroid, with the caption 24 pixels lower. The
                // caption uses the first reason that holds: too large, then self-intersecting,
                // then overlapping, then the generic text.
                s_specs.Add(new LabelSpec { World = marker, Icon = WarningIcon, Color = new Color32(255, 255, 255, 255) });
                s_specs.Add(new LabelSpec { World = marker, Offset = new Vector2(0f, -24f), Text = draft.TooLarge ? "too large: a knot is far off" : draft.SelfIntersecting ? "self-intersecting" : draft.SelfOverlapping ? "overlaps itself" : parked ? "can't apply: select it to see why" : "can't apply: see the panel", Icon = -1, Color = WarningColor });
            }
        }

        private static void EnsureUi()
        {
            if (s_uiRoot != null) return;
            var gui = GUIManager.Instance;
            // Returns with no root while Jotunn's GUI or its front canvas is not ready.
            if (gui == null || GUIManager.CustomGUIFront == null) return;

            // Labels from any earlier root are dropped, since they were its children.
            s_labels.Clear();
            s_uiRoot = new GameObject("RiversAndLakes_PlanOverlayLabels", typeof(RectTransform), typeof(CanvasGroup));
            var rect = (RectTransform)s_uiRoot.transform;
            rect.SetParent(GUIManager.CustomGUIFront.transform, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            // As the first sibling, the labels draw beneath the other UI under the front canvas.
            rect.SetAsFirstSibling();

            var group = s_uiRoot.GetComponent<CanvasGroup>();
            // The labels never take clicks or focus.
            group.blocksRaycasts = false;
            group.interactable = false;

            // The built-in runtime font, falling back to the game's own.
            try { s_font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); }
            catch (Exception) { s_font = null; }
            if (s_font == null) s_font = gui.AveriaSerifBold;

            // Icons are built once and survive until Exit destroys them.
            if (s_icons[0] == null) CreateIcons();
        }

        private static Label CreateLabel()
        {
            // Anchored at the bottom-left with a centred pivot; PlaceLabels sets the position
            // directly in screen coordinates.
            var go = new GameObject("label", typeof(RectTransform));
            var rect = (RectTransform)go.transform;
            rect.SetParent(s_uiRoot.transform, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.zero;
            // Centred on the projected point.
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(200f, 26f);

            var textGo = new GameObject("text", typeof(RectTransform));
            var textRect = (RectTransform)textGo.transform;
            textRect.SetParent(rect, false);
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;
            var text = textGo.AddComponent<Text>();
            text.font = s_font;
            text.fontSize = 15;
            text.fontStyle = FontStyle.Bold;
            text.alignment = TextAnchor.MiddleCenter;
            // Overflow lets long captions run past the 200 by 26 box instead of wrapping or being
            // clipped.
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.raycastTarget = false;
            var outline = textGo.AddComponent<Outline>();
            // Tags stand over whatever the terrain happens to be under them, seen from above.
            outline.effectColor = new Color(0f, 0f, 0f, 0.85f);
            outline.effectDistance = new Vector2(1.2f, -1.2f);

            var glyphGo = new GameObject("glyph", typeof(RectTransform));
            var glyphRect = (RectTransform)glyphGo.transform;
            glyphRect.SetParent(rect, false); // anchors default to the centre point
            glyphRect.sizeDelta = new Vector2(26f, 26f);
            var image = glyphGo.AddComponent<Image>();
            image.raycastTarget = false;
            image.preserveAspect = true;

            // Starts inactive, which matches Label.Visible's default of false.
            go.SetActive(false);
            return new Label { Go = go, Rect = rect, Text = text, Image = image };
        }

        private static void SetVisible(Label label, bool visible)
        {
            if (label.Visible == visible) return;
            label.Visible = visible;
            label.Go.SetActive(visible);
        }

        /// <summary>Runs from Canvas.willRenderCanvases: projects every label onto the screen,
        /// hiding those beyond LabelDistance or behind the camera.</summary>
        private static void PlaceLabels()
        {
            if (!s_active || s_labelCount == 0) return;
            if (s_camera == null)
            {
                // The camera is looked up once and then cached.
                s_camera = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
                if (s_camera == null) return;
            }

            Vector3 eye = s_camera.transform.position;
            // Offsets are in canvas pixels; multiplying by the root's world scale turns them into
            // screen pixels.
            float scale = s_uiRoot != null ? s_uiRoot.transform.lossyScale.x : 1f;
            for (int i = 0; i < s_labelCount; i++)
            {
                var label = s_labels[i];
                if (label.Go == null) continue;
                // Uses the full 3D distance to the eye. Example: a label 200 m away is shown, and
                // one 260 m away is hidden.
                bool visible = (label.Spec.World - eye).sqrMagnitude <= LabelDistance * LabelDistance;
                if (visible)
                {
                    Vector3 screen = Utils.WorldToScreenPointScaled(s_camera, label.Spec.World);
                    // A z that is not positive means the point is behind the camera.
                    visible = screen.z > 0f;
                    if (visible)
                    {
                        label.Screen = new Vector2(screen.x + label.Spec.Offset.x * scale, screen.y + label.Spec.Offset.y * scale);
                        label.Rect.position = new Vector3(label.Screen.x, label.Screen.y, 0f);
                    }
                }
                SetVisible(label, visible);
            }
        }

        /// <summary>Antialiased 48px glyphs over a disc with a dark ring.</summary>
        private static void CreateIcons()
        {
            // Each glyph is a union of strokes, discs and rings in -1..1 space, drawn in ink over
            // the fill disc; zeros fill the unused arguments of Max.
            s_icons[(int)PlanSchematic.LinkKind.Inlet] = Icon(LinkColor, InkColor, (u, v) =>
                Max(Disk(u, v, 0.32f, 0f, 0.2f), Stroke(u, v, -0.62f, 0f, 0.02f, 0f), Stroke(u, v, 0.02f, 0f, -0.2f, 0.22f), Stroke(u, v, 0.02f, 0f, -0.2f, -0.22f)));
            s_icons[(int)PlanSchematic.LinkKind.Outlet] = Icon(LinkColor, InkColor, (u, v) =>
                Max(Disk(u, v, -0.34f, 0f, 0.2f), Stroke(u, v, -0.04f, 0f, 0.62f, 0f), Stroke(u, v, 0.62f, 0f, 0.4f, 0.22f), Stroke(u, v, 0.62f, 0f, 0.4f, -0.22f)));
            s_icons[(int)PlanSchematic.LinkKind.Join] = Icon(LinkColor, InkColor, (u, v) =>
                Max(Stroke(u, v, -0.5f, 0.32f, 0.5f, 0.32f), Stroke(u, v, 0f, 0.32f, 0f, -0.52f), 0f, 0f));
            s_icons[(int)PlanSchematic.LinkKind.Ocean] = Icon(LinkColor, InkColor, (u, v) =>
                Max(Ring(u, v, 0f, 0.52f, 0.12f), Stroke(u, v, 0f, 0.4f, 0f, -0.55f), Stroke(u, v, -0.3f, 0.22f, 0.3f, 0.22f),
                    Max(Stroke(u, v, 0f, -0.55f, -0.45f, -0.2f), Stroke(u, v, 0f, -0.55f, 0.45f, -0.2f), 0f, 0f)));
            // The refusal reads as a warning sign: a white mark on the warning fill.
            s_icons[WarningIcon] = Icon(WarningColor, new Color32(255, 255, 255, 255), (u, v) =>
                Max(Stroke(u, v, 0f, 0.48f, 0f, -0.08f), Disk(u, v, 0f, -0.42f, 0.12f), 0f, 0f));
        }

        private static Sprite Icon(Color32 fill, Color32 ink, Func<float, float, float> symbol)
        {
            const int size = IconSize;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "RiversAndLakes_OverlayIcon" };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // Shapes union by max.
                    float u = (x + 0.5f) * IconPixel - 1f, v = (y + 0.5f) * IconPixel - 1f;
                    float radius = Mathf.Sqrt(u * u + v * v);
                    // The disc fades out around radius 0.95, and ink fills from radius 0.84
                    // outward, so the band from 0.84 to 0.95 becomes the dark ring.
                    float background = Coverage(0.95f - radius);
                    float shape = Mathf.Max(Coverage(radius - 0.84f), symbol(u, v));
                    Color32 colour = Color32.Lerp(fill, ink, shape);
                    // Alpha comes from the disc alone, so the corners stay transparent.
                    colour.a = (byte)(background * 255f);
                    pixels[y * size + x] = colour;
                }
            tex.SetPixels32(pixels);
            tex.Apply(false, true);
            s_iconTextures.Add(tex);
            // 100 pixels per unit and a centred pivot.
            return Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>
        /// Turns a signed distance into a one-pixel antialiasing ramp: 0.5 on the edge and full
        /// coverage half a pixel inside. Example: signedInside 0.02 gives 0.02 / 0.0417 + 0.5 =
        /// 0.98.
        /// </summary>
        private static float Coverage(float signedInside) { return Mathf.Clamp01(signedInside / IconPixel + 0.5f); }
        private static float Max(float a, float b, float c, float d) { return Mathf.Max(Mathf.Max(a, b), Mathf.Max(c, d)); }
        private static float Disk(float u, float v, float cx, float cy, float radius) { return Coverage(radius - Mathf.Sqrt((u - cx) * (u - cx) + (v - cy) * (v - cy))); }
        /// <summary>
        /// The ring's half-thickness is 0.064 on either side of the given radius.
        /// </summary>
        private static float Ring(float u, float v, float cx, float cy, float radius)
        { return Coverage(0.064f - Mathf.Abs(Mathf.Sqrt((u - cx) * (u - cx) + (v - cy) * (v - cy)) - radius)); }
        /// <summary>
        /// Coverage from the distance between (u, v) and the nearest point of segment a-b; the
        /// projection is clamped to the ends, so strokes get round caps.
        /// </summary>
        private static float Stroke(float u, float v, float ax, float ay, float bx, float by)
        {
            float dx = bx - ax, dy = by - ay;
            float t = Mathf.Clamp01(((u - ax) * dx + (v - ay) * dy) / (dx * dx + dy * dy));
            float px = ax + t * dx - u, py = ay + t * dy - v;
            return Coverage(StrokeHalf - Mathf.Sqrt(px * px + py * py));
        }

        // ----- Mesh building ------------------------------------------------------------

        /// <summary>Accumulates coloured quads and writes them into a dynamic mesh.</summary>
        private sealed class MeshBuilder
        {
            private static readonly Vector4 Zero4 = Vector4.zero;

            /// <summary>
            /// Parallel vertex lists with four entries per quad. UVs are Vector4, and only AddBand
            /// sets their x and y.
            /// </summary>
            private readonly List<Vector3> vertices = new List<Vector3>();
            private readonly List<Color32> colors = new List<Color32>();
            private readonly List<Vector4> uvs = new List<Vector4>();
            private readonly List<int> triangles = new List<int>();

            public void Clear()
            {
                vertices.Clear();
                colors.Clear();
                uvs.Clear();
                triangles.Clear();
            }

            /// <summary>
            /// Release also drops the lists' capacity; Exit uses it.
            /// </summary>
            public void Release()
            {
                Clear();
                vertices.TrimExcess();
                colors.TrimExcess();
                uvs.TrimExcess();
                triangles.TrimExcess();
            }

            /// <summary>
            /// Two triangles, a-b-c and a-c-d, share one flat colour.
            /// </summary>
            private void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color32 color, Vector4 uvA, Vector4 uvB, Vector4 uvC, Vector4 uvD)
            {
                int start = vertices.Count;
                vertices.Add(a);
                vertices.Add(b);
                vertices.Add(c);
                vertices.Add(d);
                colors.Add(color);
                colors.Add(color);
                colors.Add(color);
                colors.Add(color);
                uvs.Add(uvA);
                uvs.Add(uvB);
                uvs.Add(uvC);
                uvs.Add(uvD);
                triangles.Add(start);
                triangles.Add(start + 1);
                triangles.Add(start + 2);
                triangles.Add(start);
                triangles.Add(start + 2);
                triangles.Add(start + 3);
            }

            public void AddLine(List<Float3> points, bool closed, float width, Color32 color)
            {
                int count = points.Count;
                if (count < 2) return;
                // An open line of n points yields n - 1 quads; a closed one loops back to index 0
                // and yields n quads.
                int last = closed ? count : count - 1;
                Vector3 prevLeft = default(Vector3), prevRight = default(Vector3);
                Vector3 firstLeft = default(Vector3), firstRight = default(Vector3);
                for (int i = 0; i <= last; i++)
                {
                    int k = i % count;
                    // Half the width goes each way along the horizontal perpendicular at every
                    // point, so neighbouring quads share edges at the joins without mitring.
                    Vector3 side = SideAt(points, k, closed) * (0.5f * width);
                    Vector3 centre = V(points[k]) + Vector3.up * Lift;
                    Vector3 left = centre - side;
                    Vector3 right = centre + side;
                    if (i == 0)
                    {
                        firstLeft = left;
                        firstRight = right;
                    }
                    else
                    {
                        // A closed line reuses its first edge so the seam has no gap.
                        if (closed && i == last)
                        {
                            left = firstLeft;
                            right = firstRight;
                        }
                        Quad(prevLeft, left, right, prevRight, color, Zero4, Zero4, Zero4, Zero4);
                    }
                    prevLeft = left;
                    prevRight = right;
                }
            }

            private static Vector3 SideAt(List<Float3> points, int k, bool closed)
            {
                int count = points.Count;
                // Central difference in XZ; the ends of an open line fall back to a one-sided
                // difference, and a degenerate tangent falls back to world right.
                int prev = closed ? (k - 1 + count) % count : Math.Max(0, k - 1);
                int next = closed ? (k + 1) % count : Math.Min(count - 1, k + 1);
                var tangent = new Vector3(points[next].X - points[prev].X, 0f, points[next].Z - points[prev].Z);
                if (tangent.sqrMagnitude < 1e-08f) return Vector3.right;
                tangent.Normalize();
                // Rotates (x, z) a quarter turn: tangent (1, 0) gives side (0, -1).
                return new Vector3(tangent.z, 0f, -tangent.x);
            }

            public void AddDashed(List<Float3> points, bool closed, float width, float dash, float gap, Color32 color)
            {
                int count = points.Count;
                if (count < 2) return;
                int segments = closed ? count : count - 1;
                float period = dash + gap;
                // The phase carries across segments, so the dash pattern runs on around corners.
                // Example: with dash 2 and gap 1.2, a first segment 5 long gets a 2 dash, a 1.2
                // gap, then a 1.8 dash; the next segment starts with the remaining 0.2 of dash.
                float phase = 0f;
                for (int i = 0; i < segments; i++)
                {
                    Vector3 from = V(points[i]) + Vector3.up * Lift;
                    Vector3 to = V(points[(i + 1) % count]) + Vector3.up * Lift;
                    float length = Vector3.Distance(from, to);
                    float along = 0f;
                    while (along < length)
                    {
                        bool inDash = phase < dash;
                        float step = Mathf.Min(length - along, inDash ? dash - phase : period - phase);
                        // Tiny remainders are skipped rather than drawn as degenerate quads.
                        if (inDash && step > 0.0001f)
                            AddSegment(Vector3.Lerp(from, to, along / length), Vector3.Lerp(from, to, (along + step) / length), width, color, Vector3.up);
                        along += step;
                        phase += step;
                        // The tolerance stops float drift from leaving a sliver of phase just
                        // short of the period.
                        if (phase >= period - 1e-05f) phase = 0f;
                    }
                }
            }

            public void AddSegment(Vector3 a, Vector3 b, float width, Color32 color, Vector3 normal)
            {
                // The side is perpendicular to both the normal and the segment; a segment of zero
                // length, or one parallel to the normal, draws nothing.
                Vector3 side = Vector3.Cross(normal, b - a);
                if (side.sqrMagnitude < 1e-10f) return;
                side = side.normalized * (0.5f * width);
                Quad(a - side, b - side, b + side, a + side, color, Zero4, Zero4, Zero4, Zero4);
            }

            public void AddChevron(PlanSchematic.Chevron chevron, Color32 color)
            {
                Vector3 centre = V(chevron.Position) + Vector3.up * Lift;
                var forward = new Vector3(chevron.Direction.X, 0f, chevron.Direction.Z);
                var side = new Vector3(forward.z, 0f, -forward.x);
                float size = chevron.Size;
                // The tip is half a size ahead of the centre and the arm ends half a size back and
                // 0.7 size out; each arm is a quad 0.4 size thick, measured backwards. Example:
                // size 1 at the origin facing +Z puts the tip at (0, 0, 0.5) and the arm ends at
                // (-0.7, 0, -0.5) and (0.7, 0, -0.5).
                Vector3 tip = centre + forward * (0.5f * size);
                Vector3 left = centre - forward * (0.5f * size) - side * (0.7f * size);
                Vector3 right = centre - forward * (0.5f * size) + side * (0.7f * size);
                Vector3 thickness = forward * (0.4f * size);
                Quad(left, tip, tip - thickness, left - thickness, color, Zero4, Zero4, Zero4, Zero4);
                Quad(tip, right, right - thickness, tip - thickness, color, Zero4, Zero4, Zero4, Zero4);
            }

            public void AddBand(PlanSchematic.FallBand band, Color32 color, float period, out Vector3 normal)
            {
                Vector3 lipLeft = V(band.LipLeft);
                Vector3 lipRight = V(band.LipRight);
                Vector3 footLeft = V(band.FootLeft);
                Vector3 footRight = V(band.FootRight);
                // The normal of the band's plane comes from its lip-to-foot edge and its lip edge
                // and is flipped to face up; a degenerate band uses world up.
                normal = Vector3.Cross(footLeft - lipLeft, lipRight - lipLeft);
                if (normal.sqrMagnitude < 1e-08f) normal = Vector3.up;
                normal.Normalize();
                if (normal.y < 0f) normal = -normal;
                Vector3 lift = normal * Lift;
                // Texture coordinates in hatch periods, so the stripes keep their world size.
                float lipU = Vector3.Distance(lipLeft, lipRight) / period;
                float footU = Vector3.Distance(footLeft, footRight) / period;
                float drop = Vector3.Distance((lipLeft + lipRight) * 0.5f, (footLeft + footRight) * 0.5f) / period;
                Quad(lipLeft + lift, lipRight + lift, footRight + lift, footLeft + lift, color,
                    new Vector4(0f, 0f, 0f, 0f), new Vector4(lipU, 0f, 0f, 0f), new Vector4(footU, drop, 0f, 0f), new Vector4(0f, drop, 0f, 0f));
            }

            public void Apply(MeshFilter filter)
            {
                if (filter == null) return;
                var mesh = filter.sharedMesh;
                // An empty builder hides the object and leaves its previous mesh in place.
                if (triangles.Count == 0)
                {
                    filter.gameObject.SetActive(false);
                    return;
                }
                if (mesh == null)
                {
                    mesh = new Mesh { name = filter.name };
                    mesh.MarkDynamic();
                    filter.sharedMesh = mesh;
                }
                mesh.Clear();
                // 16-bit indices address at most 65536 vertices, so larger meshes switch to 32-bit
                // indices.
                mesh.indexFormat = vertices.Count > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
                mesh.SetVertices(vertices);
                mesh.SetColors(colors);
                mesh.SetUVs(0, uvs);
                mesh.SetTriangles(triangles, 0);
                mesh.RecalculateBounds();
                filter.gameObject.SetActive(true);
            }
        }
    }
}
