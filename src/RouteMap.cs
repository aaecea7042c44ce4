using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;

namespace ValheimMapRoutes
{
    // Used by both the large map and the compass map.
    // On the large map: a quill button sits just above the vanilla map buttons (adjusting neighbours that may overlap).
    // Clicking the quill toggles drawing mode, in which the vanilla selection frames are hidden, the quill becomes the cursor,
    // left drag draws a route, right drag pans, and clicking a route removes it.
    internal static class RouteMap
    {
        /// <summary>
        /// In local map pixels before zoom scaling. Spacing twice the size leaves a gap one dot
        /// wide.
        /// </summary>
        private const float DotSize = 4.5f;
        private const float DotSpacing = 9f;

        // Dots are sized and spaced in map-pixel space, so they shrink in world terms as you zoom in.
        // At or below this visible fraction of the map they are at full size; zoomed further out they shrink.
        private const float FullSizeZoom = 0.05f;

        // How strongly the dots shrink with the visible fraction of the map.
        private const float ZoomPower = 0.4f;

        // Smallest dots, as a fraction of full size.
        private const float MinZoomScale = 0.45f;
        /// <summary>
        /// In local map pixels from the pointer to the nearest segment of a route.
        /// </summary>
        private const float HitRadius = 12f;

        // Local map pixels between collected points. Keeps route storage bounded and removes jitter.
        private const float StrokeStep = 4f;
        /// <summary>
        /// In local map pixels, used when thinning a finished stroke.
        /// </summary>
        private const float StrokeTolerance = 1.5f;
        /// <summary>
        /// In screen pixels from where the right button was pressed.
        /// </summary>
        private const float DragThreshold = 6f;
        /// <summary>
        /// The cap applies per layer per frame. Further dots are not placed.
        /// </summary>
        private const int MaxDots = 6000;

        // Dashes for dashed lines.
        private const float DashLength = 6f;
        private const float DashGap = 5f;
        private const float DashThickness = 1.5f;

        // Grey for biome borders. Alpha scaled so they read dimmer than routes.
        private static readonly Color BorderColor = new Color(0.86f, 0.86f, 0.82f, 0.3f);

        private static readonly MethodInfo PointerPositionGetter = AccessTools.PropertyGetter(typeof(ZInput), "pointerPosition");
        private static readonly MethodInfo GetClosestPinToCursorMethod = AccessTools.Method(typeof(Minimap), "GetClosestPinToCursor");
        private static readonly MethodInfo SelectIconMethod = AccessTools.Method(typeof(Minimap), "SelectIcon");
        private static readonly FieldInfo SelectedTypeField = AccessTools.Field(typeof(Minimap), "m_selectedType");
        private static readonly AccessTools.FieldRef<Minimap, Vector3> MapOffsetRef = AccessTools.FieldRefAccess<Minimap, Vector3>("m_mapOffset");
        private static readonly Func<int, bool> GetMouseButton = MouseButtonMethod("GetMouseButton");
        private static readonly Func<int, bool> GetMouseButtonDown = MouseButtonMethod("GetMouseButtonDown");
        private static readonly FieldInfo LargeMapField = AccessTools.Field(typeof(Minimap), "m_mapImageLarge");
        private static readonly FieldInfo SmallMapField = AccessTools.Field(typeof(Minimap), "m_mapImageSmall");

        private static readonly FieldInfo[] VanillaFrameFields =
        {
            AccessTools.Field(typeof(Minimap), "m_selectedIcon0"),
            AccessTools.Field(typeof(Minimap), "m_selectedIcon1"),
            AccessTools.Field(typeof(Minimap), "m_selectedIcon2"),
            AccessTools.Field(typeof(Minimap), "m_selectedIcon3"),
            AccessTools.Field(typeof(Minimap), "m_selectedIcon4"),
            AccessTools.Field(typeof(Minimap), "m_selectedIconDeath"),
            AccessTools.Field(typeof(Minimap), "m_selectedIconBoss"),
            AccessTools.Field(typeof(Minimap), "m_selectedIconPing")
        };

        private static GameObject _button;
        private static Behaviour _buttonFrame;
        private static bool _broken;

        // A pool of dots, reused every frame rather than destroyed and recreated.
        private static readonly DotLayer LargeDots = new DotLayer();
        private static readonly DotLayer SmallDots = new DotLayer();

        // Biome borders sit beneath the routes.
        private static readonly DotLayer BorderDots = new DotLayer();

        // The stroke being drawn, if any.
        private static List<Vector3> _current;
        internal static bool Drawing { get; private set; }

        // Right-drag pans the map while drawing.
        private static bool _rightHeld;
        private static Vector2 _rightPressedAt;
        private static Vector2 _rightLast;

