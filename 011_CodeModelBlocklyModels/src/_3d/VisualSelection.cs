/*
 * Turns mouse and keyboard input over the 3D view into edits of the block program that describes
 * the model, and draws the snap markers, axis guides and help text that go with it.
 * UpdateSelection sends each frame to one handler per SelectionMode. Hover picks layers and snap
 * points and starts the other modes. Drag and transform handlers preview a change by rewriting
 * layer worlds, keeping the originals in OriginalLayerWorlds; on confirm they write blocks inside
 * a blockManager transaction and then call SetModelWorld. Render reads the same fields, and both
 * it and UpdateSelection hold BProject.UserSelection.UpdateRenderLock. LoadContent must run first,
 * since it supplies the camera, circle texture and point effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using Sandbox.Utilities;

using SandboxLib;
using SandboxLib.Input.Keyboard;
using SandboxLib.Input.Mouse;
using SandboxLib.Foundations;
using SandboxLib.MathSpace;
using SandboxLib.Render;
using SandboxLib.Render._2D;

using CodeModel.Blockly.Models.Compose;
using CodeModel.Blockly.Virtual;
using SandboxLib.Utilities;
using SandboxLib.Shapes._3D;
using Ode.Model;
using SandboxLib.Cache;
using CodeModel.Blockly;
using Newtonsoft.Json;
using System.Collections.Immutable;

using Keyboard = SandboxLib.Input.Keyboard.Keyboard;

namespace CodeModel.Blockly.Models._3d
{
    /// <summary>
    /// Holds all interaction state as instance fields, so one instance serves one view. Each
    /// SelectionMode has its own group of fields, which are reset by ClearSelection, ChangeMode or
    /// EndTransformMode.
    /// </summary>
    public class VisualSelection
    {
        /// <summary>
        /// Exactly one mode is active at a time. Hover is the idle state, every other mode returns
        /// to Hover when it ends, and each value maps to one Handle method in UpdateSelection.
        /// </summary>
        public enum SelectionMode
        {
            Hover,
            DraggingMarker,
            Scale,
            Rotation,
            Translation,
            New,
        }

        /// <summary>
        /// Owns the undo history (Transactions) and the open workspaces that every committed edit
        /// goes through; ClearAllForNewProject replaces it, which drops that history.
        /// </summary>
        VirtualBlockManager blockManager = new VirtualBlockManager();

        OldCamera camera;

        /// <summary>
        /// Editing needs a loaded root layer and is disabled while physics runs. When this is
        /// false, UpdateSelection only handles F1/F12, and Render skips markers and guides but
        /// still draws the text.
        /// </summary>
        bool CanVisualSelect => BProject.UserSelection?.rootLayer != null && !BProject.PhysicsOn;

        Texture2D circleTexture;
        /// <summary>
        /// Flips Y so that view-space positions from ToViewSpace line up with sprite-batch
        /// coordinates, where Y grows downward; it is used in both ToViewSpace and the billboard
        /// effect's World.
        /// </summary>
        Matrix invertY = Matrix.CreateScale(1, -1, 1);
        BasicEffect billboardPointffect;
        bool showControls = true;
        string text;
        Vector2 textSize;
        Color textBrush = Color.White;

        MouseRay mouseRay;
        Keyboard keyb;
        int controlWidth;
        int controlHeight;
        /// <summary>
        /// Computed once per UpdateSelection by comparing against lastMousePosition. Hover, drag
        /// and transform updates only recompute when it is true, which keeps picking and previews
        /// from running on idle frames.
        /// </summary>
        bool mouseMovedThisFrame;
        Point lastMousePosition;

        SpriteFont Font => JitterDemo.Display.font2;
        SpriteFont LargeFont => JitterDemo.Display.font1;

        SelectionMode selectionMode = SelectionMode.Hover;

        /// <summary>
        /// Records each layer's CombinedWorld before the first preview change of a drag or
        /// transform. Later deltas are applied to these stored values, and a cancel restores them
        /// through ResetLayersToOriginalWorlds.
        /// </summary>
        Dictionary<ComposeRuntimeLayer, SRTMatrix> OriginalLayerWorlds = new Dictionary<ComposeRuntimeLayer, SRTMatrix>();

        /// <summary>
        /// Caches one pick buffer per mesh so PickLayer converts each mesh only once.
        /// ClearSelection empties the cache.
        /// </summary>
        Dictionary<BMesh, BMeshBuffer> pickBuffers = new Dictionary<BMesh, BMeshBuffer>();

        #region Selection

        /// <summary>
        /// Layers whose snap points are drawn and can be grabbed. SelectLayerAndPoint resets it to
        /// the base pattern layer of the selection, and a click can add the hovered layers to it.
        /// </summary>
        HashSet<PatternLayer> selected_allLayers = new HashSet<PatternLayer>();

        /// <summary>
        /// Set while a layer is selected through one of its markers. N (New mode) is offered only
        /// when it is non-null, and its index in its layer's UserPoints is reused on every
        /// occurrence.
        /// </summary>
        VisualSnapPoint selected_point = null;

        PatternLayer selected_layer = null;

        HashSet<PatternLayer> hover_allLayers = new HashSet<PatternLayer>();

        PatternLayer hover_layer = null;

        VisualSnapPoint hover_mainPoint = null;

        #endregion

        #region Drag Marker

        Point drag_mouseStartPoint = Point.Zero;
        /// <summary>
        /// Layers currently retextured for the drag: the source list shows the dragged layer in
        /// yellow, the target list shows the hovered target in green, or in red when attaching it
        /// would recurse.
        /// </summary>
        List<PatternLayer> drag_highlightedSourceLayers = new List<PatternLayer>();
        List<PatternLayer> drag_highlightedTargetLayers = new List<PatternLayer>();
        VisualSnapPoint drag_mainPoint = null;

        /// <summary>
        /// The layer actually moved by a drag. GetMoveLayer can return a parent composition or
        /// nested pattern root, so this may differ from drag_mainPoint.Layer.
        /// </summary>
        ComposeRuntimeLayer dragLayer = null;

        /// <summary>
        /// The target point from the last successful pick. It stays null when no point was picked,
        /// and UpdateBlocklyOnMouseDragEnd then writes nothing.
        /// </summary>
        VisualSnapPoint drag_otherPoint = null;

        #endregion

        #region Scale / Rotation / Translation

        // common 
        ComposeRuntimeLayer transform_layer;
        /// <summary>
        /// Mouse ray taken on the last Hover frame before S, R or T was pressed. It is the
        /// reference for the start point and is reused when the axis lock changes.
        /// </summary>
        Ray transform_mouseRayStart;
        Vector3 transform_mouseStartPoint;
        /// <summary>
        /// Pivot for all transforms: the layer's world translation plus its source marker position,
        /// so scaling and rotating happen around the attach marker.
        /// </summary>
        Vector3 transform_origin;
        /// <summary>
        /// Distance from the origin to the start point. Scale is the current distance divided by
        /// this, so moving the mouse back to the start distance gives 1.
        /// </summary>
        float transform_initialLength;
        /// <summary>
        /// Shown code only ever sets this to All, X, Y or Z, never to a combination of axes.
        /// </summary>
        AxisMode transform_axes = AxisMode.All;
        /// <summary>
        /// Scale factor applied to a mesh's bounding box in GetMeshAABBWithPadding, so the cheap
        /// box test in PickLayer accepts more rays than the mesh itself.
        /// </summary>
        float aabbPadding = 10;

        // render
        Vector3? transformMousePoint = null;
        Matrix transform_renderTransform = Matrix.Identity;
        /// <summary>
        /// Set only when a single axis is locked; Render then draws a long line along it through
        /// the origin.
        /// </summary>
        Vector3? transform_renderAxis = null;
        Color transform_renderAxisBrush;

        // scale
        Vector3 scale_lastDelta;

        // rotation
        Quaternion rot_localRotation;

        // translation
        Vector3 trans_lastDelta;

        #endregion

        #region New

        /// <summary>
        /// Candidate blocks for New mode, built by CreateNewBlockScrollList when N is pressed;
        /// new_scrollIndex is -1 until the first preview has been built.
        /// </summary>
        List<BlocklyBlock> new_scrollList = null;
        int new_scrollIndex = -1;

        /// <summary>
        /// Preview layers for the current New-mode block, one per occurrence of the target layer.
        /// RunPatternComposeBlock rebuilds it whenever the block changes.
        /// </summary>
        List<NewLayer> newLayers = new List<NewLayer>();

        /// <summary>
        /// Pairs a preview layer with where it should attach: its first user point goes onto the
        /// point at the chosen index of the parent pattern's UserPoints, and TempRenderModels are
        /// the extra render models added only for the preview.
        /// </summary>
        public class NewLayer
        {
            public readonly ComposeRuntimeLayer Layer;
            public readonly PatternLayer ParentLayer;
            public readonly List<RenderModel> TempRenderModels;
            public readonly VisualSnapPoint SourcePoint;
            public readonly VisualSnapPoint TargetPoint;

            /// <summary>
            /// selectedPointIndex must be a valid index into parentLayer.UserPoints, and the
            /// layer's base pattern must have at least one user point, because First() throws on an
            /// empty sequence.
            /// </summary>
            public NewLayer(ComposeRuntimeLayer layer, PatternLayer parentLayer, int selectedPointIndex)
            {
                this.Layer = layer;

                this.ParentLayer = parentLayer;
                this.TempRenderModels = new List<RenderModel>();

                SourcePoint = layer.BasePatternLayer.UserPoints.First();
                TargetPoint = parentLayer.UserPoints[selectedPointIndex];
            }
        }

        #endregion

        /// <summary>
        /// Resets every mode's state under the render lock so Render never sees a half-cleared
        /// selection. It ends by switching to Hover, which rebuilds the help text.
        /// </summary>
        public void ClearSelection()
        {
            lock (BProject.UserSelection.UpdateRenderLock)
            {
                hover_layer = null;
                hover_allLayers.Clear();
                hover_mainPoint = null;

                SelectLayerAndPoint(null, null);
                pickBuffers.Clear();

                drag_mouseStartPoint = Point.Zero;
                drag_mainPoint = null;
                dragLayer = null;
                drag_otherPoint = null;
                OriginalLayerWorlds.Clear();

                // Neutral values: a scale delta of one, an identity rotation and a zero
                // translation, so committing right after a reset would change nothing.
                scale_lastDelta = Vector3.One;
                rot_localRotation = Quaternion.Identity;
                trans_lastDelta = Vector3.Zero;

                transform_layer = null;
                transform_axes = AxisMode.All;
                transform_renderTransform = Matrix.Identity;

                new_scrollIndex = -1;
                // A new list is assigned rather than the old one cleared. Preview layers still
                // held in the old list are not removed from the scene here.
                newLayers = new List<NewLayer>();

                ChangeMode(SelectionMode.Hover);
            }
        }

        public void ClearAllForNewProject()
        {
            ClearSelection();
            // The manager is replaced after ClearSelection, so the undo history and open
            // workspaces of the old project are dropped.
            blockManager = new VirtualBlockManager();
        }

        public void LoadContent(Microsoft.Xna.Framework.Content.ContentManager content, Sandbox.Utilities.OldCamera camera)
        {
            circleTexture = content.Load<Texture2D>("circle");
            // Draws the marker sprites with texture and vertex colour. DrawHoverUserPoints sets
            // its World, View and Projection on every draw.
            billboardPointffect = new BasicEffect(DI.Import<GraphicsDevice>()) { TextureEnabled = true, VertexColorEnabled = true };
            this.camera = camera;

            // Resets the selection state now that the camera is known, which puts the object in
            // Hover mode with its help text built.
            ClearSelection();
        }

        /// <summary>
        /// Stores the frame's inputs and viewport size in fields, since the mode handlers and
        /// picking helpers read them from there instead of taking parameters.
        /// </summary>
        public void UpdateSelection(MouseRay mouseRay, Keyboard keyb, int controlWidth, int controlHeight)
        {
            this.mouseRay = mouseRay;
            this.keyb = keyb;
            this.controlWidth = controlWidth;
            this.controlHeight = controlHeight;
            // Compared before the handlers run and saved after them, so each frame sees movement
            // relative to the previous processed frame.
            mouseMovedThisFrame = mouseRay.mouse.curState.Position != lastMousePosition;

            #region Main Input handling

            // F1 and F12 are read before the CanVisualSelect check, so help toggling and developer
            // tools work even with no model loaded or while physics runs.
            if (keyb.WasPressed(Keys.F1))
            {
                showControls = !showControls;
                UpdateTextForMode();
            }
            else if (keyb.WasPressed(Keys.F12))
            {
                BProject.Instance.ShowHideDevTools();
            }

            #endregion

            if (!CanVisualSelect)
            {
                return;
            }

            // Render takes the same lock, so the mode switch and the layer worlds it edits are
            // never drawn halfway through a change.
            lock (BProject.UserSelection.UpdateRenderLock)
            {
                switch (selectionMode)
                {
                    case SelectionMode.Hover:
                        HandleHoverMode();
                        break;
                    case SelectionMode.DraggingMarker:
                        HandleDragMode();
                        break;
                    case SelectionMode.Scale:
                        HandleScaleMode();
                        break;
                    case SelectionMode.Rotation:
                        HandleRotationMode();
                        break;
                    case SelectionMode.Translation:
                        HandleTranslationMode();
                        break;
                    case SelectionMode.New:
                        HandleNewMode();
                        break;
                }

                // Updated only on frames that reach the handlers. After a period with
                // CanVisualSelect false, the next frame compares against the older position.
                lastMousePosition = mouseRay.mouse.curState.Position;
            }
        }

        #region HandleHoverMode

        /// <summary>
        /// Idle mode. It refreshes hover on mouse movement and, unless the root is a bare pattern,
        /// handles undo, clicks to select or start a drag, S/R/T to enter a transform mode and N to
        /// enter New mode.
        /// </summary>
        void HandleHoverMode()
        {
            if (mouseMovedThisFrame)
            {
                UpdateHoverSelection();
            }

            // A root that is a single PatternLayer offers hovering only; no selection, drag,
            // transform or New input is read.
            if (BProject.UserSelection.rootLayer is PatternLayer)
            {
                hover_mainPoint = null;
            }
            else
            {
                #region Input

                if (UndoPressed(keyb))
                {
                    blockManager.UndoLastTransaction();
                    UpdateTextForMode();
                }

                // new point selection and drag
                // Start Dragging Active Marker
                if (mouseRay.mouse.ButtonDown(MouseButton.Left))
                {
                    // if selected_layer is a surface and we are dragging a marker
                    // only drag from the selected object if they have been selected.
                    if (hover_mainPoint != null
                        && (selected_allLayers.Count == 0 || selected_allLayers.Any(s => s.UserPoints.Contains(hover_mainPoint))))
                    {
                        // The hovered point becomes the selection, and transform_layer is set too,
                        // so S/R/T also work right after the drag ends.
                        SelectLayerAndPoint(hover_mainPoint.Layer, hover_mainPoint);
                        transform_layer = GetMoveLayer(selected_layer);
                        drag_mainPoint = hover_mainPoint;
                        dragLayer = GetMoveLayer(hover_mainPoint.Layer);
                        drag_mouseStartPoint = mouseRay.mouse.curState.Position;

                        // A mirrored layer cannot be dragged. The selection is still kept and only
                        // a status message is shown; the mode stays Hover.
                        if (dragLayer.CombinedOptions.HasMirror)
                        {
                            BProject.Instance.DispatchStatus($"Unable to drag layer as it is mirrored: {dragLayer.Path()}");
                        }
                        else
                        {
                            ChangeMode(SelectionMode.DraggingMarker);
                        }
                    }
                    else
                    {
                        // Clicking empty space passes a null layer, which clears the selection.
                        // Adding hover_allLayers to the HashSet ignores the layer
                        // SelectLayerAndPoint just added.
                        SelectLayerAndPoint(hover_layer, null);
                        selected_allLayers.AddRange(hover_allLayers);
                        transform_layer = GetMoveLayer(selected_layer);
                        UpdateTextForMode();
                    }
                }

                // CanTransformLayer excludes the root, its first child and mirrored layers. The
                // origin and the start ray are refreshed every Hover frame, so they match the
                // frame on which S/R/T is pressed.
                if (transform_layer != null && CanTransformLayer(transform_layer, BProject.UserSelection.rootLayer))
                {
                    transform_origin = transform_layer.CombinedWorld.FinalTranslation + transform_layer.sourceMarkerPos.value;
                    transform_mouseRayStart = mouseRay.Ray;

                    if (keyb.WasPressed(Keys.S))
                    {
                        // Scale and rotation use the camera-facing or axis plane, while
                        // translation passes true to get a plane that contains the locked axis;
                        // see GetTransformPlaneNormal.
                        transform_mouseStartPoint = GetTransformRayPlaneIntersectionStartPoint(false);
                        transform_initialLength = (transform_mouseStartPoint - transform_origin).Length();
                        // Only scale orients the axis guide by the layer's rotation; rotation and
                        // translation draw it in world axes.
                        transform_renderTransform = Matrix.CreateFromQuaternion(transform_layer.CombinedWorld.rotation);
                        ChangeMode(SelectionMode.Scale);
                    }
                    else if (keyb.WasPressed(Keys.R))
                    {
                        transform_mouseStartPoint = GetTransformRayPlaneIntersectionStartPoint(false);
                        transform_renderTransform = Matrix.Identity;
                        ChangeMode(SelectionMode.Rotation);
                    }
                    else if (keyb.WasPressed(Keys.T))
                    {
                        transform_mouseStartPoint = GetTransformRayPlaneIntersectionStartPoint(true);
                        transform_renderTransform = Matrix.Identity;
                        ChangeMode(SelectionMode.Translation);
                    }
                }

                // selectionMode is checked again because S/R/T above may already have left Hover
                // on this frame. An empty candidate list leaves the mode unchanged.
                if (selectionMode == SelectionMode.Hover
                    && selected_point != null
                    && keyb.WasPressed(Keys.N))
                {
                    new_scrollList = CreateNewBlockScrollList(selected_point.Layer);
                    new_scrollIndex = -1;

                    if (new_scrollList.Count > 0)
                    {
                        ChangeMode(VisualSelection.SelectionMode.New);
                    }
                }

                #endregion
            }
        }

        /// <summary>
        /// Finds the marker under the mouse, or otherwise the layer under it. With a selection,
        /// only the selected layers' points are candidates, and a hit ends the method early,
        /// leaving hover_layer as it was.
        /// </summary>
        void UpdateHoverSelection()
        {
            #region Check if a point is selected and highlighted

            if (selected_allLayers.Count > 0)
            {
                float minPointDist = float.MaxValue;
                VisualSnapPoint foundPoint = null;

                foreach (var l in selected_allLayers)
                {
                    foreach (var p in l.UserPoints)
                    {
                        // Nearest by squared distance from the point to the 3D mouse ray, so the
                        // winner can still be far from the cursor on screen. The pixel test below
                        // rejects that case.
                        if (CheckIfPointIsCloser3d(p, ref minPointDist))
                        {
                            foundPoint = p;
                        }
                    }
                }

                if (foundPoint != null)
                {
                    // Projects the winner to the control's viewport; the check below keeps it only
                    // within 10 pixels (squared 100) of the cursor. For example, a 6 by 8 pixel
                    // offset gives 100 and is rejected.
                    Vector2 pointPos = GetViewport(DI.Import<GraphicsDevice>()).Project(foundPoint.WorldPosition.value, camera.ProjectionMatrix, camera.ViewMatrix, Matrix.Identity).XY();
                    var distTo2d = Vector2.DistanceSquared(pointPos, mouseRay.mouse.curState.Position.ToVector2());
                    if (distTo2d < 10 * 10)
                    {
                        hover_mainPoint = foundPoint;
                        return;
                    }
                }
            }
            hover_mainPoint = null;

            #endregion

            #region Check if an object in the model is highlighted for selection

            hover_layer = PickLayer(mouseRay);
            // With no selection, the hovered layer's nearest point is taken without the pixel
            // limit, so some point is always highlighted while a layer is hovered.
            if (hover_layer != null && selected_layer == null)
            {
                float minPointDist = float.MaxValue;
                foreach (var p in hover_layer.UserPoints)
                {
                    if (CheckIfPointIsCloser3d(p, ref minPointDist))
                    {
                        hover_mainPoint = p;
                    }
                }
            }

            #endregion

            #region Set the selected object

            hover_allLayers.Clear();
            if (hover_layer != null)
            {
                hover_allLayers.Add(hover_layer);
            }

            #endregion
        }

        /// <summary>
        /// Finds the selectable layer whose mesh the mouse ray hits closest. Returns null when
        /// nothing is hit, and the nested pattern root when the hit layer is a nested pattern.
        /// </summary>
        PatternLayer PickLayer(MouseRay mouseRay)
        {
            PatternLayer hoverLayer = null;
            float minLineDist = float.MaxValue;

            foreach (var layer in BProject.UserSelection.rootLayer.AllSelectableLayers(true))
            {
                var mbuffer = layer.MeshOrCSGMesh;
                if (mbuffer == null)
                {
                    continue;
                }

                Ray ray = mouseRay.Ray;
                // Moves the ray into the layer's local space, so the mesh's untransformed vertices
                // and bounding box can be tested directly.
                Matrix inverse = Matrix.Invert(layer.CombinedWorld.TransformMat);
                ray.Position = Vector3.Transform(ray.Position, inverse);
                ray.Direction = Vector3.TransformNormal(ray.Direction, inverse);

                // A cheap box rejection before the polygon test. The padded box accepts more rays,
                // and those are then decided exactly by PolygonPicker.
                var aabb = GetMeshAABBWithPadding(mbuffer);
                if (ray.Intersects(aabb) == null)
                {
                    continue;
                }

                if (!pickBuffers.TryGetValue(mbuffer, out var buffer))
                {
                    buffer = mbuffer.ToBuffer(mbuffer.Owner, false, false);
                    pickBuffers.Add(mbuffer, buffer);
                }

                // The vertices are already local, so the picker gets an identity world; the
                // smallest hit distance over all layers decides which layer wins.
                float? dist = PolygonPicker.Pick(ray, Matrix.Identity, buffer.Builder.Indicies.InternalArray, buffer.Builder.Indicies.FilledLength, i => buffer.Builder.Vertices[i].Position.Value).IntersectionDistance;
                if (dist != null && dist < minLineDist)
                {
                    minLineDist = dist.Value;
                    hoverLayer = layer;
                }
            }

            // return the PatternLayer if we are over a nested pattern
            if (hoverLayer != null && hoverLayer.IsNestedPattern)
            {
                hoverLayer = hoverLayer.NestedPatternRoot;
            }

            return hoverLayer;
        }

        #endregion

        #region HandleDragMode

        /// <summary>
        /// Each frame of a drag, it snaps the dragged layer onto the marker nearest the mouse,
        /// showing the result live. Releasing the left button writes the attachment into blocks and
        /// returns to Hover.
        /// </summary>
        void HandleDragMode()
        {
            if (mouseMovedThisFrame)
            {
                var pickedPoint = PickPoint();
                if (pickedPoint != null)
                {
                    // The source highlight is re-added on every pick because the rewritten worlds
                    // and occurrences may have changed, and the target highlight is cleared so
                    // only the new target is coloured.
                    ClearDragHighlights(drag_highlightedSourceLayers);
                    AddDragHighlights(drag_mainPoint.Layer, drag_highlightedSourceLayers, BProject.yellowTexture);

                    ClearDragHighlights(drag_highlightedTargetLayers);
                    // A target inside a composition that the dragged layer itself uses would make
                    // that composition contain itself. The target turns red, the status shows the
                    // error and no move is applied; the last valid drag_otherPoint is kept.
                    if (WillCauseRecursion(pickedPoint.Layer, dragLayer))
                    {
                        AddDragHighlights(pickedPoint.Layer, drag_highlightedTargetLayers, BProject.redTexture);
                        BProject.Instance.DispatchStatus("Error, Recursion Detected: " + pickedPoint.Layer.Path());
                        return;
                    }

                    #region Apply Roll and translation

                    // Reset Roll
                    if (OriginalLayerWorlds.ContainsKey(drag_mainPoint.Layer)) // use the previously calculated startOverMatrix
                    {
                        // Restoring the stored world first means the marker position and normal
                        // below are measured from the state before the drag, so snaps do not
                        // accumulate.
                        var world = OriginalLayerWorlds[drag_mainPoint.Layer];
                        SetLayerWorld(drag_mainPoint.Layer, world);
                    }

                    #region Align Roll

                    Vector3 move_vec = drag_mainPoint.WorldPosition.value;
                    // The rotation turns the dragged marker's normal to point against the target's
                    // normal, so the two faces meet, and the translation carries the marker onto
                    // the target point. For example, normals (0,1,0) and (0,1,0) turn the first so
                    // it faces (0,-1,0).
                    SRTMatrix rotationMat = new SRTMatrix(Vector3.One, QuaternionExt.GetRotationQuat(-drag_mainPoint.WorldNormal, pickedPoint.WorldNormal), pickedPoint.WorldPosition.value - move_vec);

                    if (!rotationMat.IsZeroOrNaN())
                    {
                        // singleInstanceOnly is true, so only this occurrence of the dragged layer
                        // and its descendants move while previewing.
                        ApplyDeltaWorldToLayerAndDescendants(BProject.UserSelection.rootLayer, dragLayer, move_vec, rotationMat, OriginalLayerWorlds, true);
                    }

                    #endregion

                    #endregion

                    drag_otherPoint = pickedPoint;

                    AddDragHighlights(pickedPoint.Layer, drag_highlightedTargetLayers, BProject.greenTexture);
                }
            }

            if (!mouseRay.mouse.ButtonDown(MouseButton.Left))
            {
                // The blocks are written before the mode changes and before the drag fields are
                // cleared, since UpdateBlocklyOnMouseDragEnd reads dragLayer, drag_mainPoint and
                // drag_otherPoint.
                UpdateBlocklyOnMouseDragEnd();

                ChangeMode(VisualSelection.SelectionMode.Hover);

                // reset drag vars
                drag_mainPoint = null;
                dragLayer = null;
                drag_otherPoint = null;
                OriginalLayerWorlds.Clear();
            }
        }

        /// <summary>
        /// Returns the point nearest the mouse ray among all selectable layers outside the dragged
        /// hierarchy, so a layer cannot snap onto its own markers. Returns null when there is none.
        /// </summary>
        VisualSnapPoint PickPoint()
        {
            float minPointDist = float.MaxValue;

            VisualSnapPoint pickedPoint = null;

            foreach (var layer in BProject.UserSelection.rootLayer.AllSelectableLayers(false))
            {
                if (LayerIsInDragHierarchy(layer, dragLayer, false))
                {
                    continue;
                }

                Ray ray = mouseRay.Ray;
                Matrix inverse = Matrix.Invert(layer.CombinedWorld.TransformMat);
                ray.Position = Vector3.Transform(ray.Position, inverse);
                ray.Direction = Vector3.TransformNormal(ray.Direction, inverse);

                foreach (var p in layer.UserPoints)
                {
                    // Skips points whose normal runs almost along the view direction: a dot
                    // product of 0.95 or more means about 18 degrees or less between them.
                    if (Vector3.Dot(camera.ViewDirection, p.WorldNormal) >= 0.95)
                    {
                        continue; //too close to the normal, can create recursion
                    }

                    if (CheckIfPointIsCloser3d(p, ref minPointDist))
                    {
                        pickedPoint = p;
                    }
                }
            }

            return pickedPoint;
        }

        /// <summary>
        /// Does nothing when no target was ever picked, so a click-release without a snap leaves
        /// the blocks unchanged.
        /// </summary>
        void UpdateBlocklyOnMouseDragEnd()
        {
            if (drag_otherPoint == null)
            {
                return;
            }

            // The preview already set the dragged layer's CombinedWorld to the snapped pose, and
            // AttachSnapPoints reads that world to write the scale and rotation blocks.
            AttachSnapPoints(dragLayer, drag_mainPoint, drag_otherPoint);

            // reset the dragLayer mods so the values are not added twice.
            dragLayer.SetModelWorld();
        }

        /// <summary>
        /// Writes the result of joining two markers into the block program, choosing one of three
        /// edits. If the target is not on a base layer, both are wrapped into a new compose
        /// variable; if the parents differ, the moved block goes into the target's composition;
        /// otherwise only its markers, scale and rotation are rewritten.
        /// </summary>
        void AttachSnapPoints(ComposeRuntimeLayer moveLayer, VisualSnapPoint movePoint, VisualSnapPoint targetPoint)
        {
            bool multipleOccurrencesEdited = false;
            bool recursionInUse = false;

            if (!targetPoint.IsBaseLayer)
            {
                // wrap the target and the moved layer into a new compose variable
                blockManager.CommitTransaction(() =>
                {
                    var moveWorkspace = blockManager.GetWorkspace(moveLayer.Block.Tree);
                    var targetWorkspace = blockManager.GetWorkspace(targetPoint.Layer.Block.Tree);
                    var moveBlock = moveWorkspace.ToBlockWrapper(moveLayer);
                    var targetBlock = targetWorkspace.ToBlockWrapper(targetPoint.Layer);

                    // The new layer block goes after the target's previous sibling. When that
                    // sibling is the moved block, which is about to be reparented, the one before
                    // it is used instead.
                    var prevBlock = targetBlock.PrevSibling;
                    if (prevBlock.block == moveBlock.block)
                    {
                        prevBlock = prevBlock.PrevSibling;
                    }

                    multipleOccurrencesEdited = targetBlock.layer.HasMultipleOccurrences() || moveLayer.HasMultipleOccurrences();

                    // The new compose_var gets a fresh name with the auto_compose prefix, and the
                    // layer block below references it through the compose2_layer_compose_var
                    // input.
                    var composeVarBlock = targetWorkspace.CreateAndAddBlock("compose_var", targetBlock.FirstSibling);
                    composeVarBlock.SetVariableNameField("composeName", BProject.Instance.Master.GetFreeVariableName("auto_compose"));
                    // The target is reparented under the new compose block and the moved block
                    // under the target, so both become contents of the new composition.
                    targetBlock.ReAttachTo(composeVarBlock);
                    moveBlock.ReAttachTo(targetBlock);

                    var layerBlock = prevBlock.AddNextBlock("compose2_layer");
                    layerBlock.AddNewInput("layer", "compose2_layer_compose_var", false).SetField("layerName", composeVarBlock.GetField("composeName"));

                    // move the placement inputs of the target onto the new layer block
                    foreach (var inputName in new[] { "target", "source", "scale", "rotation", "bone", "options" })
                    {
                        var input = targetBlock.GetInput(inputName);
                        if (input != null)
                        {
                            input.ReAttachToInput(layerBlock, inputName);
                        }
                    }

                    layerBlock.block.TryCalculateValues();
                    // Builds the runtime layer of the new block right away and adds both layers to
                    // it, so the runtime tree matches the blocks before the rewritten values are
                    // calculated.
                    layerBlock.Runtime_CreateLayer(false);
                    layerBlock.layer.AddLayer(targetBlock.layer);
                    layerBlock.layer.AddLayer(moveBlock.layer);

                    SetLayerWorldBlocks(moveLayer, movePoint, targetPoint, moveBlock);
                    // Recursion is checked after the reparenting, because only then can a
                    // composition appear on its own ancestor path.
                    recursionInUse = HasRecursion(moveBlock);
                    SelectLayerAndPoint(moveLayer, movePoint);
                    blockManager.SaveOpenWorkspaces();

                    UpdateTextForMode();
                });
            }
            else if (moveLayer.Parent != targetPoint.Layer.Parent)
            {
                // move the layer into the composition of the target
                blockManager.CommitTransaction(() =>
                {
                    var moveWorkspace = blockManager.GetWorkspace(moveLayer.Block.Tree);
                    var targetWorkspace = blockManager.GetWorkspace(targetPoint.Layer.Block.Tree);
                    var moveBlock = moveWorkspace.ToBlockWrapper(moveLayer);
                    var targetBlock = targetWorkspace.ToBlockWrapper(targetPoint.Layer);

                    multipleOccurrencesEdited = targetPoint.Layer.HasMultipleOccurrences() || moveLayer.HasMultipleOccurrences();

                    // Attached after the last sibling, so the moved layer ends up last in the
                    // target's composition.
                    moveBlock.ReAttachTo(targetBlock.LastSibling);

                    SetLayerWorldBlocks(moveLayer, movePoint, targetPoint, moveBlock);
                    recursionInUse = HasRecursion(moveBlock);
                    SelectLayerAndPoint(moveLayer, movePoint);

                    UpdateTextForMode();
                });
            }
            else
            {
                blockManager.CommitTransaction(() =>
                {
                    var moveBlock = blockManager.GetWorkspace(moveLayer.Block.Tree).ToBlockWrapper(moveLayer);
                    SetLayerWorldBlocks(moveLayer, movePoint, targetPoint, moveBlock);

                    UpdateTextForMode();
                });
            }

            // A change to a layer that occurs several times, or one that creates recursion,
            // affects more than the edited occurrence, so every selected model is marked dirty.
            if (multipleOccurrencesEdited || recursionInUse)
            {
                BProject.UserSelection.SetAllSelectedDirty();
            }
        }

        /// <summary>
        /// Writes the moved layer's placement as blocks. Its scale and rotation are taken relative
        /// to its parent's base pattern when there is one, since the blocks hold values relative to
        /// that pattern.
        /// </summary>
        void SetLayerWorldBlocks(ComposeRuntimeLayer moveLayer, VisualSnapPoint movePoint, VisualSnapPoint targetPoint, VirtualBlock sourceLayer)
        {
            var world = moveLayer.CombinedWorld;
            var basePattern = GetBasePatternLayer(moveLayer);
            if (basePattern != null)
            {
                world = world.Sub(basePattern.CombinedWorld);
            }

            SetMarkerBlocks(sourceLayer, movePoint, targetPoint);
            AddScaleBlocks(sourceLayer, world.scale);
            AddRotationBlocks(sourceLayer, world.rotation);
        }

        /// <summary>
        /// Replaces the block's source and target marker inputs with ones for the two points, then
        /// recalculates the block so its layer values follow.
        /// </summary>
        public void SetMarkerBlocks(VirtualBlock blockWrapper, VisualSnapPoint source, VisualSnapPoint target)
        {
            void AddMarkerInput(string connection, VisualSnapPoint point)
            {
                if (point.IsSurfaceMarker)
                {
                    var markerInput = blockWrapper.AddNewInput(connection, "compose2_layer_surface_marker", true);
                    markerInput.SetField("lineIndex", "0");
                    markerInput.SetField("lineMarker", $":{point.LineIndex}");
                    markerInput.SetField("surfaceMarker", $":{point.SurfacePointIndex}");
                }
                else
                {
                    var markerInput = blockWrapper.AddNewInput(connection, "compose2_layer_line_marker", true);
                    markerInput.SetField("curve", "position");
                    markerInput.SetField("curveIndex", "0");
                    // Non-line points become the centre marker; a line marker uses its index, so
                    // LineIndex 3 gives ":3".
                    markerInput.SetField("marker", point.IsLineMarker ? $":{point.LineIndex}" : ":center");
                }
            }

            AddMarkerInput("source", source);
            AddMarkerInput("target", target);

            blockWrapper.block.TryCalculateValues();
        }

        #endregion

        #region HandleScaleMode

        /// <summary>
        /// Previews scale while the mouse moves. S or a left click commits scale_lastDelta, a right
        /// click cancels, Back cancels only when no axis is locked, and X/Y/Z change the lock and
        /// recompute at once.
        /// </summary>
        void HandleScaleMode()
        {
            if (mouseMovedThisFrame)
            {
                UpdateScale();
            }

            if (keyb.WasPressed(Keys.S) || mouseRay.mouse.curState.LeftButton == ButtonState.Pressed)
            {
                UpdateBlocklyOnScaleEnd(scale_lastDelta);
                EndTransformMode(false);
            }
            else if (mouseRay.mouse.curState.RightButton == ButtonState.Pressed || AxisModeExt.Has(transform_axes, AxisMode.All) & keyb.WasPressed(Keys.Back))
            {
                EndTransformMode(true);
            }
            else if (HandleTransformXYZChangeModeInput())
            {
                UpdateScale();
            }
        }

        /// <summary>
        /// Scales by the ratio of the mouse's distance from the pivot to the start distance, on the
        /// locked axes only.
        /// </summary>
        void UpdateScale()
        {
            Vector3 planeNormal = GetTransformPlaneNormal(false);
            Vector3? mousePoint = GetRayPointOnPlane(CreatePlane(transform_origin, planeNormal), mouseRay.Ray);
            transformMousePoint = mousePoint;

            if (mousePoint == null)
            {
                return;
            }

            // For example, a start distance of 2 and a current distance of 3 give 1.5; with X
            // locked the delta is (1.5, 1, 1). A zero or NaN ratio leaves the preview as it was.
            float scale = (mousePoint.Value - transform_origin).Length() / transform_initialLength;
            if (!FloatExt.IsZeroOrNaN(scale))
            {
                Vector3 deltaScale = Vector3.One;
                if (AxisModeExt.Has(transform_axes, AxisMode.X)) deltaScale.X = scale;
                if (AxisModeExt.Has(transform_axes, AxisMode.Y)) deltaScale.Y = scale;
                if (AxisModeExt.Has(transform_axes, AxisMode.Z)) deltaScale.Z = scale;

                // Absolute values stop a negative ratio from mirroring, and rounding to two
                // decimals keeps the preview equal to what the blocks will hold.
                scale_lastDelta = deltaScale.Abs().Round(2);
                BProject.Instance.DispatchStatus($"Scale Delta: X {scale_lastDelta.X:0.##}, Y {scale_lastDelta.Y:0.##}, Z {scale_lastDelta.Z:0.##}");

                #region Apply delta scale to ModelLayers and their RenderModels

                // Every occurrence of the layer in the model is previewed, not just the one that
                // was clicked.
                foreach (var l in transform_layer.GetAllOccurrencesFromRoot())
                {
                    l.ModModelWorld(scale_lastDelta, Vector3.Zero);
                }

                foreach (var render in BProject.UserSelection.RenderModels)
                {
                    render.odeModel.PopulateAbsoluteTransforms();
                }

                #endregion
            }
        }

        /// <summary>
        /// Multiplies the scale already in the layer's scale block by the delta and writes the
        /// product back, so repeated edits compound: an existing 2 times a delta of (1.5, 1, 1)
        /// gives (3, 2, 2).
        /// </summary>
        void UpdateBlocklyOnScaleEnd(Vector3 scale)
        {
            blockManager.CommitTransaction(() =>
            {
                var layerBlock = blockManager.GetWorkspace(transform_layer.Block.Tree).ToBlockWrapper(transform_layer);

                SRTContainer transform = new SRTContainer();
                // An empty container stays as it is when the layer has no scale block. The total
                // then rests on whatever scale the new SRTContainer starts with.
                transform_layer.Block.scale?.SetTransform(transform, selected_layer);

                var totalScale = transform.Transform.scale * scale;
                AddScaleBlocks(layerBlock, totalScale);

                UpdateTextForMode();
            });

            // remove visual changes from model layers and Obj
            transform_layer.SetModelWorld();
        }

        /// <summary>
        /// A uniform scale becomes one XYZ block. Otherwise one block per non-zero axis is chained
        /// through rhs inputs, so (3, 2, 2) becomes X 3, then Y 2, then Z 2.
        /// </summary>
        static void AddScaleBlocks(VirtualBlock layerBlock, Vector3 scale)
        {
            if (scale.X == scale.Y && scale.Y == scale.Z)
            {
                var scaleValue = RoundValueForUI(scale.X);

                var scaleInput = layerBlock.AddNewInput("scale", "transform_scale", true);
                scaleInput.SetField("axis", "XYZ");
                scaleInput.SetField("scaleFactor", scaleValue.ToString());
            }
            else
            {
                VirtualBlock lastBlock = layerBlock;
                string scaleConnection = "scale";
                bool first = true;

                if (scale.X != 0)
                {
                    var scaleValue = RoundValueForUI(scale.X);

                    // Only the first block in the chain passes true, the same flag the XYZ case
                    // uses for the layer's scale input. Later blocks attach to the previous
                    // block's rhs.
                    var scaleInput = lastBlock.AddNewInput(scaleConnection, "transform_scale", first);
                    scaleInput.SetField("axis", "X");
                    scaleInput.SetField("scaleFactor", scaleValue.ToString());

                    lastBlock = scaleInput;
                    scaleConnection = "rhs";
                    first = false;
                }

                if (scale.Y != 0)
                {
                    var scaleValue = RoundValueForUI(scale.Y);

                    var scaleInput = lastBlock.AddNewInput(scaleConnection, "transform_scale", first);
                    scaleInput.SetField("axis", "Y");
                    scaleInput.SetField("scaleFactor", scaleValue.ToString());

                    lastBlock = scaleInput;
                    scaleConnection = "rhs";
                    first = false;
                }

                if (scale.Z != 0)
                {
                    var scaleValue = RoundValueForUI(scale.Z);

                    var scaleInput = lastBlock.AddNewInput(scaleConnection, "transform_scale", first);
                    scaleInput.SetField("axis", "Z");
                    scaleInput.SetField("scaleFactor", scaleValue.ToString());

                    lastBlock = scaleInput;
                    scaleConnection = "rhs";
                    first = false;
                }
            }

            // Recalculates the layer's own block, which owns the whole chain, so its runtime scale
            // follows the new inputs.
            layerBlock.layer.Block.TryCalculateValues();
        }

        #endregion

        #region HandleRotationMode

        /// <summary>
        /// Same input rules as scale mode, with R to commit. Changing the axis lock also recomputes
        /// the start point, because the rotation angle is measured within the new plane.
        /// </summary>
        void HandleRotationMode()
        {
            if (mouseMovedThisFrame)
            {
                UpdateRotation();
            }

            if (keyb.WasPressed(Keys.R) || mouseRay.mouse.curState.LeftButton == ButtonState.Pressed)
            {
                UpdateBlocklyOnRotationEnd(rot_localRotation);
                EndTransformMode(false);
            }
            else if (mouseRay.mouse.curState.RightButton == ButtonState.Pressed || AxisModeExt.Has(transform_axes, AxisMode.All) & keyb.WasPressed(Keys.Back))
            {
                EndTransformMode(true);
            }
            else if (HandleTransformXYZChangeModeInput())
            {
                transform_mouseStartPoint = GetTransformRayPlaneIntersectionStartPoint(false); //the transform_origin to mouse ray at the new transformPlane is needed for calculating rotation amount
                UpdateRotation();
            }
        }

        /// <summary>
        /// Rotates the layer about the plane normal through the pivot by the signed angle between
        /// the pivot-to-start and pivot-to-mouse directions.
        /// </summary>
        void UpdateRotation()
        {
            Vector3 planeNormal = GetTransformPlaneNormal(false);
            Plane transformPlane = CreatePlane(transform_origin, planeNormal);

            Vector3? mousePoint = GetRayPointOnPlane(transformPlane, mouseRay.Ray);
            transformMousePoint = mousePoint;
            if (mousePoint == null)
            {
                return;
            }

            #region appliedToRoot is Using Original World for layer to get the correct rotation amount

            // The translation below is taken from the world before rotation began, so rotating
            // about the pivot does not drift as the layer's own world changes.
            if (!OriginalLayerWorlds.TryGetValue(transform_layer, out var world))
            {
                world = transform_layer.CombinedWorld;
            }

            #endregion

            Vector3 rotationAxis = -transformPlane.Normal;

            float rotationAmount = Vector3Ext.SignedAngleBetweenRadians(Vector3Ext.DirFromTo(transform_origin, transform_mouseStartPoint),
                                                                        Vector3Ext.DirFromTo(transform_origin, mousePoint.Value), rotationAxis);
            // A degenerate plane normal or an undefined angle, for instance when the mouse is
            // exactly on the pivot, skips the frame.
            if (Vector3Ext.IsZeroOrNaN(transformPlane.Normal) || float.IsNaN(rotationAmount))
            {
                return;
            }

            #region Create and Apply transform

            // Axis and angle are rounded to two decimals, as the blocks will store them, so the
            // preview and the committed result agree.
            rotationAxis = rotationAxis.Round(2);
            rotationAmount = RoundValueForUI(rotationAmount);
            var rot = Quaternion.CreateFromAxisAngle(rotationAxis, rotationAmount);

            if (!QuaternionExt.IsZeroOrNaN(rot))
            {
                // Negative angles are shown in the 0 to 360 range: -π/2 appears as 270.
                BProject.Instance.DispatchStatus($"Rotation Axis: X {rotationAxis.X:0.##}, Y {rotationAxis.Y:0.##}, Z {rotationAxis.Z:0.##}, Angle: {MathHelper.ToDegrees(rotationAmount < 0f ? rotationAmount + MathHelper.Pi * 2f : rotationAmount):0.##}");

                // The offset is the stored pivot, so ApplyDeltaWorldToLayerAndDescendants rotates
                // every descendant about the marker and not about the world origin.
                Vector3 translation = world.translation + transform_layer.sourceMarkerPos.value;
                SRTMatrix worldDelta = new SRTMatrix(Vector3.One, rot, Vector3.Zero);
                ApplyDeltaWorldToLayerAndDescendants(BProject.UserSelection.rootLayer, transform_layer, translation, worldDelta, OriginalLayerWorlds);

                var combined = transform_layer.CombinedWorld;
                var basePattern = GetBasePatternLayer(transform_layer);
                if (basePattern != null)
                {
                    combined = combined.Sub(basePattern.CombinedWorld);
                }

                // The committed rotation is the layer's full rotation relative to its base
                // pattern, not the delta, so AddRotationBlocks replaces the previous rotation
                // value.
                rot_localRotation = combined.rotation;
            }

            #endregion
        }

        /// <summary>
        /// The rotation block is written inside the transaction, and SetModelWorld runs after it.
        /// </summary>
        void UpdateBlocklyOnRotationEnd(Quaternion localRotation)
        {
            blockManager.CommitTransaction(() =>
            {
                var layerBlock = blockManager.GetWorkspace(transform_layer.Block.Tree).ToBlockWrapper(transform_layer);
                AddRotationBlocks(layerBlock, localRotation);

                UpdateTextForMode();
            });

            // remove visual changes from model layers and Obj
            transform_layer.SetModelWorld();
        }

        /// <summary>
        /// Replaces the rotation input with a single axis-angle block, each value rounded to two
        /// decimals and the angle converted from radians to degrees.
        /// </summary>
        void AddRotationBlocks(VirtualBlock layerBlock, Quaternion localRotation)
        {
            var axis = QuaternionExt.ToAxisAngle(localRotation, out var angle);
            var newAxisAngle = layerBlock.AddNewInput("rotation", "transform_axis_angle", true);
            newAxisAngle.SetField("x", RoundValueForUI(axis.X).ToString());
            newAxisAngle.SetField("y", RoundValueForUI(axis.Y).ToString());
            newAxisAngle.SetField("z", RoundValueForUI(axis.Z).ToString());
            newAxisAngle.SetField("angle", RoundValueForUI(MathHelper.ToDegrees(angle)).ToString());

            layerBlock.block.TryCalculateValues();
        }

        #endregion

        #region HandeTranslationMode

        /// <summary>
        /// Same input rules as the other transform modes, with T to commit; an axis change
        /// recomputes the start point on the new translation plane.
        /// </summary>
        void HandleTranslationMode()
        {
            if (mouseMovedThisFrame)
            {
                UpdateTranslation();
            }

            if (keyb.WasPressed(Keys.T) || mouseRay.mouse.curState.LeftButton == ButtonState.Pressed)
            {
                UpdateBlocklyOnTranslationEnd(trans_lastDelta);
                EndTransformMode(false);
            }
            else if (mouseRay.mouse.curState.RightButton == ButtonState.Pressed || AxisModeExt.Has(transform_axes, AxisMode.All) & keyb.WasPressed(Keys.Back))
            {
                EndTransformMode(true);
            }
            else if (HandleTransformXYZChangeModeInput())
            {
                transform_mouseStartPoint = GetTransformRayPlaneIntersectionStartPoint(true);
                UpdateTranslation();
            }
        }

        /// <summary>
        /// Moves the layer by the vector from the start point to where the mouse ray meets the
        /// translation plane.
        /// </summary>
        void UpdateTranslation()
        {
            Vector3 planeNormal = GetTransformPlaneNormal(true);
            Vector3? mousePoint = GetRayPointOnPlane(CreatePlane(transform_origin, planeNormal), mouseRay.Ray);
            transformMousePoint = mousePoint;

            if (mousePoint == null)
            {
                return;
            }

            Vector3 translation = mousePoint.Value - transform_mouseStartPoint;
            if (!Vector3Ext.IsZeroOrNaN(translation))
            {
                // Rounded first, then unlocked axes are zeroed. For example, (1.234, 0.5, 0) with
                // Y locked gives (0, 0.5, 0).
                translation = new Vector3(RoundValueForUI(translation.X), RoundValueForUI(translation.Y), RoundValueForUI(translation.Z));
                if (!transform_axes.Has(AxisMode.All))
                {
                    if (!transform_axes.Has(AxisMode.X)) translation.X = 0;
                    if (!transform_axes.Has(AxisMode.Y)) translation.Y = 0;
                    if (!transform_axes.Has(AxisMode.Z)) translation.Z = 0;
                }
                // Multiplied component by component by the layer's mirror axes vector before it is
                // shown and applied.
                translation *= transform_layer.CombinedOptions.mirrorAxes.ToVec3();

                BProject.Instance.DispatchStatus($"Translation Delta: X {translation.X:0.##}, Y {translation.Y:0.##}, Z {translation.Z:0.##}");

                SRTMatrix worldDelta = new SRTMatrix(Vector3.One, Quaternion.Identity, translation);

                // A zero offset is enough here, since translation does not depend on a pivot.
                ApplyDeltaWorldToLayerAndDescendants(BProject.UserSelection.rootLayer, transform_layer, Vector3.Zero, worldDelta, OriginalLayerWorlds);

                trans_lastDelta = translation;
            }
        }

        /// <summary>
        /// The offset blocks are written inside the transaction, and SetModelWorld runs after it.
        /// </summary>
        void UpdateBlocklyOnTranslationEnd(Vector3 translation)
        {
            blockManager.CommitTransaction(() =>
            {
                var layerBlock = blockManager.GetWorkspace(transform_layer.Block.Tree).ToBlockWrapper(transform_layer);
                AddTargetTranslationBlocks(layerBlock, translation);

                UpdateTextForMode();
            });

            // remove visual changes from model layers and Obj
            transform_layer.SetModelWorld();
        }

        /// <summary>
        /// Rewrites the target marker's offset chain. It adds up the offsets already chained after
        /// the marker and removes those blocks, works out the offset needed for the layer's current
        /// world, then adds one offset block per non-zero axis after the last marker block.
        /// </summary>
        static void AddTargetTranslationBlocks(VirtualBlock layerBlock, Vector3 translation)
        {
            // Extract existing offset to remove it from the target translation
            VirtualBlock lastBlock = layerBlock;
            string rhsConnection = "target";

            // Walks the target marker's rhs chain. Line and surface marker blocks become the
            // attach point for new offsets, and offset blocks are summed and queued for removal.
            var currentRHS = (layerBlock.block as ComposeLayerBlock).targetPosMarker;

            Stack<VirtualBlock> tempOffsetBlocks = CacheExtensions.GetStack<VirtualBlock>(5);
            Vector3 existingOffset = Vector3.Zero;
            while (currentRHS != null)
            {
                if (currentRHS is TransformRHSOffsetBlock offsetBlock)
                {
                    var value = offsetBlock.GetOffset();
                    existingOffset += value;

                    VirtualBlock tempClone = new VirtualBlock(layerBlock.workspace, currentRHS as BlocklyBlock, null);
                    tempOffsetBlocks.Push(tempClone);
                }
                // Add new blocks after the last offset block
                else if (currentRHS is ComposeLineMarkerBlock lineBlock)
                {
                    lastBlock = new VirtualBlock(layerBlock.workspace, currentRHS as BlocklyBlock, null);
                    rhsConnection = "rhs";
                }
                else if (currentRHS is ComposeSurfaceMarkerBlock surfaceBlock)
                {
                    lastBlock = new VirtualBlock(layerBlock.workspace, currentRHS as BlocklyBlock, null);
                    rhsConnection = "rhs";
                }

                // next
                currentRHS = currentRHS.GetRHS();
            }

            // Computed while the old offset blocks are still in place, since the marker position
            // read there includes them, and existingOffset is subtracted to undo that.
            Vector3 targetOffsetToApply = ExtractTargetOffsetFromGlobalWorld(layerBlock, existingOffset);

            // reverse any temp blocks
            while (tempOffsetBlocks.Count > 0)
            {
                // Blocks are removed in the reverse order they were found, so the last one in the
                // chain goes first.
                tempOffsetBlocks.Pop().Block_RemoveBlock();
            }
            // The stack was taken from a shared cache by GetStack and is handed back here once it
            // is empty.
            tempOffsetBlocks.Free();


            // Axis length translations
            bool first = false;

            float xOffset = targetOffsetToApply.X;
            float yOffset = targetOffsetToApply.Y;
            float zOffset = targetOffsetToApply.Z;

            // Axes whose offset is zero get no block. For example, (3, 0, 1.5) produces an X block
            // of 3 chained to a Z block of 1.5.
            if (xOffset != 0)
            {
                var value = RoundValueForUI(xOffset);

                var input = lastBlock.AddNewInput(rhsConnection, "transform_offset", first);
                input.SetField("dir", "X");
                input.SetField("length", value.ToString());

                lastBlock = input;
                rhsConnection = "rhs";
                first = false;
            }

            if (yOffset != 0)
            {
                var value = RoundValueForUI(yOffset);

                var input = lastBlock.AddNewInput(rhsConnection, "transform_offset", first);
                input.SetField("dir", "Y");
                input.SetField("length", value.ToString());

                lastBlock = input;
                rhsConnection = "rhs";
                first = false;
            }

            if (zOffset != 0)
            {
                var value = RoundValueForUI(zOffset);

                var input = lastBlock.AddNewInput(rhsConnection, "transform_offset", first);
                input.SetField("dir", "Z");
                input.SetField("length", value.ToString());

                lastBlock = input;
                rhsConnection = "rhs";
                first = false;
            }

            layerBlock.block.TryCalculateValues();
        }

        /// <summary>
        /// Converts the layer's world position into an offset relative to its target marker, in the
        /// local space of the base pattern instance when one exists.
        /// </summary>
        static Vector3 ExtractTargetOffsetFromGlobalWorld(VirtualBlock layerBlock, Vector3 existingOffset)
        {
            // Get the world position of the chain
            var world = layerBlock.layer.CombinedWorld;

            // Made relative to the parent layer, and the source marker is added, so the position
            // is that of the attach point.
            var local = (layerBlock.layer.Parent != null) ? world.Sub(layerBlock.layer.Parent.CombinedWorld) : world;

            var worldTranslation = local.translation + layerBlock.layer.sourceMarkerPos.value;

            // In order to convert world space to relative offset on the pattern we need to transform back to the instance of the base pattern
            var basePatternInstance = layerBlock.layer.GetBaseLayerIfExists();
            var localTargetPos = worldTranslation;
            if (basePatternInstance != null)
            {
                Matrix conversion = Matrix.Invert(basePatternInstance.World.TransformMat);
                // Undoes the base pattern instance's world, because marker positions are defined
                // in that pattern's space.
                Vector3.Transform(ref worldTranslation, ref conversion, out localTargetPos);
            }

            var posMarker = ModelLocalVec3.Empty;
            (layerBlock.block as ComposeLayerBlock).targetPosMarker?.SetMarkerPosition(basePatternInstance?.PatternInstance, ref posMarker, null);

            // Removes what the marker already provides without the old offsets. For example, a
            // local target of (5,0,0), a marker at (3,0,0) and an existing offset of (1,0,0) give
            // a remainder of (2,0,0) and a result of (3,0,0).
            Vector3 remainingOffsetNeeded = posMarker.value - existingOffset;
            Vector3 localTargetOffset = (localTargetPos - remainingOffsetNeeded).Round(2);

            return localTargetOffset;
        }

        #endregion

        #region HandleNewMode

        /// <summary>
        /// Previews the chosen candidate block attached to the selected point on every occurrence,
        /// cycles candidates with N, + and −, and ends on a left click (apply) or Back (remove the
        /// previews).
        /// </summary>
        void HandleNewMode()
        {
            // show the new created PatternLayers
            #region Add new blocks and render models

            BlocklyBlock scrollBlock = null;
            // On the first frame, -1 makes the first candidate's preview build straight away,
            // without waiting for a key.
            if (new_scrollIndex == -1)
            {
                new_scrollIndex = 0;
                scrollBlock = new_scrollList[new_scrollIndex];
            }
            else if (keyb.WasPressed(Keys.OemPlus) || keyb.WasPressed(Keys.N))
            {
                // Wraps around. With 3 candidates, the next after index 2 is 0, and the one before
                // index 0 is 2.
                new_scrollIndex = (new_scrollIndex + 1) % new_scrollList.Count;
                scrollBlock = new_scrollList[new_scrollIndex];
            }
            else if (keyb.WasPressed(Keys.OemMinus))
            {
                new_scrollIndex = new_scrollIndex == 0 ? new_scrollList.Count - 1 : new_scrollIndex - 1;
                scrollBlock = new_scrollList[new_scrollIndex];
            }

            if (scrollBlock != null)
            {
                RunPatternComposeBlock(scrollBlock, selected_point.Layer);

                foreach (var newLayerInfo in newLayers)
                {
                    Vector3 move_vec = newLayerInfo.SourcePoint.WorldPosition.value;
                    // The same alignment as a drag: the preview's first point is turned to face
                    // against the target point's normal and moved onto its position.
                    SRTMatrix rotationMat = new SRTMatrix(Vector3.One, QuaternionExt.GetRotationQuat(-newLayerInfo.SourcePoint.WorldNormal, newLayerInfo.TargetPoint.WorldNormal), newLayerInfo.TargetPoint.WorldPosition.value - move_vec);

                    if (!rotationMat.IsZeroOrNaN())
                    {
                        foreach (var l in newLayerInfo.Layer.SelfAndDescendantLayers)
                        {
                            var world = l.CombinedWorld;
                            // Applied straight to each layer's current world; there is no stored
                            // original, because RunPatternComposeBlock has just rebuilt the
                            // layers.
                            world.Addi(rotationMat, move_vec);
                            SetLayerWorld(l, world);
                        }
                    }

                    foreach (var render in newLayerInfo.TempRenderModels)
                    {
                        render.odeModel.PopulateAbsoluteTransforms();
                    }
                }
            }

            #endregion

            #region Handle click to reapply the changes, or cancel to remove the new layers

            // attach the new temporary layer properly to patternLayerInfo
            if (mouseRay.mouse.curState.LeftButton == ButtonState.Pressed)
            {
                UpdateBlocklyOnNewEnd();

                // reset new mode vars
                ChangeMode(SelectionMode.Hover);
                newLayers.Clear();
            }
            // otherwise, cancel the new layers
            else if (keyb.WasPressed(Keys.Back))
            {
                // Cancel detaches and frees the previews and takes their render models out of the
                // scene.
                RemoveNewLayers();

                // reset new mode vars
                ChangeMode(SelectionMode.Hover);
                newLayers.Clear();
            }

            #endregion
        }

        /// <summary>
        /// Fully undoes the previews: they are detached, their members freed, their temporary
        /// render models removed, and the list emptied.
        /// </summary>
        private void RemoveNewLayers()
        {
            foreach (var l in newLayers)
            {
                l.Layer.RemoveFromParent();
                l.Layer.FreeMembers();

                foreach (var m in l.TempRenderModels)
                {
                    BProject.UserSelection.RenderModels.Remove(m);
                }
            }

            newLayers.Clear();
        }

        /// <summary>
        /// Only detaches the previews from their parents and keeps them alive, so
        /// UpdateBlocklyOnNewEnd can still attach the first one to a new block.
        /// </summary>
        private void RemoveNewLayersFromTemp()
        {
            foreach (var l in newLayers)
            {
                l.Layer.RemoveFromParent();
            }
        }

        /// <summary>
        /// This method will execute the pattern logic passed, that does not exist in the visual model its operating on, this is used to show what the 
        /// target model would look like with this starting pattern on it before the user confirms the changes, which adds the compose block to the model
        /// </summary>
        void RunPatternComposeBlock(BlocklyBlock block, ComposeRuntimeLayer parentLayer)
        {
            // Previous previews are removed first, so switching candidates never leaves more than
            // one set in the scene.
            RemoveNewLayers();

            // An index, not a point, because every occurrence has its own point objects; NewLayer
            // looks the same index up on each occurrence's pattern.
            int selectedPoint = selected_point.Layer.UserPoints.IndexOf(selected_point);

            foreach (var occurrence in parentLayer.GetAllOccurrencesFromRoot())
            {
                ComposeRuntimeLayer newLayer = null;

                if (block is PatternExtrudeProcessVarBlock extrudeBlock)
                {
                    // An extrude variable runs its process with only the occurrence's options, so
                    // the preview geometry matches that occurrence's options.
                    newLayer = extrudeBlock.process.Run(null, null, null, null, null, null, null, null, null, true, occurrence.CombinedOptions, null);
                }
                else if (block is ComposeVarBlock composeBlock)
                {
                    newLayer = new CompositionLayer();

                    var layers = composeBlock.CreateLayers();
                    foreach (var l in layers)
                    {
                        newLayer.AddLayer(l);
                    }

                    newLayer.CreateGeometry(occurrence.CombinedOptions);
                }
                BProject.UserSelection.rootLayer.AddLayer(newLayer);

                // Cancels the occurrence's scale so that building with its world does not scale
                // the preview twice, and a zero component is treated as one. For example, a scale
                // of (2, 0, 4) gives (0.5, 1, 0.25).
                newLayer.World.scale = Vector3.One / occurrence.CombinedWorld.scale.ReplaceZeroWithOne(); // we don't want to scale the world because the scale blocks are still values within the blocks.

                newLayer.CreateBModel(occurrence.CombinedWorld, occurrence.CombinedOptions, BProject.EnableCSG, BProject.PhysicsEnabled, null);
                newLayer.CreateUVMeshes(BProject.UserSelection.UVIsAvailable);
                newLayer.CreateRenderMeshes();

                // The cast assumes every occurrence is a PatternLayer; the preview attaches to the
                // pattern that holds its logic.
                PatternLayer pattern = (occurrence as PatternLayer).NestedPatternRoot;
                NewLayer newLayerInfo = new NewLayer(newLayer, pattern, selectedPoint);
                newLayers.Add(newLayerInfo);

                // Linked models, when there are any, get render models of their own. They are kept
                // on the NewLayer so removing the preview can take them out again.
                var linkedContext = newLayer.CreateLinkedModelContext();
                if (linkedContext != null)
                {
                    foreach (var linkedModel in linkedContext.AllModels)
                    {
                        var renderModel = linkedModel.ToRenderModel(BProject.PhysicsOn);

                        renderModel.CreateOdeModel(newLayer, BProject.UserSelection.UpdateRenderLock);

                        newLayerInfo.TempRenderModels.Add(renderModel);
                        BProject.UserSelection.RenderModels.Add(renderModel);
                    }
                }
            }
        }

        /// <summary>
        /// Lists the blocks that can be added at the target: extrude variables and compose
        /// variables defined earlier in program order, leaving out compositions that would contain
        /// themselves.
        /// </summary>
        private List<BlocklyBlock> CreateNewBlockScrollList(ComposeRuntimeLayer targetLayer)
        {
            // cache
            HashSet<ComposeVarBlock> cacheRecursionCheck = new HashSet<ComposeVarBlock>();
            var scope = targetLayer;
            // Collects every compose variable on the path from the target up to the root. Adding
            // any of them, or anything that uses one of them, beneath the target would recurse.
            while (scope != null)
            {
                var block = scope.GetBlockRef();
                if (block is ComposeVarBlock composeVarBlock)
                {
                    cacheRecursionCheck.Add(composeVarBlock);
                }

                scope = scope.Parent;
            }

            // find all blocks that appear before (block order)
            List<BlocklyBlock> newBlockScroll = new List<BlocklyBlock>();
            int targetExecutionIndex = (targetLayer.Block.RootSibling as ComposeVarBlock).ExecutionIndex;
            // Trees are visited in order up to the selected tree. In that tree only roots that run
            // before the target's root are taken, so every candidate is already defined when the
            // target runs.
            foreach (var tree in BProject.Instance.Master.Trees)
            {
                foreach (var rootBlock in tree.RootBlocks)
                {
                    if (tree == BProject.Instance.Master.SelectedTree && rootBlock.ExecutionIndex >= targetExecutionIndex)
                    {
                        break;
                    }

                    if (rootBlock is PatternExtrudeProcessVarBlock)
                    {
                        newBlockScroll.Add(rootBlock);
                    }
                    else if (rootBlock is ComposeVarBlock composeBlock && !cacheRecursionCheck.Contains(composeBlock))
                    {
                        bool addBlock = true;
                        // Only direct layer blocks are checked. For example, if the target sits
                        // inside compose A, then a compose C whose layer block references A is
                        // left out.
                        foreach (ComposeLayerBlock layerBlock in (rootBlock as ComposeVarBlock).GetLayerBlocks())
                        {
                            var block = (layerBlock.layer?.GetBlock() as ComposeVarBlock);
                            if (block != null && cacheRecursionCheck.Contains(block))
                            {
                                addBlock = false;
                                break;
                            }
                        }

                        if (addBlock)
                        {
                            newBlockScroll.Add(rootBlock);
                        }
                    }
                }

                if (tree == BProject.Instance.Master.SelectedTree)
                {
                    break;
                }
            }

            return newBlockScroll;
        }

        /// <summary>
        /// Makes the first preview permanent. It creates a compose2_layer block referencing the
        /// chosen variable, binds it to the preview layer, and attaches it through AttachSnapPoints
        /// so the markers, scale and rotation are written.
        /// </summary>
        void UpdateBlocklyOnNewEnd()
        {
            if (newLayers.Count == 0)
            {
                return;
            }

            // Detaching first means AttachSnapPoints handles the preview like any layer being
            // moved into the target's composition.
            RemoveNewLayersFromTemp();

            blockManager.CommitTransaction(() =>
            {
                // Only the first preview, for the first occurrence, gets a block. The other
                // occurrences come from the same block once the model is rebuilt.
                var newLayerInfo = newLayers[0];

                var composeBlock = blockManager.GetWorkspace(newLayerInfo.ParentLayer.Block.Tree).CreateAndAddBlock("compose2_layer");
                composeBlock.layer = newLayerInfo.Layer;
                newLayerInfo.Layer.Block = composeBlock.block as ComposeLayerBlock;

                var selectedNewBlock = new_scrollList[new_scrollIndex];
                // An extrude variable is referenced through a compose2_layer_var input, and a
                // compose variable through a compose2_layer_compose_var input.
                var parentVarInput = (selectedNewBlock is PatternExtrudeProcessVarBlock)
                    ? composeBlock.AddNewInput("layer", "compose2_layer_var", false)
                    : composeBlock.AddNewInput("layer", "compose2_layer_compose_var", false);

                IBlockVariable layerVar = selectedNewBlock as IBlockVariable;
                parentVarInput.SetField("layerName", layerVar.Name);

                composeBlock.AddNewInput("bone", "compose2_set_bone_parent", false);

                newLayerInfo.Layer.Block.TryCalculateValues();
                AttachSnapPoints(newLayerInfo.Layer, newLayerInfo.SourcePoint, newLayerInfo.TargetPoint);
                SelectLayerAndPoint(newLayerInfo.Layer.BasePatternLayer, newLayerInfo.SourcePoint);

                UpdateTextForMode();
            });

            // Adding a layer changes every occurrence, so all selected models are marked dirty to
            // be rebuilt.
            BProject.UserSelection.SetAllSelectedDirty();
        }

        #endregion

        #region Common Mode Functions

        /// <summary>
        /// Sets the selection and mirrors it to the block editor, the status text and the yellow
        /// highlight. A null layer clears all of these.
        /// </summary>
        public void SelectLayerAndPoint(ComposeRuntimeLayer layer, VisualSnapPoint point)
        {
            // it's always set to baseLayer now not the specific occurrence
            selected_layer = layer?.BasePatternLayer;

            selected_point = point;

            selected_allLayers.Clear();
            // Old source highlights are cleared before the new ones are added, so only the current
            // selection stays yellow.
            ClearDragHighlights(drag_highlightedSourceLayers);
            if (selected_layer != null)
            {
                selected_allLayers.Add(selected_layer);
            }

            if (layer != null)
            {
                // disable events, otherwise a change client event loop can occur
                BProject.OnChangeObj.BlocklyEventsDisableWhile(() =>
                {
                    // not all layers have a block, i.e. nested variation layers
                    // in that case select the nested root, as that owns this block
                    if (layer is PatternLayer && layer.Parent?.Block != null && layer.Parent.BasePatternLayer == layer)
                    {
                        layer.Parent.Block.JS_SelectBlock();
                    }
                    else
                    {
                        layer.Block?.JS_SelectBlock();
                    }
                });

                BProject.Instance?.DispatchStatus("Selected Layer: " + layer.Path());

                AddDragHighlights(layer, drag_highlightedSourceLayers, BProject.yellowTexture);
            }
            else
            {
                BProject.Instance?.DispatchStatus(null);
            }
        }

        /// <summary>
        /// Also clears the target highlight and the status text. Source highlights are left in
        /// place so the selection stays visible.
        /// </summary>
        void ChangeMode(SelectionMode newMode)
        {
            selectionMode = newMode;

            UpdateTextForMode();
            ClearDragHighlights(drag_highlightedTargetLayers);

            BProject.Instance?.DispatchStatus(null);
        }

        #endregion

        #region Drag Highlights

        /// <summary>
        /// Removes the replacement texture from every mesh of the listed layers and then empties
        /// the list, so the same list can be reused.
        /// </summary>
        static void ClearDragHighlights(List<PatternLayer> mut_highlightedLayers)
        {
            foreach (var l in mut_highlightedLayers)
            {
                var renderMeshes = l.renderMeshes.SelectMany(m => m.odeMeshes);
                foreach (var odeMesh in renderMeshes)
                {
                    odeMesh.optTextureReplacement = null;
                }
            }

            mut_highlightedLayers.Clear();
        }

        /// <summary>
        /// Retextures every pattern layer of every occurrence and records them in the list, so
        /// ClearDragHighlights can undo exactly what was changed.
        /// </summary>
        static void AddDragHighlights(ComposeRuntimeLayer dragLayer, List<PatternLayer> mut_highlightedLayers, Texture2D highlight)
        {
            foreach (var occurrence in dragLayer.GetAllOccurrencesFromRoot())
            {
                foreach (var l in occurrence.AllPatternLayers)
                {
                    var renderMeshes = l.renderMeshes.SelectMany(m => m.odeMeshes);
                    foreach (var odeMesh in renderMeshes)
                    {
                        odeMesh.optTextureReplacement = highlight;
                    }
                    mut_highlightedLayers.Add(l);
                }
            }
        }

        #endregion

        #region Text

        /// <summary>
        /// Rebuilds the help text for the current mode and measures it. Any change that affects the
        /// offered keys has to call this, since DrawText only draws the cached result.
        /// </summary>
        void UpdateTextForMode()
        {
            var sb = new StringBuilder();

            if (showControls)
            {
                switch (selectionMode)
                {
                    case SelectionMode.Hover:

                        textBrush = Color.Black;
                        sb.AppendLine("Controls: (F1 to Hide)");
                        sb.AppendLine("Right-Click + Drag: Orbit Model");
                        sb.AppendLine("Shift + Right-Click + Drag: Move Orbit Target");
                        // Selection and transform keys are listed only for composition roots,
                        // which matches HandleHoverMode ignoring them when the root is a
                        // PatternLayer.
                        if (BProject.UserSelection.rootLayer is CompositionLayer)
                        {
                            sb.AppendLine("Left-Click: Select Layer or Marker");

                            if (CanTransformLayer(transform_layer, BProject.UserSelection.rootLayer))
                            {
                                sb.AppendLine("S: Scale Mode");
                                sb.AppendLine("R: Rotate Mode");
                                sb.AppendLine("T: Translate Mode");
                            }
                            else if (transform_layer != null)
                            {
                                sb.AppendLine("(Cannot transform selected base layer)");
                            }

                            if (selected_point != null)
                            {
                                sb.AppendLine("N: New Mode");
                            }

                            if (blockManager.Transactions.Count > 0)
                            {
                                sb.AppendLine($"Ctrl + Z: Undo (History: {blockManager.Transactions.Count})");
                            }
                        }

                        break;

                    case SelectionMode.DraggingMarker:

                        textBrush = Color.Black;
                        sb.AppendLine("Drag Mode");

                        break;

                    case SelectionMode.Scale:

                        textBrush = Color.Black;
                        AppendTransformModeText(sb, "Scale", transform_axes, "S");

                        break;

                    case SelectionMode.Rotation:

                        textBrush = Color.Black;
                        AppendTransformModeText(sb, "Rotation", transform_axes, "R");

                        break;

                    case SelectionMode.Translation:

                        textBrush = Color.Black;
                        AppendTransformModeText(sb, "Translation", transform_axes, "T");

                        break;

                    case SelectionMode.New:

                        textBrush = Color.Black;
                        sb.AppendLine("New Mode");
                        sb.AppendLine("N: Next Block");
                        sb.AppendLine("(+/-): Next/Prev Block");
                        sb.AppendLine("Left-Click: Apply Changes");
                        sb.AppendLine("Back: Cancel Changes");

                        break;
                }
            }
            else
            {
                sb.AppendLine("F1: Show Controls");
            }

            // Measured once here, because DrawText places the box from textSize on every frame.
            text = sb.ToString().Trim();
            textSize = Font.MeasureString(text);
        }

        /// <summary>
        /// Builds the lines for a transform mode. For example, scale with X locked gives "Scale
        /// Mode (X axis only)", "Y / Z: Lock Axis", the apply and cancel lines, and "X / Back:
        /// Enable All Axes".
        /// </summary>
        static void AppendTransformModeText(StringBuilder builder, string name, AxisMode axes, string key)
        {
            builder.Append($"{name} Mode");

            var axisKeys = new List<string>();
            var invAxisKeys = new List<string>();

            if (axes.Has(AxisMode.All))
            {
                builder.AppendLine();
                builder.AppendLine("X / Y / Z: Lock Axis");
            }
            else
            {
                builder.Append(" (");
                if (axes.Has(AxisMode.X)) { builder.Append("X"); axisKeys.Add("X"); } else { invAxisKeys.Add("X"); }
                if (axes.Has(AxisMode.Y)) { builder.Append("Y"); axisKeys.Add("Y"); } else { invAxisKeys.Add("Y"); }
                if (axes.Has(AxisMode.Z)) { builder.Append("Z"); axisKeys.Add("Z"); } else { invAxisKeys.Add("Z"); }
                builder.Append(" axis only)");
                builder.AppendLine();

                builder.AppendLine($"{string.Join(" / ", invAxisKeys)}: Lock Axis");
            }

            builder.AppendLine($"{key} / Left-Click: Apply Changes");
            builder.AppendLine("Right-Click: Cancel Changes");

            if (!axes.Has(AxisMode.All))
            {
                axisKeys.Add("Back");
                builder.AppendLine($"{string.Join(" / ", axisKeys)}: Enable All Axes");
            }
            else
            {
                // With all axes active, Back cancels, which matches the Back test in the transform
                // handlers.
                builder.AppendLine("Back: Cancel Changes");
            }
        }
        #endregion

        #region Point/Region Highlight Checks

        /// <summary>
        /// Returns true when the moved layer's subtree uses any compose variable found on the path
        /// from the target to the root, since attaching it there would nest a composition inside
        /// itself.
        /// </summary>
        bool WillCauseRecursion(ComposeRuntimeLayer targetLayer, ComposeRuntimeLayer moveLayer)
        {
            var pathsHierarchy = ImmutableHashSet<BlocklyBlock>.Empty.ToBuilder();

            // layers add to path when traveling up a hierarchy
            var scope = targetLayer;
            while (scope != null)
            {
                if (scope.GetBlockRef() is ComposeVarBlock cV)
                    pathsHierarchy.Add(cV);

                scope = scope.Parent;
            }

            var immutableSet = pathsHierarchy.ToImmutable();

            // check all move layers to see if they contain a recursion of the paths hierarchy
            if (FindRecursion(moveLayer, immutableSet)) return true;

            return false;
        }

        /// <summary>
        /// Checks the layer's own ancestor path for a repeated compose variable, then searches its
        /// children against that path; true means some composition contains itself.
        /// </summary>
        bool HasRecursion(VirtualBlock layer)
        {
            // layers add to path when traveling up a hierarchy
            var pathsHierarchy = ImmutableHashSet<BlocklyBlock>.Empty.ToBuilder();
            var scope = layer.layer;
            while (scope != null)
            {
                // HashSet-style Add returns false for a variable already on the path, which means
                // a composition is its own ancestor.
                if (scope.GetBlockRef() is ComposeVarBlock cV && !pathsHierarchy.Add(cV))
                {
                    return true;
                }

                scope = scope.Parent;
            }

            var immutableSet = pathsHierarchy.ToImmutable();

            foreach (var childLayer in layer.layer.Layers)
            {
                if (FindRecursion(childLayer, immutableSet))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Depth-first search that returns true as soon as a compose variable already on the
        /// current path shows up again.
        /// </summary>
        bool FindRecursion(ComposeRuntimeLayer current, ImmutableHashSet<BlocklyBlock> pathsHierarchy)
        {
            // if we are referencing a block we have already seen, we found a recursion
            BlocklyBlock block = current.GetBlockRef();
            if (block is ComposeVarBlock comp && pathsHierarchy.Contains(comp))
            {
                return true;
            }

            // extend the path with this layer's block, so the check is also performed on the children
            var postAddition = (block is ComposeVarBlock compB) ? pathsHierarchy.Add(compB) : pathsHierarchy;

            #region MAIN RECURSION

            foreach (var childLayer in current.Layers)
            {
                if (FindRecursion(childLayer, postAddition))
                {
                    return true;
                }
            }

            #endregion

            return false;
        }

        /// <summary>
        /// Two decimals for every value written to blocks or shown in previews; Math.Round with no
        /// mode rounds halves to even.
        /// </summary>
        static float RoundValueForUI(float value)
        {
            return (float)Math.Round(value, 2);
        }
        #endregion

        #region Highlights
        /// <summary>
        /// Returns the mesh's bounding box passed through a scale of aabbPadding, for the cheap
        /// rejection test in PickLayer.
        /// </summary>
        BoundingBox GetMeshAABBWithPadding(BMesh bmesh)
        {
            BoundingBox aabb = bmesh.GetOrCreateAABB();
            aabb.Transform(Matrix.CreateScale(aabbPadding));
            return aabb;
        }

        #endregion

        #region Input

        /// <summary>
        /// Undo needs the left Control key held while Z is pressed; the right Control key is not
        /// checked.
        /// </summary>
        static bool UndoPressed(Keyboard keyb)
        {
            return keyb.IsKeyDown(Keys.LeftControl) && keyb.WasPressed(Keys.Z);
        }

        /// <summary>
        /// Lowers minPointDist and returns true when the point is nearer the mouse ray than the
        /// best so far. Callers keep the last point for which it returned true.
        /// </summary>
        bool CheckIfPointIsCloser3d(VisualSnapPoint point, ref float minPointDist)
        {
            var pointDist = DistanceToLineSq(mouseRay.Ray, point.WorldPosition.value);

            // if these raypoints are closer than what we already have,
            // make them the new selection
            if (pointDist < minPointDist)
            {
                minPointDist = pointDist;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Calculates the distance of a point to a line specified by a ray. 
        /// </summary>
        /// <param name="ray">The ray used by the line</param>
        /// <param name="point">The point that is checked</param>
        /// <returns>The shortest distance of a point to a line</returns>
        public static float DistanceToLineSq(Ray ray, Vector3 point)
        {
            // For a unit-length direction this is the squared perpendicular distance. For example,
            // a ray from the origin along (0,0,1) and the point (3,4,10) give a cross product of
            // (-4,3,0), so 25, a distance of 5.
            return Vector3.Cross(ray.Direction, (point - ray.Position)).LengthSquared();
        }

        #endregion

        #region Transform Logic

        /// <summary>
        /// Computes the world-space ray ↔ plane intersection
        /// Returns the point where the ray intersect the plane
        /// </summary>
        Vector3 GetTransformRayPlaneIntersectionStartPoint(bool isTranslationMode)
        {
            Vector3 planeNormal = GetTransformPlaneNormal(isTranslationMode);
            Vector3? mouseStartPoint = GetRayPointOnPlane(CreatePlane(transform_origin, planeNormal), transform_mouseRayStart); // if ray doesn't intersect, use a random point on the plane
            // When that ray misses the plane, a point one tangent step from the pivot on the plane
            // is used, so later directions and lengths are still defined.
            return mouseStartPoint != null ? mouseStartPoint.Value : transform_origin + planeNormal.GetTangentVector();
        }

        // return true if changed 
        bool HandleTransformXYZChangeModeInput()
        {
            // X
            if (transform_axes != AxisMode.X && keyb.WasPressed(Keys.X))
            {
                transform_axes = AxisMode.X;
                transform_renderAxis = Vector3.UnitX;
                transform_renderAxisBrush = Color.Red;
                UpdateTextForMode();
                return true;
            }
            // Y
            if (transform_axes != AxisMode.Y && keyb.WasPressed(Keys.Y))
            {
                transform_axes = AxisMode.Y;
                transform_renderAxis = Vector3.UnitY;
                transform_renderAxisBrush = Color.Green;
                UpdateTextForMode();
                return true;
            }
            // Z
            if (transform_axes != AxisMode.Z && keyb.WasPressed(Keys.Z))
            {
                transform_axes = AxisMode.Z;
                transform_renderAxis = Vector3.UnitZ;
                transform_renderAxisBrush = Color.Blue;
                UpdateTextForMode();
                return true;
            }
            // Reset
            if (transform_axes == AxisMode.X || transform_axes == AxisMode.Y || transform_axes == AxisMode.Z)
            {
                if (keyb.WasPressed(Keys.Back) || (transform_axes == AxisMode.X && keyb.WasPressed(Keys.X)) || (transform_axes == AxisMode.Y && keyb.WasPressed(Keys.Y)) || (transform_axes == AxisMode.Z && keyb.WasPressed(Keys.Z)))
                {
                    transform_axes = AxisMode.All;
                    transform_renderAxis = null;
                    UpdateTextForMode();
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// With all axes free, the plane faces the camera. When rotating or scaling, the plane's
        /// normal is the locked axis. When translating, the normal is chosen so the plane contains
        /// the locked axis, with a second choice for when the view runs along the first.
        /// </summary>
        Vector3 GetTransformPlaneNormal(bool isTranslationMode)
        {
            Vector3 planeNormal = Vector3.Zero;
            if (AxisModeExt.Has(transform_axes, AxisMode.All))
            {
                planeNormal = -camera.ViewDirection;
            }
            else
            {
                if (isTranslationMode)
                {
                    if (AxisModeExt.Has(transform_axes, AxisMode.X))
                    {
                        // project viewDirection onto x axis                                        (they are orthogonal)
                        if (Vector3.Cross(camera.ViewDirection, Vector3.UnitY).LengthSquared() != 0) planeNormal.Y = 1; // if ViewDir is not parallel to Y
                        else planeNormal.Z = 1; // must be parallel to Z (or X!), use Z as alternative    
                    }
                    if (AxisModeExt.Has(transform_axes, AxisMode.Y))
                    {
                        // project viewDirection onto y axis
                        if (Vector3.Cross(camera.ViewDirection, Vector3.UnitX).LengthSquared() != 0) planeNormal.X = 1; // if ViewDir is not parallel to X
                        else planeNormal.Z = 1; // must be parallel to Z (or Y!), use Z as alternative    
                    }
                    if (AxisModeExt.Has(transform_axes, AxisMode.Z))
                    {
                        // project viewDirection onto z axis
                        if (Vector3.Cross(camera.ViewDirection, Vector3.UnitY).LengthSquared() != 0) planeNormal.Y = 1; // if ViewDir is not parallel to Y
                        else planeNormal.X = 1; // must be parallel to X (or Z!), use X as alternative    
                    }
                }
                else
                {
                    if (AxisModeExt.Has(transform_axes, AxisMode.X)) planeNormal.X = 1;
                    if (AxisModeExt.Has(transform_axes, AxisMode.Y)) planeNormal.Y = 1;
                    if (AxisModeExt.Has(transform_axes, AxisMode.Z)) planeNormal.Z = 1;
                }
                // check if no axis, or all axis are not set
                if (planeNormal.LengthSquared() == 0)
                {
                    // cannot do cross product(DirectionToMouseStartPoint,Direction), Direction is colinear to ray direction -> point mouse to ray direction as tangent
                    planeNormal = Vector3.Up;
                }
                else
                {
                    planeNormal.Normalize();
                }
            }

            return planeNormal;
        }

        /// <summary>
        /// Common behaviour ending a transform state
        /// </summary>
        /// <param name="reset">should the transform state should be reseted to the state before the transform</param>
        void EndTransformMode(bool reset)
        {
            if (reset)
            {
                ResetLayersToOriginalWorlds();
            }
            scale_lastDelta = Vector3.One;
            rot_localRotation = Quaternion.Identity;
            trans_lastDelta = Vector3.Zero;
            transform_axes = AxisMode.All;
            transform_renderAxis = null;
            OriginalLayerWorlds.Clear();

            BProject.Instance.DispatchStatus(null);
            ChangeMode(SelectionMode.Hover);
        }

        #region Edit state helper functions

        /// <summary>
        /// Tells whether a layer belongs to the dragged hierarchy, so its markers are neither
        /// picked nor drawn as targets. Nested patterns are judged by their nested root, or always
        /// kept when allowNestedPatterns is true.
        /// </summary>
        static bool LayerIsInDragHierarchy(PatternLayer layer, ComposeRuntimeLayer dragLayer, bool allowNestedPatterns)
        {
            if (dragLayer == null)
            {
                return false;
            }

            if (layer.IsNestedPattern)
            {
                if (allowNestedPatterns)
                {
                    return false;
                }

                // invalid if it is part of the dragged hierarchy new_definition
                var nestedParent = layer.NestedPatternRoot;
                // Walks up from the dragged layer only while the parents are PatternLayers; the
                // first parent of another type ends the search.
                ComposeRuntimeLayer current = dragLayer;
                do
                {
                    if (current == nestedParent)
                    {
                        return true;
                    }

                    current = current.Parent as PatternLayer;
                } while (current != null);

                return false;
            }

            // invalid if it is part of the dragged hierarchy new_definition
            ComposeRuntimeLayer target = layer;
            do
            {
                // Walks up from the candidate: it is in the hierarchy if an ancestor is the
                // dragged layer or a composition whose base pattern is the dragged layer.
                if (target == dragLayer || (target is CompositionLayer && (target as CompositionLayer).BasePatternLayer == dragLayer))
                {
                    return true;
                }

                target = target.Parent;
            } while (target != null);

            return false;
        }

        /// <summary>
        /// Not the root, not the root's first child and not mirrored. IndexOf returns -1 for deeper
        /// layers, so they pass the index test.
        /// </summary>
        private static bool CanTransformLayer(ComposeRuntimeLayer layer, ComposeRuntimeLayer rootLayer)
        {
            return layer != null && layer != rootLayer && rootLayer.Layers.IndexOf(layer) != 0 && !layer.Layer_Options.HasMirror;
        }

        /// <summary>
        /// Turns a picked layer into the one an edit should move: a base pattern of a non-root
        /// composition moves that composition, and a nested pattern moves its nested root.
        /// </summary>
        private static ComposeRuntimeLayer GetMoveLayer(ComposeRuntimeLayer originalLayer)
        {
            if (originalLayer == null)
            {
                return null;
            }

            // ignore the base pattern layer when moving the composition pattern layer
            ComposeRuntimeLayer moveLayer;
            if (originalLayer == originalLayer.Parent?.BasePatternLayer && originalLayer.Parent.Parent != null)
            {
                moveLayer = originalLayer.Parent;
            }
            else
            {
                moveLayer = originalLayer;
            }

            // if we have the nested layer, return the PatternLayer that holds its logic
            if (moveLayer is PatternLayer && (moveLayer as PatternLayer).IsNestedPattern)
            {
                moveLayer = (moveLayer as PatternLayer).NestedPatternRoot;
            }

            return moveLayer;
        }

        /// <summary>
        /// Lists every layer a world edit must touch, for each occurrence of the layer, or only for
        /// the layer itself when singleInstanceOnly is set. A base pattern is swapped for its
        /// composition's descendants, which are what gets rendered.
        /// </summary>
        static IEnumerable<ComposeRuntimeLayer> GetLayerSelfAndDescendants(ComposeRuntimeLayer root, ComposeRuntimeLayer layer, bool singleInstanceOnly = false)
        {
            foreach (var occurrence in layer.GetAllOccurrencesFromRoot())
            {
                if (singleInstanceOnly && occurrence != layer)
                {
                    continue;
                }

                // if the occurrence is a PatternLayer apply it to the CompositionLayer which is used for rendering
                if (occurrence.Parent is CompositionLayer && (occurrence.Parent as CompositionLayer).BasePatternLayer == occurrence)
                {
                    foreach (var l in (occurrence.Parent as CompositionLayer).AllDescendantLayers)
                    {
                        yield return l;
                    }
                }
                else
                {
                    foreach (var l in occurrence.SelfAndDescendantLayers)
                    {
                        yield return l;
                    }
                }

                if (singleInstanceOnly)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Returns the parent's base pattern, or null when there is none or when the layer is that
        /// base pattern itself.
        /// </summary>
        static PatternLayer GetBasePatternLayer(ComposeRuntimeLayer layer)
        {
            var basePattern = layer.Parent?.BasePatternLayer;
            return basePattern != null && basePattern != layer ? basePattern : null;
        }

        #endregion

        #region World Edit Logic

        /// <summary>
        /// Applies a scale, rotation and translation delta about offset to every layer from
        /// GetLayerSelfAndDescendants. Each starts from the world stored in OriginalLayerWorlds,
        /// and the current world is recorded there on first use, so repeated calls do not
        /// accumulate.
        /// </summary>
        static void ApplyDeltaWorldToLayerAndDescendants(ComposeRuntimeLayer rootLayer, ComposeRuntimeLayer layer, Vector3 offset, SRTMatrix deltaWorld, Dictionary<ComposeRuntimeLayer, SRTMatrix> OriginalLayerWorlds, bool singleInstanceOnly = false, bool recreatePhysics = false)
        {
            foreach (var l in GetLayerSelfAndDescendants(rootLayer, layer, singleInstanceOnly))
            {
                if (!OriginalLayerWorlds.TryGetValue(l, out var world))
                {
                    world = l.CombinedWorld;
                    OriginalLayerWorlds.Add(l, world);
                }
                world.Addi(deltaWorld, offset);
                SetLayerWorld(l, world);

                // if the mesh was created during the original calculation, it will need the relative change added
                if (recreatePhysics)
                {
                    // Physics gets only the scale part of the delta.
                    SRTMatrix deltaPhysicsScale = new SRTMatrix(deltaWorld.scale, Quaternion.Identity, Vector3.Zero);
                    l.RecreatePhysicsIfExist(deltaPhysicsScale);
                }
            }

            // handle rendering updates after both both PatternLayer and CompositonLayer components have updated
            foreach (var render in BProject.UserSelection.RenderModels)
            {
                render.odeModel.PopulateAbsoluteTransforms();
            }
        }

        /// <summary>
        /// Writes every stored world back, then refreshes the render transforms once, which undoes
        /// a cancelled transform.
        /// </summary>
        void ResetLayersToOriginalWorlds()
        {
            foreach (var layerWorldPair in OriginalLayerWorlds)
            {
                SetLayerWorld(layerWorldPair.Key, layerWorldPair.Value);
            }

            // handle rendering updates after both both PatternLayer and CompositonLayer components have updated
            foreach (var render in BProject.UserSelection.RenderModels)
            {
                render.odeModel.PopulateAbsoluteTransforms();
            }
        }

        /// <summary>
        /// The layer's world, its rig and a pattern layer's mesh are set together, so picking,
        /// animation and drawing stay in step.
        /// </summary>
        static void SetLayerWorld(ComposeRuntimeLayer layer, SRTMatrix world)
        {
            layer.CombinedWorld = world;
            layer.rig?.SetWorld(world);
            (layer as PatternLayer)?.Mesh?.SetWorld(world);
        }

        #endregion

        #region Helper Functions
        Plane CreatePlane(Vector3 center, Vector3 normal)
        {
            // Plane in the normal-and-distance form, with d = -dot(center, normal). For example,
            // center (0,2,0) and normal (0,1,0) give d = -2, the plane y = 2.
            return new Plane(normal, -Vector3.Dot(center, normal));
        }

        static Vector3? GetRayPointOnPlane(Plane plane, Ray Ray)
        {
            //Ray does intersect with plane in forward direction
            float? distance = Ray.Intersects(plane);
            // Ray.Intersects gives null when the ray is parallel to the plane or the plane is
            // behind it; callers treat that as no point this frame.
            if (distance == null) return null;

            var mouseHit = Ray.Position + Ray.Direction * (float)distance;
            return mouseHit;
        }

        #endregion

        #endregion

        #region Render

        /// <summary>
        /// Draws the markers, axis guide and mouse arrow only while editing is possible, and always
        /// draws the help text, all under the lock that UpdateSelection uses.
        /// </summary>
        public void Render(IMessageRenderer r, MouseRay mouseRay, int controlWidth, int controlHeight)
        {
            lock (BProject.UserSelection.UpdateRenderLock)
            {
                #region Show highlighting points

                // Visualize hover_mainPoints near the camera
                if (CanVisualSelect)
                {
                    DrawHoverUserPoints(r, mouseRay, controlWidth, controlHeight);

                    if (transform_renderAxis != null)
                    {
                        // The guide runs 1000 units each way from the pivot along the locked axis:
                        // the negative half is in the axis colour and the positive half in black.
                        var p1 = Vector3.Transform(transform_origin + (transform_renderAxis.Value * -1000), transform_renderTransform);
                        var p2 = Vector3.Transform(transform_origin + (transform_renderAxis.Value * 1000), transform_renderTransform);
                        r.WithStates(BlendState.Opaque, DepthStencilState.None, RasterizerState.CullNone, () =>
                        {
                            r.ShaderGlobal_World = Matrix.Identity;
                            LineArrowVis.Render(r, p1, transform_origin, transform_renderAxisBrush);
                            LineArrowVis.Render(r, transform_origin, p2, Color.Black);
                        });
                    }

                    if (transformMousePoint != null)
                    {
                        // indicate
                        if (selectionMode == SelectionMode.Scale || selectionMode == SelectionMode.Rotation || selectionMode == SelectionMode.Translation)
                        {
                            r.WithStates(BlendState.Opaque, DepthStencilState.None, RasterizerState.CullNone, () =>
                            {
                                r.ShaderGlobal_World = Matrix.Identity;
                                LineArrowVis.Render(r, transform_origin, transformMousePoint.Value, Color.Red);
                            });
                        }
                    }
                }

                #endregion

                #region Text

                // show UI text
                DrawText();

                #endregion
            }
        }

        /// <summary>
        /// Draws marker sprites in view space. Which markers appear depends on the mode, and the
        /// hovered, drag target and selected points are drawn last, without depth, so they stay on
        /// top.
        /// </summary>
        void DrawHoverUserPoints(IMessageRenderer r, MouseRay mouseRay, int controlWidth, int controlHeight)
        {
            if (mouseRay == null)
            {
                return;
            }
            var viewport = GetViewport(r.Device, controlWidth, controlHeight);

            // The ray is refreshed for this control's size, so the next update picks against the
            // same viewport that was drawn.
            mouseRay.UpdateMouseRay(viewport);

            SpriteRenderer textRenderer = DI.Import<SpriteRenderer>();

            // Sprites arrive already in view space, so View is identity and World only flips Y
            // back before the camera projection.
            billboardPointffect.World = invertY;
            billboardPointffect.View = Matrix.Identity;
            billboardPointffect.Projection = camera.ProjectionMatrix;

            SpriteEffectState spriteState_DepthNone = SpriteEffectState.Default;
            spriteState_DepthNone.RasterizerState = RasterizerState.CullNone;
            spriteState_DepthNone.Effect = billboardPointffect;

            SpriteEffectState spriteState_DepthRead = SpriteEffectState.DepthRead;
            spriteState_DepthRead.RasterizerState = RasterizerState.CullNone;
            spriteState_DepthRead.Effect = billboardPointffect;

            switch (selectionMode)
            {
                case SelectionMode.Hover:

                    if (selected_allLayers.Count > 0)
                    {
                        textRenderer.DrawSection(spriteState_DepthNone, () =>
                        {
                            foreach (var l in selected_allLayers)
                            {
                                foreach (var point in l.UserPoints)
                                {
                                    DrawPoint(textRenderer.Batch, point);
                                }
                            }
                        });
                    }
                    // display the highlighted point or all on the layer
                    else if (hover_allLayers.Count > 0)
                    {
                        textRenderer.DrawSection(spriteState_DepthNone, () =>
                        {
                            foreach (var l in hover_allLayers)
                            {
                                foreach (var point in l.UserPoints)
                                {
                                    DrawPoint(textRenderer.Batch, point);
                                }
                            }
                        });
                    }

                    break;
                case SelectionMode.DraggingMarker:

                    // While dragging, every marker outside the dragged hierarchy is drawn with
                    // depth testing, so markers behind geometry are hidden.
                    textRenderer.DrawSection(spriteState_DepthRead, () =>
                    {
                        foreach (var layer in BProject.UserSelection.rootLayer.AllSelectableLayers(false))
                        {
                            if (!LayerIsInDragHierarchy(layer, dragLayer, true))
                            {
                                foreach (var point in layer.UserPoints)
                                {
                                    DrawPoint(textRenderer.Batch, point);
                                }
                            }
                        }
                    });

                    // must be done after all others
                    textRenderer.DrawSection(spriteState_DepthNone, () =>
                    {
                        DrawPoint(textRenderer.Batch, hover_mainPoint); // to ensure its above the depth writes of all other points (like one behind another) indicating which one the drag started from
                    });
                    break;
            }

            // must be done after all others
            textRenderer.DrawSection(spriteState_DepthNone, () =>
            {
                if (hover_mainPoint != null)
                {
                    DrawPoint(textRenderer.Batch, hover_mainPoint);
                }
                if (drag_otherPoint != null)
                {
                    DrawPoint(textRenderer.Batch, drag_otherPoint);
                }
                if (selected_point != null)
                {
                    DrawPoint(textRenderer.Batch, selected_point);
                }
            });
        }

        Viewport GetViewport(GraphicsDevice device)
        {
            return GetViewport(device, controlWidth, controlHeight);
        }

        /// <summary>
        /// The device viewport resized to the control, so projection and ray math use the control's
        /// size and not the whole back buffer.
        /// </summary>
        static Viewport GetViewport(GraphicsDevice device, int controlWidth, int controlHeight)
        {
            Viewport viewport = device.Viewport;
            viewport.Width = controlWidth;
            viewport.Height = controlHeight;
            return viewport;
        }

        void DrawPoint(SpriteBatch batch, VisualSnapPoint point)
        {
            Color brush;
            // Colour priority: hovered red, drag target light green, selected dark goldenrod, then
            // line markers pink, centre points gray and the rest gold.
            if (point == hover_mainPoint)
            {
                brush = Color.Red;
            }
            else if (point == drag_otherPoint)
            {
                brush = Color.LightGreen;
            }
            else if (point == selected_point)
            {
                brush = Color.DarkGoldenrod;
            }
            else if (point.IsLineMarker)
            {
                brush = Color.Pink;
            }
            else if (point.IsCenterPoint)
            {
                brush = Color.Gray;
            }
            else
            {
                brush = Color.Gold;
            }
            Vector3 view = ToViewSpace(point);
            float size = 0.08f;

            // The view-space depth becomes the sprite's layer depth, so the depth-read pass hides
            // markers behind geometry.
            batch.Draw(circleTexture, new Vector2(view.X, view.Y), null, brush, 0, new Vector2(32), size, SpriteEffects.None, view.Z);
        }

        Vector3 ToViewSpace(VisualSnapPoint point)
        {
            // Moves the point 5 units toward the camera before converting it, so a marker on a
            // surface is not hidden by that surface.
            return Vector3.Transform(point.WorldPosition.value + camera.ViewDirection * -5, camera.ViewMatrix * invertY);
        }

        /// <summary>
        /// Draws the help text in a translucent box at the bottom right, 10 pixels in. For example,
        /// text of 200 by 100 gives a 220 by 120 box starting 230 pixels from the right edge.
        /// </summary>
        void DrawText()
        {
            SpriteRenderer textRenderer = DI.Import<SpriteRenderer>();
            Vector2 halfOffset = new Vector2(10);
            float xGap = halfOffset.X;
            Vector2 areaSize = textSize + halfOffset * 2;
            textRenderer.DrawSection(SpriteEffectState.Default, () =>
            {
                textRenderer.Batch.Draw(BProject.whiteTexture, new Rectangle((int)(controlWidth - (areaSize.X + xGap)), (int)(controlHeight - areaSize.Y), (int)areaSize.X, (int)areaSize.Y), Color.WhiteSmoke * 0.4f);
                textRenderer.Batch.DrawString(Font, text, new Vector2(controlWidth, controlHeight) - textSize - halfOffset - new Vector2(xGap, 0), textBrush);
            });
        }

        #endregion
    }
}
