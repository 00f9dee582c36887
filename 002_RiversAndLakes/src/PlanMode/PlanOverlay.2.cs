using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using Jotunn.Managers;
using RiversAndLakes.Core;
using RiversAndLakes.Gameplay;
using RiversAndLakes.Networking;
using UnityEngine;
using UnityEngine.UI;

namespace RiversAndLakes.PlanMode
{
    // Plan Mode's view of the whole workspace at once: every plan-body as a labelled, animated
    // schematic laid over its final water volumes, and every link between plans drawn as an icon.
    // The schematic is built by Core.PlanSchematic, the same facts that are given to the solver.
    internal static class PlanOverlay
    {
        # region Appearance

        private static readonly Color32 RiverColor = new Color32(108, 188, 255, 255);
        private static readonly Color32 LakeColor = new Color32(63, 202, 180, 255);
        private static readonly Color32 FallColor = new Color32(255, 143, 58, 255);
        private static readonly Color32 LinkColor = new Color32(243, 230, 200, 255);
        private static readonly Color32 GoldColor = new Color32(255, 210, 74, 255);
        private static readonly Color32 WarningColor = new Color32(255, 74, 74, 255);
        private static readonly Color32 InkColor = new Color32(36, 44, 54, 255);
        private static readonly Color32 StillColor = new Color32(154, 164, 174, 255);

        // Above the terrain and the final volume surfaces so the schematic wins where they
        // share a surface.
        private const float Lift = 0.08f;
        private const float DimAlpha = 0.45f;              // everything that is not the thing being edited
        private const float LabelDistance = 250f;          // labels are for reading the workspace, not the world
        private const float LinePickPixels = 16f;          // how close the cursor must come to a link icon to select it
        private const float BankWidth = 0.3f;
        private const float SelectedWidth = 0.45f;
        private const float HatchPeriod = 1.2f;

        # endregion

        # region State

        private static bool s_active;

        public static OverlayMode Mode { get; private set; } = OverlayMode.Both;

        public enum OverlayMode
        {
            Both,
            Schematic,
            Final,
        }

        private static WaterBodySet s_builtSolve;

        private static GameObject s_root;
        private static Material s_lineMaterial;
        private static Material s_hatchMaterial;
        private static Texture2D s_hatchTexture;
        private static readonly Material[] s_chevronMaterials = new Material[3];
        private static Layer s_committedLayer;
        private static Layer s_draftLayer;

        private static readonly MeshBuilder s_lines = new MeshBuilder();
        private static readonly MeshBuilder s_hatch = new MeshBuilder();
        private static readonly MeshBuilder[] s_chevrons = { new MeshBuilder(), new MeshBuilder(), new MeshBuilder() };

        // Body geometry is the expensive input (every volume's derivation mesh), so it is rebuilt
        // only when a volume actually changes, which PlanSurfaces counts.
        private static int s_bodyVersion = -1;
        private static readonly List<PlanSchematic.Body> s_bodies = new List<PlanSchematic.Body>();
        private static readonly List<PlanDocument> s_documents = new List<PlanDocument>();
        private static Dictionary<Guid, PlanSchematic.Body> s_bodyById = new Dictionary<Guid, PlanSchematic.Body>();
        private static List<PlanSchematic.Link> s_links = new List<PlanSchematic.Link>();

        // The selected draft's body, rebuilt only when the draft or its revision changes.
        private static SplineDraft s_draftRef;
        private static int s_draftRevision = -1;
        private static PlanSchematic.Body s_draftBody;

        // Workspace edits (switching, closing) don't change a volume, so without this nothing
        // would rebuild and the old selection would stay drawn.
        private static int s_builtWorkspace = -1;

        private sealed class Parked
        {
            public BodyEntry Entry;
            public int Revision;
            public PlanSchematic.Body Body;
        }

        // Every body that is open but not selected, each held until it is edited again, so
        // unapplied edits are shown.
        private static readonly List<Parked> s_parked = new List<Parked>();
        private static int s_parkedCount;

        private static readonly List<BodyEntry> s_open = new List<BodyEntry>();
        private static readonly List<KeyValuePair<Guid, PlanSchematic.Body>> s_swapped
            = new List<KeyValuePair<Guid, PlanSchematic.Body>>();

        // What each layer is currently built from, so a frame where nothing changed re-records nothing
        // and still animates.
        private static bool s_forceRebuild = true;
        private static Guid? s_builtSkip;
        private static bool s_builtSelection;
        private static OverlayMode s_builtMode;

        // Icons and text are UI on Jotunn's front canvas rather than world geometry, so they stay
        // legible at any distance. The labels are pooled and reused.
        private static GameObject s_uiRoot;
        private static Font s_font;
        private static readonly Sprite[] s_icons = new Sprite[5];
        private static readonly List<Texture2D> s_iconTextures = new List<Texture2D>();
        private static readonly List<Label> s_labels = new List<Label>();
        private static readonly List<LabelSpec> s_specs = new List<LabelSpec>();
        private static int s_labelCount;
        private static int s_pendingLabel = -1;
        private static Camera s_camera;

        private const int IconSize = 48;
        private const float IconPixel = 1f / IconSize;
        private const float StrokeHalf = 0.08f;            // of the icon half-width
        private const int WarningIcon = 4;
        private const float FootprintMark = 0.3f;          // half-width, matching the fall bands

        # endregion

        # region Lifecycle

        public static void Enter()
        {
            if (s_active) return;
            s_active = true;
            // Force the first frame so the overlay appears the instant the mode does.
            s_forceRebuild = true;
            s_bodyVersion = -1;

            Gameplay.PlanVolumeManager.SetPlanModeDebugSurfaces(Mode == OverlayMode.Schematic);

            // Labels are placed just before the canvases render, once the camera has moved for the frame.
            Canvas.willRenderCanvases += PlaceLabels;
        }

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
            s_labels.Clear();        // child of s_uiRoot, so already destroyed with it
            s_specs.Clear();
            s_labelCount = 0;
            s_pendingLabel = -1;
            for (int i = 0; i < s_icons.Length; i++) DestroyObject(ref s_icons[i]);
            foreach (Texture2D texture in s_iconTextures) UnityEngine.Object.Destroy(texture);
            s_iconTextures.Clear();
            s_font = null;
            s_camera = null;

            s_bodies.Clear();
            // Trimmed rather than left at the prior workspace's high-water capacity to hold onto between visits.
            s_bodies.TrimExcess();
            s_documents.Clear();
            s_documents.TrimExcess();
            s_bodyById = new Dictionary<Guid, PlanSchematic.Body>();
            s_links = new List<PlanSchematic.Link>();

            FallFootprints.Clear();

            // All of these hold geometry and spec buffers between frames; leaving them populated would
            // hold an entire workspace's meshes alive.
            s_labels.TrimExcess();
            s_specs.TrimExcess();
            s_lines.Release();
            s_hatch.Release();
            foreach (MeshBuilder builder in s_chevrons) builder.Release();

            s_bodyVersion = -1;