        internal static void Update(Minimap minimap)
        {
            // With no map shown, nothing is drawn and no input is handled.
            if (_broken || minimap.m_mode == Minimap.MapMode.None)
            {
                return;
            }

            // Sets a latch so the error is logged once and the add-on stays off for the session.
            if (!Ui.Available)
            {
                _broken = true;
                Plugin.Log.LogError("Map Routes disabled: UnityEngine.UI types not found in this game version");
                return;
            }

            if (minimap.m_mode == Minimap.MapMode.Small)
            {
                // Draw on the compass map.
                if (RouteStore.Refresh() && MapView.Get(minimap, out MapView view, true))
                {
                    // Scales dots by the ratio of the small to the large pin size. The check
                    // guards against a zero large size.
                    float size = minimap.m_pinSizeLarge > 0f ? minimap.m_pinSizeSmall / minimap.m_pinSizeLarge : 1f;
                    size /= CornerMap.Scale;
                    DrawRoutes(minimap, view, SmallDots, size);
                }

                return;
            }

            if (_button == null)
            {
                CreateButton(minimap);
            }

            if (!RouteStore.Refresh() || !MapView.Get(minimap, out MapView largeView))
            {
                return;
            }

            // Stops appending to a stroke whose list no longer holds a place in the stored routes.
            if (_current != null && !RouteStore.Routes.Contains(_current))
            {
                _current = null; // the route was removed
            }

            RouteArt.ShowQuillCursor(Drawing);

            if (Drawing)
            {
                ContinueStroke(largeView);
                Pan(minimap, largeView);
            }

            DrawBorders(minimap, largeView);
            DrawRoutes(minimap, largeView, LargeDots, 1f);
        }

        internal static void ToggleDrawing(Minimap minimap)
        {
            if (Drawing)
            {
                StopDrawing(minimap);
                return;
            }

            Drawing = true;

            // Hide the vanilla selection frames of the pin buttons.
            foreach (FieldInfo field in VanillaFrameFields)
            {
                // The second check also catches Unity objects that have been destroyed.
                if (field?.GetValue(minimap) is Behaviour frame && frame != null)
                {
                    frame.enabled = false;
                }
            }

            if (_buttonFrame != null)
            {
                _buttonFrame.enabled = true;
            }
        }

        internal static void StopDrawing(Minimap minimap)
        {
            if (!Drawing)
            {
                return;
            }

            Drawing = false;
            EndStroke(minimap);
            _rightHeld = false;

            if (_buttonFrame != null)
            {
                _buttonFrame.enabled = false;
            }

            RouteArt.ShowQuillCursor(false);

            // Put the vanilla frame back on whatever pin type it was.
            object selected = SelectedTypeField?.GetValue(minimap);
            if (selected != null)
            {
                // SelectIcon re-enables the frame for the stored pin type. The enum is passed
                // boxed.
                SelectIconMethod?.Invoke(minimap, new[] { selected });
            }
        }

        internal static void StartStroke(Minimap minimap)
        {
            // Any unfinished stroke is closed and saved before a new one begins.
            EndStroke(minimap);

            if (!RouteStore.Refresh() || !MapView.Get(minimap, out MapView view) || !view.Pointer(out Vector2 start))
            {
                return;
            }

            _current = new List<Vector3> { view.ToWorld(start) };
            // The stroke is stored as soon as it starts, so it is drawn live while the drag
            // continues.
            RouteStore.Routes.Add(_current);
        }

        internal static void EndStroke(Minimap minimap)
        {
            if (_current == null)
            {
                return;
            }

            // With no map view, FinishStroke still drops single-point strokes and saves, but skips
            // thinning.
            MapView? view = MapView.Get(minimap, out MapView value) ? value : (MapView?)null;
            FinishStroke(view);
        }

        private static void ContinueStroke(MapView view)
        {
            if (_current == null)
            {
                return;
            }

            // If ZInput has no such method, release is not detected here. The stroke stays open
            // until EndStroke or StopDrawing.
            if (GetMouseButton != null && !GetMouseButton(0))
            {
                FinishStroke(view);
                return;
            }

            if (!view.Pointer(out Vector2 local))
            {
                return;
            }

            // Store where the route went rather than what the zoom makes of it right now, so routes from
            // different zooms join up rather than stacking at different scales.
            if ((view.ToLocal(_current[_current.Count - 1]) - local).magnitude < StrokeStep)
            {
                return;
            }

            _current.Add(view.ToWorld(local));
        }

        private static void FinishStroke(MapView? view)
        {
            // Callers only get here with _current set.
            if (_current.Count < 2)
            {
                RouteStore.Routes.Remove(_current); // a single click is not a route
            }
            else if (view.HasValue)
            {
                Thin(_current, view.Value);
            }

            _current = null;
            RouteStore.Save();
        }