            s_draftRef = null;
            s_draftRevision = -1;
            s_draftBody = null;

            s_parked.Clear();
            s_parkedCount = 0;
            s_open.Clear();
            s_builtWorkspace = -1;
        }

        public static void CycleMode()
        {
            SetMode(Mode == OverlayMode.Both ? OverlayMode.Schematic
                  : Mode == OverlayMode.Schematic ? OverlayMode.Final
                  : OverlayMode.Both);
        }

        public static void SetMode(OverlayMode mode)
        {
            Mode = mode;
            if (s_active) Gameplay.PlanVolumeManager.SetPlanModeDebugSurfaces(Mode == OverlayMode.Schematic);
        }

        # endregion

        # region Picking

        // The link whose icon is nearest the cursor, so the panel can show its details, or null if
        // none is close enough.
        public static PlanSchematic.Link? PickLink(Vector2 screen)
        {
            PlanSchematic.Link? result = null;
            float best = LinePickPixels;
            for (int i = 0; i < s_labelCount; i++)
            {
                Label label = s_labels[i];
                if (!label.Visible || !label.Spec.HasLink) continue;
                float distance = Vector2.Distance(label.Screen, screen);
                if (distance > best) continue;
                best = distance;
                result = label.Spec.Link;
            }
            return result;
        }

        # endregion

        # region Tick

        public static void Tick()
        {
            if (!s_active) return;

            // Footprint checks answer asynchronously; a new answer redraws the falls.
            FallFootprints.Tick();
            if (FallFootprints.ConsumeChanged()) s_forceRebuild = true;

            SplineDraft draft = SelectedBody.Draft;
            Guid? skip = EditSession.Active && EditSession.TargetSnapshot != null
                ? (Guid?)EditSession.TargetSnapshot.PlanId : null;

            bool selection = draft != null;
            bool bodiesChanged = PlanSurfaces.Instance.Version != s_bodyVersion;
            if (bodiesChanged) RebuildBodies();

            // Also rebuilt when the draft object changes: a new draft restarts its Revision, so a bare
            // compare could see no change while showing a different draft.
            bool draftChanged = !ReferenceEquals(draft, s_draftRef)
                             || (draft != null && draft.Revision != s_draftRevision);
            if (draftChanged)
            {
                s_draftRef = draft;
                s_draftRevision = draft?.Revision ?? -1;
                s_draftBody = BuildDraftBody(draft);
            }

            bool parkedChanged = SyncParked();

            // Which edit is drawn highlighted as an edit changes which links are skipped and recoloured, so
            // switching edits has to rebuild the links even if neither workspace nor the bodies changed.
            bool skipChanged = !Nullable.Equals(skip, s_builtSkip);
            bool selectionChanged = selection != s_builtSelection;
            bool modeChanged = Mode != s_builtMode;
            bool solveChanged = !ReferenceEquals(BodyFlows.Snapshot, s_builtSolve);
            bool workspaceChanged = Workspace.Version != s_builtWorkspace;
            // Dirty means committed geometry or links must be redone; a draft change alone only
            // redraws the draft layer and the labels, so typing in a draft never re-records every
            // committed body.
            bool dirty = s_forceRebuild || bodiesChanged || modeChanged || parkedChanged || solveChanged
                      || workspaceChanged || skipChanged || selectionChanged;

            // A new draft needs its own border and chevrons, so it wakes the rebuild even when nothing
            // committed changed.
            if (dirty || draftChanged)
            {
                EnsureWorldObjects();
                s_builtSkip = skip;
                s_builtSelection = selection;
                s_builtWorkspace = Workspace.Version;
                s_builtMode = Mode;
                s_forceRebuild = false;

                if (dirty)
                {
                    // Captured before BuildCommittedLayer reads it, so a solve landing mid-build is
                    // picked up on the next frame.
                    s_builtSolve = BodyFlows.Snapshot;
                    BuildCommittedLayer(skip, selection);
                }
                BuildDraftLayer();
                // Links are rebuilt every frame an edit is active, since the draft body under edit
                // stands in for its committed body and can change without marking the committed
                // layer dirty.
                if (dirty || skip != null) RebuildLinks(skip);
                RebuildLabels(draft, skip, selection);
            }

            Animate();
        }

        private static void RebuildBodies()
        {
            s_bodyVersion = PlanSurfaces.Instance.Version;
            s_bodies.Clear();
            s_documents.Clear();
            s_bodyById.Clear();

            float ocean = PlanSurfaces.OceanLevel;
            var derivationById = new Dictionary<Guid, PlanVolumes.Derivation>();
            foreach (PlanSurfaces.Entry en in PlanSurfaces.Instance.Entries) derivationById[en.PlanId] = en.Derivation;

            foreach (PlanDocument doc in PlanNetwork.Registry.Documents)
            {
                PlanSchematic.Body body = null;

                try
                {
                    derivationById.TryGetValue(doc.PlanId, out PlanVolumes.Derivation derivation);
                    body = PlanSchematic.Build(doc, derivation, ocean);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning($"[RiversAndLakes] schematic failed for plan {doc.PlanId:N}: {ex.Message}");
                }

                if (body == null) continue;

                s_bodies.Add(body);
                s_documents.Add(doc);
                s_bodyById[doc.PlanId] = body;
            }
        }

        // Rebuilds every open body that is not the one being edited, from its draft, and reports whether
        // anything changed. When the list and order are unchanged this copies nothing at all.
        private static bool SyncParked()
        {
            Workspace.Entries(s_open);
            BodyEntry selected = Workspace.Selected;
            bool changed = false;

            int count = 0;
            foreach (BodyEntry entry in s_open)
            {
                if (ReferenceEquals(entry, selected)) continue;

                if (count == s_parked.Count) s_parked.Add(new Parked());

                // A reordered entry is swapped into place with its built body rather than rebuilt.
                if (!ReferenceEquals(s_parked[count].Entry, entry))
                {
                    for (int probe = count + 1; probe < s_parkedCount; probe++)
                    {
                        if (!ReferenceEquals(s_parked[probe].Entry, entry)) continue;
                        (s_parked[count], s_parked[probe]) = (s_parked[probe], s_parked[count]);
                        changed = true;
                        break;
                    }
                }

                Parked slot = s_parked[count++];
                // A slot is kept only when it is the same entry at the same revision; after a swap
                // the moved slot usually matches here and costs nothing.
                if (ReferenceEquals(slot.Entry, entry) && slot.Revision == entry.Draft.Revision) continue;

                slot.Entry = entry;
                slot.Revision = entry.Draft.Revision;
                slot.Body = BuildDraftBody(entry.Draft);
                changed = true;
            }

            // Slots beyond the open count are kept in the list for reuse, but their entry and body
            // are dropped so the closed body's geometry can be collected.
            for (int i = count; i < s_parkedCount; i++)
            {
                // Dropped, so a closed body's whole mesh can be reclaimed.
                s_parked[i].Entry = null;
                s_parked[i].Body = null;
            }

            // Closing a body with no other change still reports a change, because the shorter
            // count means one fewer parked body is drawn.
            changed |= count != s_parkedCount;
            s_parkedCount = count;
            return changed;
        }