        private static void Pan(Minimap minimap, MapView view)
        {
            if (GetMouseButton == null || GetMouseButtonDown == null)
            {
                return;
            }

            Vector2 pointer = PointerPosition();

            // A press only starts a pan when it lands inside the map. The press point is kept for
            // RightDragged.
            if (GetMouseButtonDown(1) && view.Pointer(out _))
            {
                _rightHeld = true;
                _rightPressedAt = pointer;
                _rightLast = pointer;
                return;
            }

            if (!_rightHeld)
            {
                return;
            }

            if (!GetMouseButton(1))
            {
                _rightHeld = false;
                return;
            }

            // The null camera suits a screen-space overlay canvas. Both the last and the current
            // pointer go through the same conversion, so only their difference matters.
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(view.Rect, _rightLast, null, out Vector2 previous) &&
                RectTransformUtility.ScreenPointToLocalPointInRectangle(view.Rect, pointer, null, out Vector2 now))
            {
                // Dragging the cursor across the map moves m_mapOffset by the same amount as vanilla panning.
                float pixels = view.Uv.width * view.TextureSize * view.PixelSize / view.Size.x;
                Vector2 delta = (now - previous) * pixels;
                MapOffsetRef(minimap) -= new Vector3(delta.x, 0f, delta.y);
            }

            // The pointer is recorded even if conversion failed, so a later frame does not apply a
            // jump that spans several frames.
            _rightLast = pointer;
        }

        internal static bool RightDragged()
        {
            // The press point remains after release, so this reports the distance from the most
            // recent right press.
            return Drawing && (PointerPosition() - _rightPressedAt).magnitude > DragThreshold;
        }

        // Ramer-Douglas-Peucker: drops points that lie within 1.5 map-pixels of the line between their neighbours.
        private static void Thin(List<Vector3> route, MapView view)
        {
            if (route.Count < 3)
            {
                return;
            }

            // Thinning is measured in map pixels at the zoom when the stroke ends, so a stroke
            // finished zoomed out keeps fewer points.
            List<Vector2> pixels = route.ConvertAll(view.ToLocal);
            bool[] keep = new bool[route.Count];
            keep[0] = true;
            keep[route.Count - 1] = true;

            // An explicit stack instead of recursion, so long strokes cannot overflow the call
            // stack.
            Stack<KeyValuePair<int, int>> pending = new Stack<KeyValuePair<int, int>>();
            pending.Push(new KeyValuePair<int, int>(0, route.Count - 1));

            while (pending.Count > 0)
            {
                KeyValuePair<int, int> span = pending.Pop();
                int worst = -1;
                // Starting at the tolerance means a point is kept only if it deviates strictly
                // more than 1.5 pixels.
                float worstDistance = StrokeTolerance;

                for (int i = span.Key + 1; i < span.Value; i++)
                {
                    float deviation = DistanceToSegment(pixels[i], pixels[span.Key], pixels[span.Value]);
                    if (deviation > worstDistance)
                    {
                        worstDistance = deviation;
                        worst = i;
                    }
                }

                if (worst >= 0)
                {
                    keep[worst] = true;
                    pending.Push(new KeyValuePair<int, int>(span.Key, worst));
                    pending.Push(new KeyValuePair<int, int>(worst, span.Value));
                }
            }

            List<Vector3> thinned = new List<Vector3>();
            for (int i = 0; i < route.Count; i++)
            {
                if (keep[i])
                {
                    thinned.Add(route[i]);
                }
            }

            // The list is refilled in place because this same object is held in RouteStore.Routes.
            route.Clear();
            route.AddRange(thinned);
        }

        internal static bool RemoveRouteUnderPointer(Minimap minimap)
        {
            if (!RouteStore.Refresh() || !MapView.Get(minimap, out MapView view) || !view.Pointer(out Vector2 pointer))
            {
                return false;
            }

            // If vanilla is about to remove a pin that is on top of a route, let it win and keep the route.
            if (GetClosestPinToCursorMethod != null && GetClosestPinToCursorMethod.Invoke(minimap, null) != null)
            {
                return false;
            }

            List<Vector3> nearest = null;
            float bestDistance = HitRadius;

            foreach (List<Vector3> route in RouteStore.Routes)
            {
                for (int i = 1; i < route.Count; i++)
                {
                    float distance = DistanceToSegment(pointer, view.ToLocal(route[i - 1]), view.ToLocal(route[i]));
                    // The closest segment across all routes wins. Routes with a single point have
                    // no segment and are never hit here.
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        nearest = route;
                    }
                }
            }