        private static PlanSchematic.Body BuildDraftBody(SplineDraft draft)
        {
            // A draft with no preview has nothing to show.
            if (draft == null || draft.PreviewDocument == null) return null;

            try
            {
                return PlanSchematic.Build(draft.PreviewDocument, draft.PreviewDerivation,
                                           PlanModeSession.OceanLevel);
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Finds the links to draw. Drafts stand in for their committed bodies while the links are
        // found, and every committed body is put back afterwards whatever happens between.
        private static void RebuildLinks(Guid? skip)
        {
            s_swapped.Clear();
            // The body under edit is swapped in first, so links touching it are found against the
            // draft's shape rather than the committed one.
            if (skip.HasValue) SwapBody(skip.Value, s_draftBody);

            for (int i = 0; i < s_parkedCount; i++)
            {
                // A new body has no committed counterpart to stand in for.
                if (s_parked[i].Entry.IsNew) continue;
                SwapBody(s_parked[i].Entry.PlanId, s_parked[i].Body);
            }

            // A failed link pass leaves an empty list rather than the previous frame's links, so
            // stale icons are not shown against changed bodies.
            try { s_links = PlanSchematic.Links(s_documents, s_bodyById); }
            catch (Exception ex) { s_links = new List<PlanSchematic.Link>(); Plugin.Log.LogWarning("[RiversAndLakes] schematic links failed: " + ex.Message); }
            finally
            {
                // Restored in the finally so s_bodyById always maps ids back to committed bodies,
                // even if Links throws; RebuildBodies and later frames rely on that.
                foreach (KeyValuePair<Guid, PlanSchematic.Body> kv in s_swapped) s_bodyById[kv.Key] = kv.Value;
                s_swapped.Clear();
            }
        }

        // Puts an edited body in front of the committed one for the duration of the link pass; the
        // finally above reverses every entry, only when one was made.
        private static void SwapBody(Guid planId, PlanSchematic.Body edited)
        {
            // Nothing is recorded when there is no edited body or no committed one, so the restore
            // loop only puts back entries that were really replaced.
            if (edited == null || !s_bodyById.TryGetValue(planId, out PlanSchematic.Body committed)) return;
            s_swapped.Add(new KeyValuePair<Guid, PlanSchematic.Body>(planId, committed));
            s_bodyById[planId] = edited;
        }

        # endregion

        # region Animation

        private static void Animate()
        {
            float t = Time.unscaledTime;

            // One material per phase, so the chevrons flow along their own direction without ever
            // re-recording. Phases are evenly spaced, so the peaks chase each other downstream.
            const float Speed = 0.8f;
            for (int phase = 0; phase < s_chevronMaterials.Length; phase++)
            {
                if (s_chevronMaterials[phase] == null) continue;
                // Each phase is offset by a third of a cycle. For example at t * Speed = 0, phase
                // 0 is at full strength (local 1) and phases 1 and 2 are at a quarter (local
                // 0.25), so alpha runs from 0.3 to 1.0.
                float local = 0.5f + 0.5f * Mathf.Cos(Mathf.PI * 2f * ((t * Speed) - phase / 3f));
                s_chevronMaterials[phase].color = new Color(1f, 1f, 1f, 0.3f + (0.7f * local));
            }

            // The pending connection's icon pulses, brightening and growing rather than flashing.
            if (s_pendingLabel < 0 || s_pendingLabel >= s_labelCount) return;
            Label pendingLabel = s_labels[s_pendingLabel];
            if (pendingLabel.Image == null) return;

            // The pulse runs from 0.35 to 1.0, so the icon never fully disappears, and its scale
            // runs from about 0.99 to 1.15.
            float pulse = 0.35f + 0.65f * (0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 6f));
            pendingLabel.Image.color = new Color(1f, 1f, 1f, pulse);
            pendingLabel.Rect.localScale = Vector3.one * (0.9f + (0.25f * pulse));
        }

        # endregion

        # region World

        // Root and materials are created on the first rebuild after Enter and destroyed on Exit.
        private static void EnsureWorldObjects()
        {
            if (s_root != null) return;

            s_root = new GameObject("RiversAndLakes_PlanOverlay");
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
            Material material = PreviewRenderer.UnlitMaterial(Color.white);
            if (texture != null) material.mainTexture = texture;
            material.renderQueue = 3100;    // above geometry, below HUD and placement gizmos
            return material;
        }

        private static Layer CreateLayer(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(s_root.transform, false);

            var layer = new Layer
            {
                Lines = CreateMeshObject(go, "Lines", s_lineMaterial),
                Hatch = CreateMeshObject(go, "FallBands", s_hatchMaterial),
            };
            for (int p = 0; p < 3; p++) layer.Chevrons[p] = CreateMeshObject(go, "Chevrons" + p, s_chevronMaterials[p]);
            return layer;
        }

        private static MeshFilter CreateMeshObject(GameObject parent, string name, Material material)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);