            if (nearest == null)
            {
                return false;
            }

            // Clears the stroke in progress so nothing is added to a list that is no longer
            // stored.
            if (nearest == _current)
            {
                _current = null;
            }

            RouteStore.Routes.Remove(nearest);
            RouteStore.Save();
            return true;
        }

        // Copy one of the vanilla map buttons, move it above the others, and make it show the quill.
        private static void CreateButton(Minimap minimap)
        {
            // The button row is the parent of the first vanilla selection frame. If either is
            // missing, no button is made and the next frame tries again.
            if (!(VanillaFrameFields[0]?.GetValue(minimap) is Component vanilla) || !(vanilla.transform.parent is RectTransform row))
            {
                return;
            }

            try
            {
                LogLayout(minimap);
                GameObject copy = UnityEngine.Object.Instantiate(row.gameObject, row.parent);
                copy.name = "MapRoutesQuill";
                _button = copy;

                RectTransform rect = (RectTransform)copy.transform;
                // Instantiate appends the copy last. Taking the row's index places the copy before
                // it, which in a layout group puts it ahead of the vanilla rows.
                rect.SetSiblingIndex(row.GetSiblingIndex());

                // Neighbours inside an explicit layout group are carried along. Only free-positioned rows overlap.
                if (!Ui.HasLayoutGroup(row.parent))
                {
                    // Step by the spacing between the first two rows and grow the panel to make room.
                    Component other = VanillaFrameFields[1]?.GetValue(minimap) as Component;
                    RectTransform otherRow = other == null ? null : other.transform.parent as RectTransform;
                    // step is the offset from the first row to the second. Without a second row,
                    // one row height downward is used. The copy goes one step the other way.
                    Vector2 step = otherRow == null ? new Vector2(0f, -row.rect.height) : otherRow.anchoredPosition - row.anchoredPosition;
                    MakeRoom(row.parent as RectTransform, -step);
                    rect.anchoredPosition = row.anchoredPosition - step;
                }

                Behaviour image = Ui.GetImage(copy.transform);
                if (image != null)
                {
                    Sprite quill = RouteArt.Quill();
                    if (quill != null)
                    {
                        Ui.SetSprite(image, quill, true);
                    }

                    Ui.SetColor(image, Color.white);
                }

                // The copy keeps the vanilla selection frame; it shows while drawing.
                Transform frame = copy.transform.Find(vanilla.name);
                _buttonFrame = frame == null ? null : Ui.GetImage(frame);
                if (_buttonFrame != null)
                {
                    _buttonFrame.enabled = Drawing;
                }

                Rewire(copy, minimap);
            }
            catch (Exception caught)
            {
                Plugin.Log.LogError($"Adding the quill button failed: {caught}");
            }
        }

        // Grow a panel by the given amount, keeping its children where they were,
        // and move any sibling image it now overlaps out of the way by the same amount.
        private static void MakeRoom(RectTransform panel, Vector2 growth)
        {
            // sizeDelta equals the size only when the anchors meet at a point. Stretched panels,
            // and a zero growth, are left alone.
            if (panel == null || panel.anchorMin != panel.anchorMax || growth == Vector2.zero)
            {
                return;
            }

            List<KeyValuePair<RectTransform, Vector3>> group = new List<KeyValuePair<RectTransform, Vector3>>();
            foreach (Transform child in panel)
            {
                if (child is RectTransform rect && rect.anchorMin == rect.anchorMax)
                {
                    // World positions are recorded before resizing so that children can be put
                    // back exactly afterwards.
                    group.Add(new KeyValuePair<RectTransform, Vector3>(rect, rect.position));
                }
            }

            Vector2 size = new Vector2(Mathf.Abs(growth.x), Mathf.Abs(growth.y));
            // The shift keeps the edge opposite the growth fixed. For growth (0, 40) with pivot y
            // 0.5, the panel moves up 20, so its bottom stays put and its top rises 40. For growth
            // (0, -40) with pivot y 0, it moves down 40 and the top stays.
            Vector2 shift = new Vector2(
                growth.x > 0f ? panel.pivot.x * size.x : -(1f - panel.pivot.x) * size.x,
                growth.y > 0f ? panel.pivot.y * size.y : -(1f - panel.pivot.y) * size.y);
            panel.sizeDelta += size;
            panel.anchoredPosition += shift;

            foreach (KeyValuePair<RectTransform, Vector3> row in group)
            {
                row.Key.position = row.Value;
            }

            Rect landed = WorldRect(panel);
            // The growth is converted to world space so siblings move by the same on-screen amount
            // as the panel grew.
            Vector3 step = panel.TransformVector(growth);
            foreach (Transform sibling in panel.parent)
            {
                if (sibling == panel || !(sibling is RectTransform rect) || rect.anchorMin != rect.anchorMax ||
                    Ui.GetImage(sibling) == null)
                {
                    continue;
                }

                if (WorldRect(rect).Overlaps(landed))
                {
                    rect.position += step;
                }
            }
        }

        private static Rect WorldRect(RectTransform rect)
        {
            Vector3[] corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            // GetWorldCorners returns bottom-left first and top-right third. Rotation is not
            // represented in the resulting Rect.
            return Rect.MinMaxRect(corners[0].x, corners[0].y, corners[2].x, corners[2].y);
        }

        // Logs the map buttons and the panels holding them.
        private static void LogLayout(Minimap minimap)
        {
            List<Transform> chain = new List<Transform>();
            foreach (FieldInfo field in VanillaFrameFields)
            {
                if (!(field?.GetValue(minimap) is Component frame) || !(frame.transform.parent is RectTransform row))
                {
                    continue;
                }

                Plugin.Log.LogInfo($"Map button {field.Name}: {Describe(row)}");
                for (Transform p = row.parent; p != null && p != minimap.m_largeRoot.transform.parent; p = p.parent)
                {
                    if (!chain.Contains(p))
                    {
                        chain.Add(p);
                    }
                }
            }

            foreach (Transform transform in chain)
            {
                Plugin.Log.LogInfo($"Map panel {Path(transform, minimap)}: {Describe(transform)}");
                foreach (Transform child in transform)
                {
                    if (chain.Contains(child) || Ui.GetImage(child) == null)
                    {
                        continue;
                    }

                    Plugin.Log.LogInfo($"  child {child.name}: {Describe(child)}");
                }
            }
        }

        private static string Describe(Transform transform)
        {
            RectTransform rect = transform as RectTransform;
            Behaviour image = Ui.GetImage(transform);
            string layout = Ui.HasLayoutGroup(transform) ? ", layout group" : "";
            string tinted = image != null && image.enabled ? $", image {Ui.GetSprite(image)?.name ?? "none"}" : "";

            return rect == null
                ? $"{transform.name} world {transform.position}"
                : $"{transform.name}, anchored {rect.anchoredPosition}, anchors {rect.anchorMin}-{rect.anchorMax}, " +
                  $"pivot {rect.pivot}, size {rect.rect.size}, world {rect.position}{tinted}{layout}";
        }

        private static string Path(Transform transform, Minimap minimap)
        {
            string path = transform.name;
            for (Transform parent = transform.parent; parent != null && parent != minimap.transform; parent = parent.parent)
            {
                path = parent.name + "/" + path;
            }

            return path;
        }

        // Strip the copy's gamepad handler, give every event a fresh instance so the vanilla listeners are dropped,
        // and replace the hover text.
        private static void Rewire(GameObject copy, Minimap minimap)
        {
            foreach (Component component in copy.GetComponentsInChildren<Component>(true))
            {
                // Components whose script is missing come back as null.
                if (component == null)
                {
                    continue;
                }

                string typeName = component.GetType().Name;
                if (typeName == "UIGamePad")
                {
                    // Destroy takes effect at the end of the frame.
                    UnityEngine.Object.Destroy(component);
                    continue;
                }

                if (typeName == "UITooltip")
                {
                    AccessTools.Field(component.GetType(), "m_text")?.SetValue(component, "Draw route");
                }

                // With DeclaredOnly, each base type is visited in turn, since private fields of
                // base classes are not returned from the derived type.
                for (Type type = component.GetType(); type != null && type != typeof(Component); type = type.BaseType)
                {
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    {
                        // Only concrete event types with a parameterless constructor can be
                        // recreated. Others keep their copied listeners.
                        if (!typeof(UnityEventBase).IsAssignableFrom(field.FieldType) || field.FieldType.IsAbstract ||
                            field.FieldType.GetConstructor(Type.EmptyTypes) == null)
                        {
                            continue;
                        }

                        // Instantiate copies the vanilla button's serialized listeners. A fresh
                        // event of the same type carries none, so clicks no longer trigger the
                        // vanilla action.
                        field.SetValue(component, Activator.CreateInstance(field.FieldType));
                    }
                }
            }

            // The quill handler is added after the events are replaced; adding it earlier would be
            // wiped.
            Ui.OnClick(copy, () => ToggleDrawing(minimap));
        }

        // Routes are stored as world positions and re-projected onto the map each frame.
        // That makes them follow between the large and compass maps.
        // Dots are sized and spaced in map-pixel space and so shrink with world scale as you zoom in.
        private static void DrawRoutes(Minimap minimap, MapView view, DotLayer layer, float scale)
        {
            Prepare(layer, view, scale, "MapRoutes");
            Color color = RouteArt.Red(minimap);

            foreach (List<Vector3> route in RouteStore.Routes)
            {
                DrawLine(layer, view, route, color);

                // A single-point route, such as a stroke just begun, is shown as one dot if it
                // lies inside the map.
                if (route.Count == 1)
                {
                    Vector2 local = view.ToLocal(route[0]);
                    if (local.x >= 0f && local.y >= 0f && local.x <= view.Size.x && local.y <= view.Size.y)
                    {
                        PlaceDot(layer, local, color);
                    }
                }
            }

            HideUnused(layer);
        }

        // Biome borders, drawn as dashes where the land is explored.
        // Drawn before the routes so a route always reads on top of a boundary it crosses.
        private static void DrawBorders(Minimap minimap, MapView view)
        {
            // Prepare runs even with borders off, so Used returns to 0 and HideUnused hides every
            // leftover dash.
            Prepare(BorderDots, view, 1f, "MapRoutesBiomeBorders", below: true);

            if (Plugin.BiomeBordersEnabled.Value && BiomeBorders.Refresh(minimap))
            {
                // Dashes and gaps scale with zoom by the same factor as the layer's dots.
                float scale = BorderDots.Size / DotSize;
                // x is the dash length and y its thickness.
                Vector2 dash = new Vector2(DashLength * scale, DashThickness * scale);
                float period = (DashLength + DashGap) * scale;

                foreach (List<Vector3> line in BiomeBorders.Lines)
                {
                    DrawDashes(view, line, dash, period);
                }
            }

            HideUnused(BorderDots);
        }

        // Create the layer on first use and size its dots for the current zoom.
        private static void Prepare(DotLayer layer, MapView view, float scale, string name, bool below = false)
        {
            // Unity's null check is also true after the map UI is destroyed. Pooled dots are then
            // gone, so the lists are cleared with the new root.
            if (layer.Root == null)
            {
                GameObject container = new GameObject(name, typeof(RectTransform));
                layer.Root = (RectTransform)container.transform;
                layer.Root.SetParent(view.Rect, false);
                if (below)
                {
                    // Earlier siblings render first, so borders sit under the route layer made
                    // afterwards.
                    layer.Root.SetAsFirstSibling();
                }

                layer.Root.anchorMin = Vector2.zero;
                layer.Root.anchorMax = Vector2.one;
                layer.Root.offsetMin = Vector2.zero;
                layer.Root.offsetMax = Vector2.zero;
                layer.Dots.Clear();
                layer.Colors.Clear();
            }

            // The width of the visible texture fraction sets the zoom factor. At width 0.05 or
            // less it is 1. At width 0.2 it is (0.05 / 0.2)^0.4 ≈ 0.574, which gives dots of about
            // 2.58 and spacing of about 5.17. Over the whole map (width 1) it would be 0.302,
            // which is clamped to 0.45. The Max keeps a zero width from dividing by zero.
            scale *= Mathf.Clamp(Mathf.Pow(FullSizeZoom / Mathf.Max(view.Uv.width, 0.0001f), ZoomPower), MinZoomScale, 1f);
            layer.Size = DotSize * scale;
            layer.Spacing = DotSpacing * scale;
            // The pool refills from index 0 each frame. HideUnused hides whatever was not reused.
            layer.Used = 0;
        }

        private static void DrawLine(DotLayer layer, MapView view, List<Vector3> line, Color color)
        {
            float along = 0f;
            for (int i = 1; i < line.Count; i++)
            {
                along = DrawSegment(layer, view.ToLocal(line[i - 1]), view.ToLocal(line[i]), along, view.Size, color);
            }
        }

        // Walk each segment in whole dash periods measured from the start of the line, so a dash does not
        // get stretched at each corner, and skip any dash whose centre lies in unexplored land.
        // If the pool is full the rest of the border is skipped this frame.
        private static void DrawDashes(MapView view, List<Vector3> line, Vector2 dash, float period)
        {
            float along = 0f;

            for (int i = 1; i < line.Count; i++)
            {
                Vector2 from = view.ToLocal(line[i - 1]);
                Vector2 to = view.ToLocal(line[i]);
                float distance = (to - from).magnitude;

                if (distance >= 0.01f && Clip(from, to, view.Size, out float t0, out float t1))
                {
                    Vector2 direction = (to - from) / distance;
                    float angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;

                    // Uses the same phase rule as DrawSegment. With period 11, along 20 and t0 0,
                    // the first dash starts at 22 - 20 = 2 into this segment.
                    for (float d = Mathf.Ceil((along + t0 * distance) / period) * period - along; d <= t1 * distance; d += period)
                    {
                        // Dots are pivoted at their centre, so the centre is moved half a dash
                        // forward. The dash then begins at d rather than straddling it.
                        Vector2 centre = from + direction * (d + (dash.x / 2f));
                        if (!BiomeBorders.IsExplored(view.ToWorld(centre)))
                        {
                            continue;
                        }

                        if (!PlaceDot(BorderDots, centre, BorderColor))
                        {
                            return;
                        }

                        // The dash just placed sits at Used - 1. Its square size from PlaceDot is
                        // overridden and it is rotated along the line.
                        RectTransform rect = (RectTransform)BorderDots.Dots[BorderDots.Used - 1].transform;
                        rect.sizeDelta = dash;
                        rect.localRotation = Quaternion.Euler(0f, 0f, angle);
                    }
                }

                // The full segment length is added even when the segment was too short or clipped,
                // so the dash phase stays tied to the true distance along the line.
                along += distance;
            }
        }

        private static void HideUnused(DotLayer layer)
        {
            for (int i = layer.Used; i < layer.Dots.Count; i++)
            {
                // Checking first avoids redundant SetActive calls every frame.
                if (layer.Dots[i].gameObject.activeSelf)
                {
                    layer.Dots[i].gameObject.SetActive(false);
                }
            }
        }

        private static float DrawSegment(DotLayer layer, Vector2 a, Vector2 b, float along, Vector2 size, Color color)
        {
            float length = (b - a).magnitude;
            if (length < 0.01f || !Clip(a, b, size, out float t0, out float t1))
            {
                // A skipped or clipped-away segment still advances the distance, keeping dot phase
                // continuous across it.
                return along + length;
            }

            Vector2 direction = (b - a) / length;

            // Step in whole spacings measured from the start of the line rather than from each segment,
            // so dots at segment joins are neither doubled nor bunched.
            // Start at the first position inside the visible part, however far along the line that is.
            for (float d = Mathf.Ceil((along + t0 * length) / layer.Spacing) * layer.Spacing - along; d <= t1 * length; d += layer.Spacing)
            {
                if (!PlaceDot(layer, a + direction * d, color))
                {
                    break;
                }
            }

            return along + length;
        }

        // Reuse dots from the pool and extend it only as needed. Positions are local to the map image.
        private static bool PlaceDot(DotLayer layer, Vector2 position, Color color)
        {
            if (layer.Used >= MaxDots)
            {
                return false;
            }

            Behaviour image;
            if (layer.Used < layer.Dots.Count)
            {
                image = layer.Dots[layer.Used];
            }
            else
            {
                GameObject dot = new GameObject("Dot", typeof(RectTransform));
                dot.transform.SetParent(layer.Root, false);

                image = Ui.AddImage(dot);
                Ui.SetSprite(image, RouteArt.Dot, false);
                Ui.SetRaycastTarget(image, false);
                Ui.SetColor(image, color);

                RectTransform rect = (RectTransform)dot.transform;
                rect.anchorMin = Vector2.zero;
                // Anchored at the bottom-left corner, so anchoredPosition uses the same origin as
                // ToLocal.
                rect.anchorMax = Vector2.zero;
                rect.pivot = new Vector2(0.5f, 0.5f);

                layer.Dots.Add(image);
                layer.Colors.Add(color);
            }

            // The colour is cached per dot so that SetColor runs only when it changes.
            if (layer.Colors[layer.Used] != color)
            {
                Ui.SetColor(image, color);
                layer.Colors[layer.Used] = color;
            }

            layer.Used++;
            RectTransform imageRect = (RectTransform)image.transform;
            imageRect.anchoredPosition = position;
            // The size is reset every frame because the zoom scale changes.
            imageRect.sizeDelta = new Vector2(layer.Size, layer.Size);

            if (!image.gameObject.activeSelf)
            {
                image.gameObject.SetActive(true);
            }

            return true;
        }

        // Liang-Barsky: clip a segment to the map rectangle so we never place dots outside it.
        private static bool Clip(Vector2 a, Vector2 b, Vector2 size, out float t0, out float t1)
        {
            t0 = 0f;
            t1 = 1f;
            Vector2 delta = b - a;
            return ClipEdge(-delta.x, a.x, ref t0, ref t1) &&
                   ClipEdge(delta.x, size.x - a.x, ref t0, ref t1) &&
                   ClipEdge(-delta.y, a.y, ref t0, ref t1) &&
                   ClipEdge(delta.y, size.y - a.y, ref t0, ref t1);
        }

        private static bool ClipEdge(float p, float q, ref float t0, ref float t1)
        {
            // A segment parallel to this edge is visible only if it lies on the inner side.
            if (Mathf.Approximately(p, 0f))
            {
                return q >= 0f;
            }

            float t = q / p;
            if (p < 0f)
            {
                if (t > t1)
                {
                    return false;
                }

                t0 = Mathf.Max(t0, t);
            }
            else
            {
                if (t < t0)
                {
                    return false;
                }

                t1 = Mathf.Min(t1, t);
            }

            return true;
        }

        internal static float DistanceToSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            // A near-zero segment is treated as the point a. The projection is clamped to the
            // segment's ends.
            float fraction = ab.sqrMagnitude < 0.0001f ? 0f : Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
            return (p - (a + ab * fraction)).magnitude;
        }

        // ZInput's mouse button methods taking an int, or null if this game version has none.
        private static Func<int, bool> MouseButtonMethod(string name)
        {
            MethodInfo method = AccessTools.Method(typeof(ZInput), name, new[] { typeof(int) });
            return method == null ? null : AccessTools.MethodDelegate<Func<int, bool>>(method);
        }

        // ZInput.pointerPosition is Vector3; falls back to Input.mousePosition where it is missing.
        private static Vector2 PointerPosition()
        {
            if (PointerPositionGetter != null)
            {
                // The Vector3 is unboxed and its z is dropped in the conversion to Vector2.
                return (Vector3)PointerPositionGetter.Invoke(null, null);
            }

            return Input.mousePosition;
        }

        // A pool of dots, reused every frame rather than destroyed and recreated.
        private sealed class DotLayer
        {
            internal RectTransform Root;
            internal float Size;
            internal float Spacing;
            internal int Used;
            /// <summary>
            /// Colors runs parallel to Dots by index. Used counts the dots placed this frame.
            /// </summary>
            internal readonly List<Behaviour> Dots = new List<Behaviour>();
            internal readonly List<Color> Colors = new List<Color>();
        }

        // A map image with what is needed to project between world positions and positions on it.
        private struct MapView
        {
            internal RectTransform Rect;
            /// <summary>
            /// The visible part of the map texture, in 0 to 1 texture coordinates.
            /// </summary>
            internal Rect Uv;
            internal Vector2 Size;
            internal float TextureSize;
            internal float PixelSize;

            internal static bool Get(Minimap minimap, out MapView view, bool small = false)
            {
                view = default(MapView);
                FieldInfo field = small ? SmallMapField : LargeMapField;
                if (!(field?.GetValue(minimap) is Component image) || image == null)
                {
                    return false;
                }

                view.Rect = (RectTransform)image.transform;
                view.Uv = Ui.UvRect(image);
                view.Size = view.Rect.rect.size;
                view.TextureSize = minimap.m_textureSize;
                view.PixelSize = minimap.m_pixelSize;
                // A zero-sized rect is rejected so ToLocal and ToWorld never divide by a zero
                // Size.
                return view.Size.x > 0f && view.Size.y > 0f;
            }

            // World position to texture coordinates, then onto the rect through the visible part of the texture.
            internal Vector2 ToLocal(Vector3 world)
            {
                // Integer division, e.g. texture 2048 gives 1024. ToWorld uses the same truncated
                // centre, so the two stay exact inverses.
                int center = (int)TextureSize / 2;
                float u = (world.x / PixelSize + center) / TextureSize;
                float v = (world.z / PixelSize + center) / TextureSize;
                // World x 0 gives u 0.5. With Uv xMin 0.45, width 0.1 and rect width 1000, that is
                // (0.05 / 0.1) * 1000 = 500.
                return new Vector2((u - Uv.xMin) / Uv.width * Size.x, (v - Uv.yMin) / Uv.height * Size.y);
            }

            // The exact inverse, since the mapping is affine.
            internal Vector3 ToWorld(Vector2 local)
            {
                int center = (int)TextureSize / 2;
                float u = Uv.xMin + local.x / Size.x * Uv.width;
                float v = Uv.yMin + local.y / Size.y * Uv.height;
                return new Vector3((u * TextureSize - center) * PixelSize, 0f, (v * TextureSize - center) * PixelSize);
            }

            // The pointer's position inside the map rect, with 0, 0 at the bottom left.
            // Returns whether the pointer is inside the rect.
            internal bool Pointer(out Vector2 local)
            {
                local = Vector2.zero;
                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(Rect, PointerPosition(), null, out Vector2 position))
                {
                    return false;
                }

                // Rect coordinates are pivot-relative. Subtracting rect.min puts 0, 0 at the
                // bottom left, matching ToLocal and dot anchors.
                local = position - Rect.rect.min;
                // local is filled even when the pointer is outside the rect.
                return Rect.rect.Contains(position);
            }
        }
    }
}