            MeshFilter filter = go.AddComponent<MeshFilter>();
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return filter;
        }

        private static void DestroyLayerMeshes(Layer layer)
        {
            DestroyMesh(layer.Lines);
            DestroyMesh(layer.Hatch);
            foreach (MeshFilter filter in layer.Chevrons) DestroyMesh(filter);
        }

        private static void DestroyMesh(MeshFilter filter)
        {
            if (filter != null && filter.sharedMesh != null)
            {
                UnityEngine.Object.Destroy(filter.sharedMesh);
                filter.sharedMesh = null;
            }
        }

        private static void DestroyObject<T>(ref T obj) where T : UnityEngine.Object
        {
            if (obj != null) UnityEngine.Object.Destroy(obj);
            obj = null;
        }

        // Committed volumes and parked drafts. The plan under edit is skipped - the draft layer draws
        // it - and everything is drawn dimmed while a draft is selected, so attention is unambiguous.
        private static void BuildCommittedLayer(Guid? skip, bool selection)
        {
            BeginLayer();

            if (Mode != OverlayMode.Final)
            {
                // While a draft is selected, everything else is drawn at 45% alpha, which is 114
                // after the byte cast.
                byte alpha = selection ? (byte)(255 * DimAlpha) : (byte)255;

                foreach (PlanSchematic.Body body in s_bodies)
                {
                    if (skip.HasValue && body.PlanId == skip.Value) continue;
                    // Here the committed body is hidden so the open re-plan's parked draft is the
                    // only thing drawn for it.
                    if (Workspace.Suppresses(body.PlanId)) continue;    // an open re-plan owns this body's volume
                    AddBody(body, alpha, selected: false, outlineOnly: false, SolveOf(body));
                }

                for (int i = 0; i < s_parkedCount; i++)
                    if (s_parked[i].Body != null) AddBody(s_parked[i].Body, alpha, selected: false, outlineOnly: false, null, draft: true);
            }

            EndLayer(s_committedLayer);
        }

        // The solved flows behind a body, or null when there is no current solve for it or its
        // samples don't match the body's centreline.
        private static WaterBodyFlow SolveOf(PlanSchematic.Body body)
        {
            // A stale solve or one whose samples don't line up with the centreline would colour
            // chevrons against the wrong places, so no solve is used and every chevron falls back
            // to flowing or still.
            if (s_builtSolve == null || s_builtSolve.IsStale(body.PlanId)) return null;
            WaterBodyFlow solution = s_builtSolve.ForPlan(body.PlanId);
            float[] along = solution?.AlongOf(body.PlanId);
            return along == null || along.Length != body.Centerline.Count ? null : solution;
        }

        // The selected draft, drawn highlighted; in the final view only its outline.
        private static void BuildDraftLayer()
        {
            BeginLayer();
            if (s_draftBody != null) AddBody(s_draftBody, 255, selected: true, outlineOnly: Mode == OverlayMode.Final, null, draft: true);
            EndLayer(s_draftLayer);
        }

        private static void BeginLayer()
        {
            s_lines.Clear();
            s_hatch.Clear();
            foreach (MeshBuilder b in s_chevrons) b.Clear();
        }

        private static void EndLayer(Layer layer)
        {
            s_lines.Apply(layer.Lines);
            s_hatch.Apply(layer.Hatch);
            for (int p = 0; p < 3; p++) s_chevrons[p].Apply(layer.Chevrons[p]);
        }

        private static void AddBody(PlanSchematic.Body body, byte alpha, bool selected, bool outlineOnly,
                                    WaterBodyFlow solved = null, bool draft = false)
        {
            // At full alpha the palette colour is used as is; otherwise only its alpha is
            // replaced.
            Color32 ink = alpha == 255 ? (selected ? GoldColor : (body.Kind == PlanKind.Lake ? LakeColor : RiverColor))
                                       : WithAlpha(selected ? GoldColor : (body.Kind == PlanKind.Lake ? LakeColor : RiverColor), alpha);

            float width = selected ? SelectedWidth : BankWidth;
            if (body.Kind == PlanKind.Lake)
            {
                // Lakes are drawn as a closed dashed shore, with 2-unit dashes and 1.2-unit gaps,
                // because they have a shore rather than two banks.
                s_lines.AddDashed(body.Shore, closed: true, width, 2f, HatchPeriod, ink);
            }
            else
            {
                Color32 color = WithAlpha(selected ? GoldColor : RiverColor, alpha);
                s_lines.AddLine(body.LeftBank, body.Closed, width, color);
                s_lines.AddLine(body.RightBank, body.Closed, width, color);
            }

            if (outlineOnly) return;

            // Chevrons are the schematic's flow cue, so their colour is semantic: blue where the water
            // flows, grey where it is still, red where the solved flow runs against the plan.
            Color32 flowing = WithAlpha(RiverColor, alpha);
            Color32 stalled = WithAlpha(StillColor, alpha);
            Color32 colliding = WithAlpha(WarningColor, alpha);
            foreach (PlanSchematic.Chevron c in body.Chevrons)
            {
                Color32 color = solved != null && solved.Against(body.PlanId, c.Sample) ? colliding
                              : c.Still ? stalled
                              : flowing;
                // The chevron's Order picks one of three phase meshes, so neighbouring chevrons
                // are lit in turn and appear to move downstream.
                s_chevrons[c.Order % 3].AddChevron(c, color);
            }

            Color32 band = WithAlpha(FallColor, alpha);
            Color32 missed = WithAlpha(WarningColor, alpha);
            for (int i = 0; i < body.Falls.Count; i++)
            {
                PlanSchematic.FallBand fall = body.Falls[i];
                // The band is white multiplied by the hatch texture, so the stripes keep the fall
                // colour while the vertex alpha dims them with the rest of the layer.
                s_hatch.AddBand(fall, WithAlpha(new Color32(255, 255, 255, 255), alpha), HatchPeriod, out Vector3 normal);

                // The lip and foot edges and both sides, so the band reads as a weir rather than a polygon.
                Vector3 offset = normal * 0.1f;                    // clear of the hatching, which is already here
                s_lines.AddSegment(V(fall.LipLeft) + offset, V(fall.LipRight) + offset, BankWidth, band, normal);
                s_lines.AddSegment(V(fall.FootLeft) + offset, V(fall.FootRight) + offset, BankWidth, band, normal);
                s_lines.AddSegment(V(fall.LipLeft) + offset, V(fall.FootLeft) + offset, BankWidth, band, normal);
                s_lines.AddSegment(V(fall.LipRight) + offset, V(fall.FootRight) + offset, BankWidth, band, normal);

                // Where the falling water lands in its pool is marked in the fall colour, and where it
                // misses in red.
                FallFootprints.Footprint footprint = fall.Emitter == null ? null
                    : FallFootprints.Get(body.PlanId, draft, i, fall.Emitter, body.Liquid);
                // The old footprint is removed first, so a fall whose answer is now null doesn't
                // keep a previous warning label.
                s_footprints.Remove(fall);
                if (footprint != null)
                {
                    s_footprints.Add(fall, footprint);
                    foreach (Float3 point in footprint.Landed) AddCross(V(point), FootprintMark, band);
                    foreach (Float3 point in footprint.Missed) AddCross(V(point), FootprintMark, missed);
                }
            }
        }

        // The latest footprint per fall band, held weakly so bands dropped on a rebuild take their
        // footprints with them.
        private static readonly ConditionalWeakTable<PlanSchematic.FallBand, FallFootprints.Footprint>
            s_footprints = new ConditionalWeakTable<PlanSchematic.FallBand, FallFootprints.Footprint>();

        private static void AddCross(Vector3 centre, float half, Color32 color)
        {
            // At 0.11 the crosses sit above both the lifted band at 0.08 and its edges at 0.1.
            Vector3 at = centre + Vector3.up * 0.11f;     // above the hatching, so the struck bands still read
            s_lines.AddSegment(at + new Vector3(-half, 0f, -half), at + new Vector3(half, 0f, half), 0.12f, color, Vector3.up);
            s_lines.AddSegment(at + new Vector3(-half, 0f, half), at + new Vector3(half, 0f, -half), 0.12f, color, Vector3.up);
        }

        private static Color32 WithAlpha(Color32 color, byte alpha)
        {
            return new Color32(color.r, color.g, color.b, alpha);
        }

        private static Vector3 V(Float3 p)
        {
            return new Vector3(p.X, p.Y, p.Z);
        }

        // Diagonal stripes in the fall colour, for the fall bands.
        private static Texture2D HatchTexture()
        {
            const int W = 32;
            var texture = new Texture2D(W, W, TextureFormat.RGBA32, false) { name = "RiversAndLakes_OverlayHatch" };
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.filterMode = FilterMode.Bilinear;

            var pixels = new Color32[W * W];
            for (int y = 0; y < W; y++)
            {
                for (int x = 0; x < W; x++)
                {
                    // The stripes repeat every 32 pixels, which is one texture width, so the
                    // repeat wrap tiles without a seam; 12 of every 32 diagonal pixels form the
                    // bar.
                    bool bar = ((x + y) % 32) < 12;
                    pixels[(y * W) + x] = new Color32(FallColor.r, FallColor.g, FallColor.b, bar ? (byte)230 : (byte)70);
                }
            }
            texture.SetPixels32(pixels);
            // The texture is made unreadable to free its CPU copy; it cannot be edited after this.
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            return texture;
        }

        # endregion

        # region Labels

        // Labels for every drawn body, an icon per link and the draft's markers. In an edit the plan
        // being changed is drawn from its draft, and everything else is dimmed.
        private static void RebuildLabels(SplineDraft draft, Guid? skip, bool selection)
        {
            s_specs.Clear();
            s_pendingLabel = -1;
            byte alpha = selection ? (byte)(255 * DimAlpha) : (byte)255;

            if (Mode != OverlayMode.Final)
            {
                foreach (PlanSchematic.Body body in s_bodies)
                {
                    if (skip.HasValue && body.PlanId == skip.Value) continue;
                    if (Workspace.Suppresses(body.PlanId)) continue;    // an open re-plan owns this body's volume
                    AddBodyLabels(body, alpha);
                }

                for (int i = 0; i < s_parkedCount; i++)
                {
                    if (s_parked[i].Body != null) AddBodyLabels(s_parked[i].Body, alpha);
                    AddRefusedMarker(s_parked[i].Entry.Draft, parked: true);
                }

                // The selected draft's labels are never dimmed, because it is the thing being
                // edited.
                if (s_draftBody != null) AddBodyLabels(s_draftBody, 255);
            }

            // Links that touch the plan under edit stay at full strength.
            if (Mode != OverlayMode.Final)
            {
                foreach (PlanSchematic.Link link in s_links)
                {
                    // When editing, links that touch the plan under edit stay at full alpha, and
                    // the rest are dimmed with the other bodies.
                    bool touchesEdited = skip.HasValue && link.Touches(skip.Value);
                    s_specs.Add(new LabelSpec
                    {
                        World = V(link.Position) + Vector3.up * Lift,
                        Icon = (int)link.Kind,
                        Color = WithAlpha(new Color32(255, 255, 255, 255), selection && !touchesEdited ? alpha : (byte)255),
                        HasLink = true,
                        Link = link,
                    });
                }
            }

            if (Mode != OverlayMode.Final)
            {
                AddDraftMarkers(draft);
            }

            // The UI may not be there yet; the specs are kept all the same.
            EnsureUi();
            // With no canvas yet, no labels are shown and the count is zero, so picking and
            // placing do nothing until the UI exists.
            if (s_uiRoot == null) { s_labelCount = 0; return; }

            // Pooled and reused rather than destroyed on every rebuild, which would rebuild the canvas too.
            while (s_labels.Count < s_specs.Count) s_labels.Add(CreateLabel());

            for (int i = 0; i < s_labels.Count; i++)
            {
                Label label = s_labels[i];
                // Spare pooled labels are only hidden, not destroyed, so a later rebuild with more
                // specs can reuse them.
                if (i >= s_specs.Count) { SetVisible(label, false); continue; }

                LabelSpec spec = s_specs[i];
                label.Spec = spec;

                bool isIcon = spec.Icon >= 0;
                label.Text.enabled = !isIcon;
                label.Image.enabled = isIcon;
                if (isIcon)
                {
                    // A spec's icon index is a LinkKind cast to int or WarningIcon; it has to stay
                    // within the five sprites in s_icons.
                    label.Image.sprite = s_icons[spec.Icon];
                    label.Image.color = spec.Color;
                }
                else
                {
                    // Assigning the same text still dirties the Text's layout, so it is only set
                    // when it changed.
                    if (label.Text.text != spec.Text) label.Text.text = spec.Text;
                    label.Text.color = spec.Color;
                }

                // A pooled label can have been left scaled up by whichever one pulsed last.
                label.Rect.localScale = Vector3.one;
                // Only the last pulsing spec is remembered; in practice AddDraftMarkers adds at
                // most one.
                if (spec.Pulse) s_pendingLabel = i;
            }
            s_labelCount = s_specs.Count;
        }

        private static void AddBodyLabels(PlanSchematic.Body body, byte alpha)
        {
            // Rivers and lakes are told apart by colour as well as their words.
            Color32 ink = WithAlpha(body.Kind == PlanKind.Lake ? LakeColor : RiverColor, alpha);

            foreach (PlanSchematic.Tag tag in body.Tags)
                s_specs.Add(new LabelSpec { World = V(tag.Position) + Vector3.up * Lift, Offset = new Vector2(0f, 16f), Text = tag.Text, Icon = -1, Color = ink });

            // Each fall gets its label, and a warning in red when part of its water misses the pool.
            Color32 wet = WithAlpha(FallColor, alpha);
            Color32 dry = WithAlpha(WarningColor, alpha);
            foreach (PlanSchematic.FallBand fall in body.Falls)
            {
                s_specs.Add(new LabelSpec { World = V(fall.LabelPosition), Text = fall.Label, Icon = -1, Color = wet });

                // The footprints are the ones AddBody stored on this rebuild, so the committed
                // layer has to be built before the labels read them.
                if (s_footprints.TryGetValue(fall, out FallFootprints.Footprint feet) && feet.MissedShare > 0f)
                {
                    // The percentage is held at least 1, so a tiny miss that rounds to 0 still
                    // reads as a miss. For example a share of 0.004 shows "1% misses its pool".
                    int percent = Mathf.Max(1, Mathf.RoundToInt(feet.MissedShare * 100f));
                    s_specs.Add(new LabelSpec { World = V(fall.LabelPosition), Offset = new Vector2(0f, -18f),
                        Text = percent.ToString(CultureInfo.InvariantCulture) + "% misses its pool", Icon = -1, Color = dry });
                }
            }
        }

        private static void AddDraftMarkers(SplineDraft draft)
        {
            if (draft == null) return;

            if (!EditSession.Active && draft.PendingConnection.HasValue)
            {
                ConnectionFinder.Candidate pending = draft.PendingConnection.Value;
                var chains = draft.Connectable.Chains;
                // The candidate only counts as on water when its chain index is in range and that
                // chain has a polygon; an out-of-range index is treated as land.
                bool onWater = pending.ChainIndex >= 0 && pending.ChainIndex < chains.Count && chains[pending.ChainIndex].Polygon != null;
                Vector3 start = draft.ConnectionFrom;
                PlanSchematic.LinkKind kind = PlanSchematic.KindAt(s_draftBody, new Float3(start.x, start.y, start.z), onWater);
                s_specs.Add(new LabelSpec
                {
                    World = V(pending.Point) + Vector3.up * Lift,
                    Icon = (int)kind,
                    Color = new Color32(255, 255, 255, 255),
                    Pulse = true,
                });
            }

            // A refused draft has no route to draw, so what is wrong with it is said where it is.
            AddRefusedMarker(draft, parked: false);
        }

        // Drawn at the centroid of the draft's knots, with the reason it cannot be applied.
        private static void AddRefusedMarker(SplineDraft draft, bool parked)
        {
            // No marker is drawn without knots, which also keeps the centroid from dividing by
            // zero.
            if (!draft.Refused || draft.Knots.Count <= 0) return;

            Vector3 centroid = Vector3.zero;
            foreach (Vector3 knot in draft.Knots) centroid += knot;
            centroid /= draft.Knots.Count;

            s_specs.Add(new LabelSpec { World = centroid, Icon = WarningIcon, Color = new Color32(255, 255, 255, 255) });
            s_specs.Add(new LabelSpec
            {
                World = centroid, Offset = new Vector2(0f, -24f),
                Text = draft.TooLarge ? "too large: a knot is far off" : draft.SelfIntersecting ? "self-intersecting" : draft.SelfOverlapping ? "overlaps itself"
                     : parked ? "can't apply: select it to see why" : "can't apply: see the panel",
                Icon = -1, Color = WarningColor,
            });
        }

        // In Jotunn's front GUI canvas, behind the other UI on it.
        private static void EnsureUi()
        {
            if (s_uiRoot != null) return;
            GUIManager gui = GUIManager.Instance;
            if (gui == null || GUIManager.CustomGUIFront == null) return;

            // Labels from an earlier root would draw into one that no longer exists.
            s_labels.Clear();

            s_uiRoot = new GameObject("RiversAndLakes_PlanOverlayLabels", typeof(RectTransform), typeof(CanvasGroup));
            var rootRect = (RectTransform)s_uiRoot.transform;
            rootRect.SetParent(GUIManager.CustomGUIFront.transform, false);
            rootRect.anchorMin = Vector2.zero;
            rootRect.anchorMax = Vector2.one;
            rootRect.offsetMin = Vector2.zero;
            rootRect.offsetMax = Vector2.zero;
            // As the first child it draws beneath the other UI on the front canvas.
            rootRect.SetAsFirstSibling();

            var group = s_uiRoot.GetComponent<CanvasGroup>();
            // The labels must not catch clicks; picking is done by screen distance in PickLink
            // instead.
            group.blocksRaycasts = false;
            group.interactable = false;

            // The engine's built-in legacy font, with Jotunn's Valheim font as the fallback.
            try { s_font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); }
            catch (Exception) { s_font = null; }
            if (s_font == null) s_font = gui.AveriaSerifBold;

            // Icons outlive a canvas loss and are only rebuilt after Exit has destroyed them.
            if (s_icons[0] == null) CreateIcons();
        }

        private static Label CreateLabel()
        {
            var go = new GameObject("label", typeof(RectTransform));
            var rect = (RectTransform)go.transform;
            rect.SetParent(s_uiRoot.transform, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.zero;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(200f, 26f);

            var textObj = new GameObject("text", typeof(RectTransform));
            var textRect = (RectTransform)textObj.transform;
            textRect.SetParent(rect, false);
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;

            var text = textObj.AddComponent<Text>();
            text.font = s_font;
            text.fontSize = 15;
            text.fontStyle = FontStyle.Bold;
            text.alignment = TextAnchor.MiddleCenter;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.raycastTarget = false;

            var outline = textObj.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.85f);
            outline.effectDistance = new Vector2(1.2f, -1.2f);

            var glyphObj = new GameObject("glyph", typeof(RectTransform));
            var glyphRect = (RectTransform)glyphObj.transform;
            glyphRect.SetParent(rect, false);
            glyphRect.sizeDelta = new Vector2(26f, 26f);
            var image = glyphObj.AddComponent<Image>();
            image.raycastTarget = false;
            image.preserveAspect = true;

            go.SetActive(false);
            return new Label { Go = go, Rect = rect, Text = text, Image = image };
        }

        private static void SetVisible(Label label, bool visible)
        {
            if (label.Visible == visible) return;
            label.Visible = visible;
            label.Go.SetActive(visible);
        }

        // Runs before the canvases render, after the camera has moved for the frame - which is what
        // makes the labels not lag the world.
        private static void PlaceLabels()
        {
            if (!s_active || s_labelCount == 0) return;
            if (s_camera == null)
            {
                // The game camera is preferred, falling back to Camera.main; when neither exists
                // the labels are not placed for this frame.
                s_camera = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
                if (s_camera == null) return;
            }

            Vector3 eye = s_camera.transform.position;
            // Offsets are given in reference pixels and scaled by the canvas root's scale, so they
            // keep the same size on screen at any resolution scaling.
            float referenceScale = s_uiRoot != null ? s_uiRoot.transform.lossyScale.x : 1f;

            for (int i = 0; i < s_labelCount; i++)
            {
                Label label = s_labels[i];
                if (label.Go == null) continue;

                // Distance is squared, against a fixed range rather than against the camera's angle, so
                // raising or lowering the eye does not change which labels are shown.
                bool near = (label.Spec.World - eye).sqrMagnitude <= LabelDistance * LabelDistance;
                bool visible = near;
                if (visible)
                {
                    Vector3 screen = Utils.WorldToScreenPointScaled(s_camera, label.Spec.World);
                    // A point behind the camera projects with negative z and would otherwise
                    // appear mirrored on screen.
                    visible = screen.z > 0f;                       // behind the camera is not on the screen
                    if (visible)
                    {
                        label.Screen = new Vector2(screen.x + (label.Spec.Offset.x * referenceScale),
                                                   screen.y + (label.Spec.Offset.y * referenceScale));
                        // Rect position is set in screen space, which assumes the canvas is a
                        // screen-space overlay with its anchors at zero.
                        label.Rect.position = new Vector3(label.Screen.x, label.Screen.y, 0f);
                    }
                }
                SetVisible(label, visible);
            }
        }

        #region Icons

        private static void CreateIcons()
        {
            s_icons[(int)PlanSchematic.LinkKind.Tributary]
                = Icon(LinkColor, InkColor, (u, v) => Max(
                    Disk(u, v, 0.32f, 0f, 0.20f),
                    Stroke(u, v, -0.62f, 0f, 0.02f, 0f),
                    Stroke(u, v, 0.02f, 0f, -0.20f, 0.22f),
                    Stroke(u, v, 0.02f, 0f, -0.20f, -0.22f)));

            s_icons[(int)PlanSchematic.LinkKind.Outlet]
                = Icon(LinkColor, InkColor, (u, v) => Max(
                    Disk(u, v, -0.34f, 0f, 0.20f),
                    Stroke(u, v, -0.04f, 0f, 0.62f, 0f),
                    Stroke(u, v, 0.62f, 0f, 0.40f, 0.22f),
                    Stroke(u, v, 0.62f, 0f, 0.40f, -0.22f)));

            s_icons[(int)PlanSchematic.LinkKind.Dam]
                = Icon(LinkColor, InkColor, (u, v) => Max(
                    Stroke(u, v, -0.50f, 0.32f, 0.50f, 0.32f),
                    Stroke(u, v, 0f, 0.32f, 0f, -0.52f),
                    0f, 0f));

            s_icons[(int)PlanSchematic.LinkKind.Fall]
                = Icon(LinkColor, InkColor, (u, v) => Max(
                    Ring(u, v, 0f, 0.52f, 0.12f),
                    Stroke(u, v, 0f, 0.40f, 0f, -0.55f),
                    Stroke(u, v, -0.30f, 0.22f, 0.30f, 0.22f),
                    Max(
                        Stroke(u, v, 0f, -0.55f, -0.45f, -0.20f),
                        Stroke(u, v, 0f, -0.55f, 0.45f, -0.20f),
                        0f, 0f)));

            s_icons[WarningIcon]
                = Icon(WarningColor, new Color32(255, 255, 255, 255), (u, v) => Max(
                    Stroke(u, v, 0f, 0.48f, 0f, -0.08f),
                    Disk(u, v, 0f, -0.42f, 0.12f),
                    0f, 0f));
        }

        // Fill disc with a dark, hard-edged symbol.
        private static Sprite Icon(Color32 fill, Color32 ink, Func<float, float, float> symbol)
        {
            var texture = new Texture2D(IconSize, IconSize, TextureFormat.RGBA32, false) { name = "RiversAndLakes_OverlayIcon" };
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;

            var pixels = new Color32[IconSize * IconSize];
            for (int y = 0; y < IconSize; y++)
            {
                for (int x = 0; x < IconSize; x++)
                {
                    // Antialiased by analytic coverage rather than MSAA or a distance field: no shader
                    // work at runtime.
                    float u = ((x + 0.5f) * 2f * IconPixel) - 1f;
                    float v = ((y + 0.5f) * 2f * IconPixel) - 1f;
                    float radius = Mathf.Sqrt((u * u) + (v * v));

                    // The disc fades out at radius 0.95, and the ink rim runs from 0.84 outwards,
                    // which gives a dark ring inside the edge.
                    float disc = Coverage(0.95f - radius);
                    float glyph = Mathf.Max(Coverage(radius - 0.84f), symbol(u, v));

                    Color32 color = Color32.Lerp(fill, ink, glyph);
                    color.a = (byte)(disc * 255f);
                    pixels[(y * IconSize) + x] = color;
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            s_iconTextures.Add(texture);

            return Sprite.Create(texture, new Rect(0f, 0f, IconSize, IconSize), new Vector2(0.5f, 0.5f), 100f);
        }

        // A linear ramp of coverage across the boundary.
        private static float Coverage(float signedInside)
        {
            // Coverage is 0.5 on the boundary and reaches 0 or 1 half a pixel either side; one
            // pixel is 2/48 in u-v units, which is IconPixel*2, so the ramp spans about half a
            // pixel.
            return Mathf.Clamp01((signedInside / IconPixel) + 0.5f);
        }

        private static float Max(float a, float b, float c, float d)
        {
            return Mathf.Max(Mathf.Max(a, b), Mathf.Max(c, d));
        }

        private static float Disk(float u, float v, float cx, float cy, float radius)
        {
            return Coverage(radius - Mathf.Sqrt(((u - cx) * (u - cx)) + ((v - cy) * (v - cy))));
        }

        private static float Ring(float u, float v, float cx, float cy, float radius)
        {
            // The ring's half-thickness is 0.064 on either side of the radius.
            return Coverage(0.064f - Mathf.Abs(Mathf.Sqrt(((u - cx) * (u - cx)) + ((v - cy) * (v - cy))) - radius));
        }

        private static float Stroke(float u, float v, float ax, float ay, float bx, float by)
        {
            float dx = bx - ax;
            float dy = by - ay;
            // The stroke's ends must differ; if they were equal, the division would be zero over
            // zero and the stroke would be NaN.
            float t = Mathf.Clamp01((((u - ax) * dx) + ((v - ay) * dy)) / ((dx * dx) + (dy * dy)));
            float cx = u - (ax + (t * dx));
            float cy = v - (ay + (t * dy));
            // StrokeHalf of 0.08 gives strokes 0.16 wide, which is about 4 pixels at IconSize 48.
            return Coverage(StrokeHalf - Mathf.Sqrt((cx * cx) + (cy * cy)));
        }

        #endregion

        private struct LabelSpec
        {
            public Vector3 World;
            public Vector2 Offset;          // screen pixels, applied after projection
            public string Text;
            public int Icon;                // index into s_icons, or -1 for a plain text label
            public Color32 Color;
            public bool Pulse;
            public bool HasLink;
            public PlanSchematic.Link Link;
        }

        private sealed class Label
        {
            public GameObject Go;
            public RectTransform Rect;
            public Text Text;
            public Image Image;
            public LabelSpec Spec;
            public bool Visible;
            public Vector2 Screen;
        }

        #endregion

        # region MeshBuilder

        // Collects one layer's geometry and uploads it into a mesh filter's mesh, which is why the
        // committed and draft layers are cleared and rebuilt wholesale rather than patched.
        private sealed class MeshBuilder
        {
            private readonly List<Vector3> vertices = new List<Vector3>();
            private readonly List<Color32> colors = new List<Color32>();
            private readonly List<Vector4> uvs = new List<Vector4>();
            private readonly List<int> triangles = new List<int>();

            private static readonly Vector4 Zero4 = Vector4.zero;

            public void Clear()
            {
                vertices.Clear();
                colors.Clear();
                uvs.Clear();
                triangles.Clear();
            }

            // Clears and gives back the lists' capacity, so no geometry of the last workspace is held
            // between sessions. Safe because Apply copies the lists into the mesh.
            public void Release()
            {
                Clear();
                vertices.TrimExcess();
                colors.TrimExcess();
                uvs.TrimExcess();
                triangles.TrimExcess();
            }

            // Two triangles a-b-c and a-c-d, one colour, and a uv per corner.
            private void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color32 color,
                              Vector4 ua, Vector4 ub, Vector4 uc, Vector4 ud)
            {
                int i = vertices.Count;
                vertices.Add(a);
                vertices.Add(b);
                vertices.Add(c);
                vertices.Add(d);
                colors.Add(color);
                colors.Add(color);
                colors.Add(color);
                colors.Add(color);
                uvs.Add(ua);
                uvs.Add(ub);
                uvs.Add(uc);
                uvs.Add(ud);
                triangles.Add(i);
                triangles.Add(i + 1);
                triangles.Add(i + 2);
                triangles.Add(i);
                triangles.Add(i + 2);
                triangles.Add(i + 3);
            }

            public void AddLine(List<Float3> points, bool closed, float width, Color32 color)
            {
                int count = points.Count;
                if (count < 2) return;

                // A closed line has one more leg, from the last point back to the first.
                int legs = closed ? count : count - 1;
                var prevLeft = default(Vector3);
                var prevRight = default(Vector3);
                var firstLeft = default(Vector3);
                var firstRight = default(Vector3);

                for (int k = 0; k <= legs; k++)
                {
                    int i = k % count;
                    Vector3 side = SideAt(points, i, closed) * (width * 0.5f);
                    Vector3 p = V(points[i]) + Vector3.up * Lift;

                    Vector3 left = p - side;
                    Vector3 right = p + side;

                    if (k == 0) { firstLeft = left; firstRight = right; }
                    else
                    {
                        // The closing leg reuses the first edge's exact corners, so floating error
                        // can't open a crack at the seam.
                        if (closed && k == legs) { left = firstLeft; right = firstRight; }
                        Quad(prevLeft, left, right, prevRight, color, Zero4, Zero4, Zero4, Zero4);
                    }

                    prevLeft = left;
                    prevRight = right;
                }
            }

            // The horizontal perpendicular to the chord between a point's neighbours, or to the end
            // segment at an open line's ends - so a closed ring has no seam.
            private static Vector3 SideAt(List<Float3> points, int k, bool closed)
            {
                int count = points.Count;
                int before = closed ? (k - 1 + count) % count : Math.Max(0, k - 1);
                int after = closed ? (k + 1) % count : Math.Min(count - 1, k + 1);

                Vector3 tangent = new Vector3(points[after].X - points[before].X, 0f, points[after].Z - points[before].Z);
                // A degenerate tangent, from coincident neighbours, falls back to a fixed side
                // rather than normalising zero into NaN.
                if (tangent.sqrMagnitude < 1e-8f) return Vector3.right;

                tangent.Normalize();
                return new Vector3(tangent.z, 0f, -tangent.x);
            }

            public void AddDashed(List<Float3> points, bool closed, float width, float dash, float gap, Color32 color)
            {
                int count = points.Count;
                if (count < 2) return;
                int legs = closed ? count : count - 1;
                float period = dash + gap;
                // The phase carries across legs, so dashes continue around corners instead of
                // restarting on every leg.
                float phase = 0f;

                for (int leg = 0; leg < legs; leg++)
                {
                    Vector3 from = V(points[leg]) + Vector3.up * Lift;
                    Vector3 to = V(points[(leg + 1) % count]) + Vector3.up * Lift;
                    float length = Vector3.Distance(from, to);
                    float start = 0f;
                    while (start < length)
                    {
                        bool inDash = phase < dash;
                        float run = Mathf.Min(length - start, inDash ? dash - phase : period - phase);
                        if (inDash && run > 0.0001f)
                            AddSegment(Vector3.Lerp(from, to, start / length),
                                        Vector3.Lerp(from, to, (start + run) / length), width, color, Vector3.up);
                        start += run;
                        phase += run;
                        // The small tolerance stops float drift from leaving a near-zero run that
                        // would stall the loop.
                        if (phase >= period - 1e-5f) phase = 0f;
                    }
                }
            }

            public void AddSegment(Vector3 a, Vector3 b, float width, Color32 color, Vector3 normal)
            {
                Vector3 along = b - a;

                // The cross product is zero when the segment lies along the normal, which also means the
                // quad it would form has no area to draw - a zero-area edge, so skipping is exact.
                Vector3 side = Vector3.Cross(normal, along);
                if (side.sqrMagnitude < 1e-10f) return;

                side = side.normalized * (width * 0.5f);
                Quad(a - side, b - side, b + side, a + side, color, Zero4, Zero4, Zero4, Zero4);
            }

            public void AddChevron(PlanSchematic.Chevron chevron, Color32 color)
            {
                Vector3 centre = V(chevron.Position) + Vector3.up * Lift;
                Vector3 direction = new Vector3(chevron.Direction.X, 0f, chevron.Direction.Z);
                Vector3 across = new Vector3(direction.z, 0f, -direction.x);
                float size = chevron.Size;

                // Apex ahead, arms swept back - so it points downstream without drawing any text.
                Vector3 apex = centre + (direction * size * 0.5f);
                Vector3 left = centre - (direction * size * 0.5f) - (across * size * 0.7f);
                Vector3 right = centre - (direction * size * 0.5f) + (across * size * 0.7f);
                Vector3 shaft = direction * (size * 0.4f);

                Quad(left, apex, apex - shaft, left - shaft, color, Zero4, Zero4, Zero4, Zero4);
                Quad(apex, right, right - shaft, apex - shaft, color, Zero4, Zero4, Zero4, Zero4);
            }

            // The band's quad, lifted along its upward normal, with uvs giving the lip, foot and middle
            // lengths in hatch periods.
            public void AddBand(PlanSchematic.FallBand band, Color32 color, float period, out Vector3 normal)
            {
                Vector3 top = V(band.LipLeft);
                Vector3 topNext = V(band.LipRight);
                Vector3 bottom = V(band.FootLeft);
                Vector3 bottomNext = V(band.FootRight);

                normal = Vector3.Cross(bottom - top, topNext - top);
                if (normal.sqrMagnitude < 1e-8f) normal = Vector3.up;
                normal = normal.normalized;
                // The normal is flipped to point upwards, so the lift always moves the band above
                // the surface whatever the corner winding.
                if (normal.y < 0f) normal = -normal;

                Vector3 lift = normal * Lift;
                float lipSpan = Vector3.Distance(top, topNext) / period;
                float footSpan = Vector3.Distance(bottom, bottomNext) / period;
                float mid = Vector3.Distance((top + topNext) * 0.5f, (bottom + bottomNext) * 0.5f) / period;

                Quad(top + lift, topNext + lift, bottomNext + lift, bottom + lift, color,
                     new Vector4(0f, 0f, 0f, 0f), new Vector4(lipSpan, 0f, 0f, 0f),
                     new Vector4(footSpan, mid, 0f, 0f), new Vector4(0f, mid, 0f, 0f));
            }

            public void Apply(MeshFilter filter)
            {
                if (filter == null) return;

                Mesh mesh = filter.sharedMesh;
                if (triangles.Count == 0)
                {
                    // An empty layer is hidden rather than uploaded; its old mesh stays allocated
                    // but is not drawn.
                    filter.gameObject.SetActive(false);
                    return;
                }

                if (mesh == null)
                {
                    mesh = new Mesh { name = filter.name };
                    mesh.MarkDynamic();
                    filter.sharedMesh = mesh;
                }

                // The mesh is cleared before the index format is set, because the format cannot
                // change while it holds triangles that need the other format.
                mesh.Clear();

                // Large bodies can exceed 65535 vertices, which a 16-bit index buffer cannot address.
                mesh.indexFormat = vertices.Count > 65535
                    ? UnityEngine.Rendering.IndexFormat.UInt32
                    : UnityEngine.Rendering.IndexFormat.UInt16;

                mesh.SetVertices(vertices);
                mesh.SetColors(colors);
                mesh.SetUVs(0, uvs);
                mesh.SetTriangles(triangles, 0);
                mesh.RecalculateBounds();

                filter.gameObject.SetActive(true);
            }
        }

        #endregion

        #region Layers

        private sealed class Layer
        {
            public MeshFilter Lines;
            public MeshFilter Hatch;
            public readonly MeshFilter[] Chevrons = new MeshFilter[3];
        }

        #endregion
    }
}
