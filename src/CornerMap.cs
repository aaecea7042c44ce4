/*
 * Reshapes the game's small corner map when Update is called with the live Minimap. When the round
 * option is on, the map image is moved under a new wrapper that carries a circular mask, a rim
 * ring is drawn over its edge, a shield picture is drawn behind it, and square frames of about the
 * map's size are faded out. Round mode also enlarges an ancestor of the map, while Widen shows
 * more texture and KeepSizes shrinks markers, pins and biome text by the same factor, so they keep
 * their on-screen size. All state is static and shared. Original scales, positions, colours,
 * pivots and font sizes are stored before they change so they can be put back.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace ValheimMapRoutes
{
    // Round, larger corner map: the map image is clipped by a circular mask, a rim sprite is drawn around it
    // and the markers inside keep their on-screen size while the map is scaled up
    internal static class CornerMap
    {
        /// <summary>
        /// Rim thickness as a fraction of the sprite radius. Ring divides it by the current scale,
        /// because the rim sits inside the enlarged ancestor. At 1.1 the inner edge lands at 1 -
        /// 0.025/1.1 ≈ 0.977 of the radius, so the band keeps about the same thickness on screen.
        /// </summary>
        private const float RimWidth = 0.025f;
        private const float VikingScale = 1.1f;
        /// <summary>
        /// Multiplies the wrapper's size to give the shield's size. The shield is centred on the
        /// wrapper, so it extends equally past every side.
        /// </summary>
        private const float ShieldSize = 1.7655172f;

        /// <summary>
        /// Harmony lookups return null when a member is absent. Each use goes through ?., so a
        /// missing field turns off only the feature that needs it.
        /// </summary>
        private static readonly FieldInfo SmallMapField = AccessTools.Field(typeof(Minimap), "m_mapImageSmall");
        /// <summary>
        /// Resolved by name at run time, and null if the type can't be found. CreateMask refuses to
        /// build anything without Mask and showMaskGraphic.
        /// </summary>
        private static readonly Type MaskType = AccessTools.TypeByName("UnityEngine.UI.Mask");
        private static readonly PropertyInfo ShowMaskGraphicProperty = AccessTools.Property(MaskType, "showMaskGraphic");
        private static readonly Type GraphicType = AccessTools.TypeByName("UnityEngine.UI.Graphic");
        private static readonly PropertyInfo MaterialProperty = AccessTools.Property(GraphicType, "material");
        private static readonly PropertyInfo MaterialForRenderingProperty = AccessTools.Property(GraphicType, "materialForRendering");
        private static readonly Color RimColor = new Color(0.12f, 0.1f, 0.08f, 0.85f);
        /// <summary>
        /// Stencil settings on the mask's material copy. SyncMaskedMaterial saves them before
        /// copying the live material over it and writes them back afterwards, so the circular
        /// clipping survives the copy.
        /// </summary>
        private static readonly string[] StencilProperties = new string[] { "_Stencil", "_StencilComp", "_StencilOp", "_StencilReadMask", "_StencilWriteMask", "_ColorMask" };
        /// <summary>
        /// Each faded image with its colour from before fading, so RestoreFrames can put back the
        /// exact original alpha.
        /// </summary>
        private static readonly List<KeyValuePair<Behaviour, Color>> FadedFrames = new List<KeyValuePair<Behaviour, Color>>();
        /// <summary>
        /// The first localScale seen for each marker under _scaled. Keep always divides this stored
        /// value, never the current scale, so repeated calls don't compound.
        /// </summary>
        private static readonly Dictionary<Transform, Vector3> Unscaled = new Dictionary<Transform, Vector3>();
        private static readonly FieldInfo PinNameRootField = AccessTools.Field(typeof(Minimap), "m_pinNameRootSmall");
        private static readonly FieldInfo SmallMaterialField = AccessTools.Field(typeof(Minimap), "m_mapSmallShader");
        private static readonly FieldInfo BiomeNameField = AccessTools.Field(typeof(Minimap), "m_biomeNameSmall");

        /// <summary>
        /// The Minimap the current setup belongs to. A different instance makes Update call Reset
        /// and rebuild.
        /// </summary>
        private static Minimap _owner;
        private static RectTransform _image;
        private static RectTransform _wrapper;
        private static Behaviour _mask;
        private static Behaviour _maskImage;
        private static GameObject _rim;
        /// <summary>
        /// The ancestor chosen by PickScaleTarget. It stays null until SetScale first runs, and
        /// Scale reports 1 until then.
        /// </summary>
        private static RectTransform _scaled;
        /// <summary>
        /// Captured once, so every SetScale starts from the unscaled layout.
        /// </summary>
        private static Vector3 _originalScale;
        private static Vector3 _originalPosition;
        private static float _appliedScale = 1f;
        /// <summary>
        /// Screen size at the last SetScale. A resolution change makes Update reapply the scale
        /// from the stored originals.
        /// </summary>
        private static Vector2Int _appliedScreen;
        /// <summary>
        /// The last requested round setting, set even if building the mask fails, so a failed build
        /// isn't retried on every call. Round only turns true once the mask exists.
        /// </summary>
        private static bool _appliedRound;
        private static bool _loggedLayout;
        /// <summary>
        /// Set by any setup failure. Update then returns at once, and Reset does not clear it.
        /// </summary>
        private static bool _broken;
        private static RectTransform _biomeName;
        private static Vector2 _biomePivot;
        private static Vector3 _biomePosition;
        private static object _biomeAlignment;
        private static Component _biomeFontText;
        private static float _biomeFontSize;
        private static Sprite _circle;
        private static Sprite _ring;
        /// <summary>
        /// The scale the cached ring sprite was built for.
        /// </summary>
        private static float _ringScale;
        private static Behaviour _rimImage;
        private static RectTransform _statusRoot;
        private static Vector3 _statusPosition;
        private static GameObject _shield;
        private static Sprite _shieldSprite;
        /// <summary>
        /// Stops a missing shield PNG from being loaded again on every call.
        /// </summary>
        private static bool _shieldFailed;

        /// <summary>
        /// True only after SetRound has finished with the mask built and enabled.
        /// </summary>
        internal static bool Round { get; private set; }

        internal static float Scale
        {
            get
            {
                return _scaled != null ? _appliedScale : 1f;
            }
        }

        /// <summary>
        /// Order matters here. The image must be found before SetRound, because CreateMask
        /// reparents it. SetRound must run before PlaceBiomeName and UpdateShield, which need the
        /// wrapper. SetScale must run before KeepSizes, so markers are divided by the new scale,
        /// and before MakeRoomForStatusEffects, which measures the scaled rects.
        /// </summary>
        internal static void Update(Minimap minimap)
        {
            // In the large map or hidden modes nothing is changed or restored.
            if (_broken || minimap.m_mode != Minimap.MapMode.Small)
            {
                return;
            }
            // The Unity null check also catches an image that was destroyed, so a torn-down map
            // leads to a fresh setup.
            if (_owner != minimap || _image == null)
            {
                Reset();
                _owner = minimap;
                _image = (SmallMapField?.GetValue(minimap) as Component)?.transform as RectTransform;
                if (_image == null)
                {
                    _broken = true;
                    Plugin.Log.LogError("Round/bigger corner map disabled: the corner map image was not found");
                    return;
                }
            }
            bool round = Plugin.VikingMap.Value;
            // Only a change of setting toggles the mask, so the frame fading and layout logging
            // don't run on every call.
            if (round != _appliedRound)
            {
                SetRound(minimap, round);
            }
            // Repeated on every call, because the wrapper's world rect moves whenever scale or
            // screen size changes.
            if (Round)
            {
                SyncMaskedMaterial();
                PlaceBiomeName(minimap);
            }
            UpdateShield();
            float scale = Round ? VikingScale : 1f;
            Vector2Int screen = new Vector2Int(Screen.width, Screen.height);
            // Reapplied when the wanted scale differs from the applied one, or when the screen
            // size changed and a target exists. For example, the first round call wants 1.1
            // against 1 and picks a target. When round is off and nothing was ever scaled, 1
            // equals 1 and no target is picked.
            if (!Mathf.Approximately(scale, _appliedScale) || (_scaled != null && screen != _appliedScreen))
            {
                SetScale(minimap, scale);
                // The ring's inner radius depends on Scale, so the rim sprite is rebuilt after
                // each rescale.
                if (_rimImage != null)
                {
                    Ui.SetSprite(_rimImage, Ring(), false);
                }
            }
            KeepSizes(minimap);
            MakeRoomForStatusEffects();
        }

        // The mask hands the map a stencil copy of its material; keep that copy in step with the live one
        private static void SyncMaskedMaterial()
        {
            // materialForRendering is the material after the mask has modified it. material is the
            // one the game sets.
            Component graphic = GraphicType == null ? null : _image.GetComponent(GraphicType);
            if (graphic == null || MaterialForRenderingProperty == null)
            {
                return;
            }
            Material material = MaterialProperty?.GetValue(graphic, null) as Material;
            Material rendering = MaterialForRenderingProperty.GetValue(graphic, null) as Material;
            // If both are the same object, no mask copy is in use and there is nothing to sync.
            if (material == null || rendering == null || material == rendering)
            {
                return;
            }
            // Stencil values are saved first because CopyPropertiesFromMaterial overwrites them
            // with the live material's values.
            float[] stencil = new float[StencilProperties.Length];
            for (int i = 0; i < stencil.Length; i++)
            {
                // A missing property is stored as 0, but it is never written back, because the
                // restore loop checks HasProperty again.
                stencil[i] = rendering.HasProperty(StencilProperties[i]) ? rendering.GetFloat(StencilProperties[i]) : 0f;
            }
            rendering.CopyPropertiesFromMaterial(material);
            for (int i = 0; i < stencil.Length; i++)
            {
                if (rendering.HasProperty(StencilProperties[i]))
                {
                    rendering.SetFloat(StencilProperties[i], stencil[i]);
                }
            }
        }

        /// <summary>
        /// Original pivot, local position and alignment are stored on first use, so
        /// RestoreBiomeName can undo them. The alignment value is parsed by name from the
        /// property's own enum type.
        /// </summary>
        private static void PlaceBiomeName(Minimap minimap)
        {
            if (_biomeName == null)
            {
                Component text = BiomeNameField?.GetValue(minimap) as Component;
                if (text == null)
                {
                    return;
                }
                _biomeName = (RectTransform)text.transform;
                _biomePivot = _biomeName.pivot;
                _biomePosition = _biomeName.localPosition;
                PropertyInfo alignment = AccessTools.Property(text.GetType(), "alignment");
                if (alignment != null)
                {
                    _biomeAlignment = alignment.GetValue(text, null);
                    alignment.SetValue(text, Enum.Parse(alignment.PropertyType, "Top"), null);
                }
            }
            // Places the name at the top centre of the wrapper's world rect, 6% of its height
            // below the top edge, keeping its z. For example, a wrapper 200 high with its top at
            // y=900 puts the top edge of the text at y=888.
            Rect rect = WorldRect(_wrapper);
            _biomeName.pivot = new Vector2(0.5f, 1f);
            _biomeName.position = new Vector3(rect.center.x, rect.yMax - rect.height * 0.06f, _biomeName.position.z);
        }

        private static void RestoreBiomeName()
        {
            if (_biomeName == null)
            {
                return;
            }
            _biomeName.pivot = _biomePivot;
            _biomeName.localPosition = _biomePosition;
            // Alignment is reapplied to the text the current owner holds. Clearing _biomeName
            // makes the next PlaceBiomeName capture fresh originals.
            Component text = _owner == null ? null : BiomeNameField?.GetValue(_owner) as Component;
            PropertyInfo alignment = text == null ? null : AccessTools.Property(text.GetType(), "alignment");
            if (alignment != null && _biomeAlignment != null)
            {
                alignment.SetValue(text, _biomeAlignment, null);
            }
            _biomeName = null;
        }

        /// <summary>
        /// Returns true unless round mode is on and the component is the corner image itself. World
        /// x/z becomes texture coordinates: divide by pixel size, add half the texture, divide by
        /// texture size. The offset from the UV rect's centre is then scaled by half its width and
        /// height. For example, with texture 2048, pixel size 12 and x=1200, u = (100+1024)/2048 ≈
        /// 0.549. Against a centre of 0.5 and width 0.1, dx ≈ 0.98, so the point is inside.
        /// </summary>
        internal static bool InsideCircle(Minimap minimap, Vector3 world, Component map)
        {
            if (!Round || map == null || _image == null || map.transform != _image)
            {
                return true;
            }
            Rect uv = Ui.UvRect(map);
            int half = minimap.m_textureSize / 2;
            float u = (world.x / minimap.m_pixelSize + half) / minimap.m_textureSize;
            float v = (world.z / minimap.m_pixelSize + half) / minimap.m_textureSize;
            float dx = (u - uv.center.x) / (uv.width * 0.5f);
            float dy = (v - uv.center.y) / (uv.height * 0.5f);
            return dx * dx + dy * dy <= 1f;
        }

        private static void UpdateShield()
        {
            // The shield is only hidden, not destroyed, so it is reused when round mode comes
            // back.
            if (!Round || _wrapper == null)
            {
                if (_shield != null)
                {
                    _shield.SetActive(false);
                }
                return;
            }
            if (_shield == null && !CreateShield())
            {
                return;
            }
            _shield.SetActive(true);
        }

        private static bool CreateShield()
        {
            if (_shieldFailed)
            {
                return false;
            }
            if (_shieldSprite == null)
            {
                Texture2D texture = RouteArt.LoadPng("viking-shield.png", true);
                if (texture == null)
                {
                    _shieldFailed = true;
                    return false;
                }
                _shieldSprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            }
            // Taking the wrapper's sibling index pushes the wrapper up one place, so the shield
            // draws behind the map and the rim.
            _shield = new GameObject("MapRoutesShield", typeof(RectTransform));
            RectTransform rect = (RectTransform)_shield.transform;
            rect.SetParent(_wrapper.parent, false);
            rect.SetSiblingIndex(_wrapper.GetSiblingIndex());
            // With centred anchors, sizeDelta is the full size. The world position is then set to
            // the wrapper's centre, and the wrapper's scale and rotation are copied.
            Vector2 center = new Vector2(0.5f, 0.5f);
            rect.pivot = center;
            rect.anchorMax = center;
            rect.anchorMin = center;
            rect.localScale = _wrapper.localScale;
            rect.localRotation = _wrapper.localRotation;
            rect.sizeDelta = _wrapper.rect.size * ShieldSize;
            rect.position = _wrapper.TransformPoint(_wrapper.rect.center);
            Behaviour image = Ui.AddImage(_shield);
            Ui.SetSprite(image, _shieldSprite, true);
            Ui.SetRaycastTarget(image, false);
            return true;
        }

        // Pushes the status effect icons left so they don't sit under the larger map or its shield
        private static void MakeRoomForStatusEffects()
        {
            // The root goes back to its stored position on every call before any shift, so shifts
            // never add up, and turning round off leaves it where it was.
            RectTransform root = Hud.instance != null ? Hud.instance.m_statusEffectListRoot : null;
            if (root == null)
            {
                return;
            }
            if (root != _statusRoot)
            {
                _statusRoot = root;
                _statusPosition = root.localPosition;
            }
            root.localPosition = _statusPosition;
            // The left edge to avoid is the farther left of the shield's edge and the enlarged
            // target's edge. The target counts only when it is actually scaled up.
            float left = float.MaxValue;
            if (_shield != null && _shield.activeInHierarchy)
            {
                left = WorldRect((RectTransform)_shield.transform).xMin;
            }
            if (_scaled != null && _appliedScale > 1f)
            {
                left = Mathf.Min(left, WorldRect(_scaled).xMin);
            }
            if (left == float.MaxValue || (_wrapper == null && _scaled == null))
            {
                return;
            }
            // The margin is 5% of the map width, and the root only ever moves left. For example,
            // left 1500, width 200 and root x 1600 give a shift of -110, moving the root to 1490.
            float margin = WorldRect(_wrapper != null ? _wrapper : _scaled).width * 0.05f;
            float shift = left - margin - root.position.x;
            if (shift < 0f)
            {
                root.position += new Vector3(shift, 0f, 0f);
            }
        }

        private static void SetRound(Minimap minimap, bool round)
        {
            _appliedRound = round;
            // The hierarchy is logged only once, the first time round mode is turned on.
            if (round && !_loggedLayout)
            {
                _loggedLayout = true;
                LogLayout(minimap);
            }
            // The mask is built once. Later toggles only enable or disable the mask and rim.
            if (round && _wrapper == null && !CreateMask())
            {
                return;
            }
            if (_mask != null)
            {
                _mask.enabled = round;
                _maskImage.enabled = round;
            }
            if (_rim != null)
            {
                _rim.SetActive(round);
            }
            // FadeFrames measures the wrapper, so it must run after the mask exists.
            if (round)
            {
                FadeFrames();
            }
            else
            {
                RestoreFrames();
                RestoreBiomeName();
            }
            Round = round;
        }

        /// <summary>
        /// The wrapper takes the image's place in the hierarchy: same sibling index, anchors,
        /// pivot, position, size, rotation and scale. The image is then stretched to fill the
        /// wrapper with an identity transform, so it appears where it was but is now clipped by the
        /// circle sprite.
        /// </summary>
        private static bool CreateMask()
        {
            if (MaskType == null || ShowMaskGraphicProperty == null)
            {
                _broken = true;
                Plugin.Log.LogError("Round corner map disabled: UnityEngine.UI.Mask not found in this game version");
                return false;
            }
            Transform parent = _image.parent;
            GameObject wrapper = new GameObject("MapRoutesRoundMask", typeof(RectTransform));
            _wrapper = (RectTransform)wrapper.transform;
            _wrapper.SetParent(parent, false);
            _wrapper.SetSiblingIndex(_image.GetSiblingIndex());
            _wrapper.anchorMin = _image.anchorMin;
            _wrapper.anchorMax = _image.anchorMax;
            _wrapper.pivot = _image.pivot;
            _wrapper.anchoredPosition = _image.anchoredPosition;
            _wrapper.sizeDelta = _image.sizeDelta;
            _wrapper.localRotation = _image.localRotation;
            _wrapper.localScale = _image.localScale;
            // With worldPositionStays false the image keeps its local values, which are then reset
            // so it fills the wrapper.
            _image.SetParent(_wrapper, false);
            _image.anchorMin = Vector2.zero;
            _image.anchorMax = Vector2.one;
            _image.pivot = new Vector2(0.5f, 0.5f);
            _image.anchoredPosition = Vector2.zero;
            _image.sizeDelta = Vector2.zero;
            _image.localRotation = Quaternion.identity;
            _image.localScale = Vector3.one;
            _maskImage = Ui.AddImage(wrapper);
            Ui.SetSprite(_maskImage, Circle(), false);
            Ui.SetRaycastTarget(_maskImage, false);
            _mask = wrapper.AddComponent(MaskType) as Behaviour;
            // The white disc is used only as the stencil shape, so it is not drawn itself.
            ShowMaskGraphicProperty.SetValue(_mask, false, null);
            // The rim is a sibling placed just after the wrapper, so it draws on top and isn't
            // clipped by the mask. It uses the same layout, so the ring covers the map's edge.
            _rim = new GameObject("MapRoutesRoundRim", typeof(RectTransform));
            RectTransform rim = (RectTransform)_rim.transform;
            rim.SetParent(parent, false);
            rim.SetSiblingIndex(_wrapper.GetSiblingIndex() + 1);
            rim.anchorMin = _wrapper.anchorMin;
            rim.anchorMax = _wrapper.anchorMax;
            rim.pivot = _wrapper.pivot;
            rim.anchoredPosition = _wrapper.anchoredPosition;
            rim.sizeDelta = _wrapper.sizeDelta;
            _rimImage = Ui.AddImage(_rim);
            Ui.SetSprite(_rimImage, Ring(), false);
            Ui.SetColor(_rimImage, RimColor);
            Ui.SetRaycastTarget(_rimImage, false);
            Component graphic = GraphicType == null ? null : _image.GetComponent(GraphicType);
            Material material = graphic == null ? null : MaterialProperty?.GetValue(graphic, null) as Material;
            // A shader without _Stencil can't be clipped. This only logs a warning, and setup
            // still succeeds.
            if (material != null && !material.HasProperty("_Stencil"))
            {
                Plugin.Log.LogWarning("The corner map's shader (" + material.shader.name + ") may not support masks; the map may stay square");
            }
            return true;
        }

        // Square frames around the map would show past the circle; make them transparent while the map is round
        private static void FadeFrames()
        {
            // Restoring first makes the colours read below the unfaded ones and drops frames that
            // no longer match.
            RestoreFrames();
            Rect map = WorldRect(_wrapper);
            // Walks from the wrapper's parent upward, stopping before the parent of m_smallRoot.
            // It checks every image under each level, including inactive ones. Lower images are
            // seen again at higher levels, which is why the Exists check below is needed.
            for (Transform parent = _wrapper.parent; parent != null && parent != _owner.m_smallRoot.transform.parent; parent = parent.parent)
            {
                foreach (Component component in parent.GetComponentsInChildren(Ui.ImageType, true))
                {
                    Behaviour image = component as Behaviour;
                    if (image == null || image == _maskImage || image.transform.IsChildOf(_wrapper) || image.gameObject == _rim)
                    {
                        continue;
                    }
                    if (!SimilarSize(WorldRect((RectTransform)image.transform), map) || FadedFrames.Exists(p => p.Key == image))
                    {
                        continue;
                    }
                    Color color = Ui.GetColor(image);
                    FadedFrames.Add(new KeyValuePair<Behaviour, Color>(image, color));
                    // The RGB is kept and only alpha goes to 0, so RestoreFrames puts back the
                    // exact colour.
                    Ui.SetColor(image, new Color(color.r, color.g, color.b, 0f));
                }
            }
        }

        private static void RestoreFrames()
        {
            foreach (KeyValuePair<Behaviour, Color> frame in FadedFrames)
            {
                if (frame.Key != null)
                {
                    Ui.SetColor(frame.Key, frame.Value);
                }
            }
            FadedFrames.Clear();
        }

        /// <summary>
        /// A rect counts as a frame when its width and height are 90–130% of the map's and its
        /// centre is within 15% of the map's size on each axis. For example, with a 200×200 map, a
        /// 240×240 rect offset by 10 matches, but a rect 300 wide does not.
        /// </summary>
        private static bool SimilarSize(Rect a, Rect map)
        {
            return a.width >= map.width * 0.9f && a.width <= map.width * 1.3f
                && a.height >= map.height * 0.9f && a.height <= map.height * 1.3f
                && Mathf.Abs(a.center.x - map.center.x) <= map.width * 0.15f
                && Mathf.Abs(a.center.y - map.center.y) <= map.height * 0.15f;
        }

        /// <summary>
        /// Grows the visible UV rect by the scale around its centre, so the larger map shows more
        /// terrain rather than a magnified picture. Width is taken from height, so the result is
        /// square. For example, a height of 0.1 at 1.1 gives 0.11×0.11. The shader's _zoom and
        /// _pixelSize are set to match the new height.
        /// </summary>
        internal static void Widen(Minimap minimap)
        {
            float scale = Scale;
            if (minimap.m_mode != Minimap.MapMode.Small || scale <= 1f || _image == null)
            {
                return;
            }
            Component map = SmallMapField?.GetValue(minimap) as Component;
            if (map == null)
            {
                return;
            }
            Rect uv = Ui.UvRect(map);
            float height = uv.height;
            Vector2 center = uv.center;
            uv.width = height * scale;
            uv.height = height * scale;
            uv.center = center;
            Ui.SetUvRect(map, uv);
            Material material = SmallMaterialField?.GetValue(minimap) as Material;
            if (!ReferenceEquals(material, null))
            {
                material.SetFloat("_zoom", height * scale);
                material.SetFloat("_pixelSize", 200f / (height * scale));
            }
        }

        private static void KeepSizes(Minimap minimap)
        {
            float scale = Scale;
            // Entries stay in Unscaled after the scale returns to 1, so this keeps running and
            // Keep resets each marker to original/1, its original scale.
            if (scale <= 1f && Unscaled.Count == 0)
            {
                return;
            }
            // Pins come and go. Destroyed transforms, which compare equal to null, are pruned only
            // once the map holds more than 200 entries.
            if (Unscaled.Count > 200)
            {
                List<Transform> gone = new List<Transform>();
                foreach (Transform t in Unscaled.Keys)
                {
                    if (t == null)
                    {
                        gone.Add(t);
                    }
                }
                foreach (Transform t in gone)
                {
                    Unscaled.Remove(t);
                }
            }
            Keep(minimap.m_smallMarker, scale);
            Keep(minimap.m_smallShipMarker, scale);
            Keep(minimap.m_windMarker, scale);
            KeepFontSize(BiomeNameField?.GetValue(minimap) as Component, scale);
            // Every child of both pin roots is kept at constant size, whatever it is.
            foreach (RectTransform root in new RectTransform[] { minimap.m_pinRootSmall, PinNameRootField?.GetValue(minimap) as RectTransform })
            {
                if (root == null)
                {
                    continue;
                }
                foreach (Transform child in root)
                {
                    Keep(child, scale);
                }
            }
        }

        /// <summary>
        /// Only text under the scaled ancestor is affected. The original size is stored once per
        /// text object and divided by the scale. For example, 20 at 1.1 gives about 18.18.
        /// </summary>
        private static void KeepFontSize(Component text, float scale)
        {
            if (text == null || _scaled == null || !text.transform.IsChildOf(_scaled))
            {
                return;
            }
            PropertyInfo fontSize = AccessTools.Property(text.GetType(), "fontSize");
            if (fontSize == null)
            {
                return;
            }
            if (_biomeFontText != text)
            {
                _biomeFontText = text;
                _biomeFontSize = (float)fontSize.GetValue(text, null);
            }
            fontSize.SetValue(text, _biomeFontSize / scale, null);
        }

        /// <summary>
        /// For example, an original of (1,1,1) at scale 1.1 becomes about 0.909, which the 1.1
        /// ancestor brings back to 1 on screen.
        /// </summary>
        private static void Keep(Transform t, float scale)
        {
            if (t == null || _scaled == null || !t.IsChildOf(_scaled))
            {
                return;
            }
            Vector3 original;
            if (!Unscaled.TryGetValue(t, out original))
            {
                original = t.localScale;
                Unscaled[t] = original;
            }
            t.localScale = original / scale;
        }

        /// <summary>
        /// Restores the original scale and position, measures the world-rect centre, applies the
        /// new scale, measures again and moves by the difference. The enlargement therefore grows
        /// around the centre whatever the pivot is.
        /// </summary>
        private static void SetScale(Minimap minimap, float scale)
        {
            if (_scaled == null)
            {
                _scaled = PickScaleTarget(minimap);
                if (_scaled == null)
                {
                    _broken = true;
                    Plugin.Log.LogError("Bigger corner map disabled: no part of the corner map to scale was found");
                    return;
                }
                _originalScale = _scaled.localScale;
                _originalPosition = _scaled.localPosition;
            }
            _scaled.localScale = _originalScale;
            _scaled.localPosition = _originalPosition;
            Vector2 before = WorldRect(_scaled).center;
            _scaled.localScale = _originalScale * scale;
            Vector2 after = WorldRect(_scaled).center;
            Vector3 shift = before - after;
            _scaled.position = _scaled.position + shift;
            _appliedScale = scale;
            _appliedScreen = new Vector2Int(Screen.width, Screen.height);
        }

        // The largest ancestor of the map that still is a small part of the screen
        private static RectTransform PickScaleTarget(Minimap minimap)
        {
            // Climbs from the wrapper's parent, or the image's parent before a wrapper exists. It
            // keeps the last rect that fits within half the screen width and 60% of its height. It
            // stops at the first rect that is too large or after m_smallRoot. It returns null if
            // the first rect is already too large.
            RectTransform target = null;
            Transform smallRoot = minimap.m_smallRoot != null ? minimap.m_smallRoot.transform : null;
            for (Transform current = (_wrapper != null ? _wrapper : _image).parent; current != null; current = current.parent)
            {
                if (current is RectTransform rect)
                {
                    Rect world = WorldRect(rect);
                    if (world.width > Screen.width * 0.5f || world.height > Screen.height * 0.6f)
                    {
                        break;
                    }
                    target = rect;
                }
                if (current == smallRoot)
                {
                    break;
                }
            }
            return target;
        }

        private static Rect WorldRect(RectTransform rect)
        {
            Vector3[] corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            // GetWorldCorners fills bottom-left first and top-right third, so corners 0 and 2 span
            // the rect.
            return Rect.MinMaxRect(corners[0].x, corners[0].y, corners[2].x, corners[2].y);
        }

        /// <summary>
        /// Only forgets the references to created objects without destroying them, and puts frames
        /// and the status root back. _broken, _loggedLayout and the cached sprites are kept.
        /// </summary>
        private static void Reset()
        {
            RestoreFrames();
            _biomeName = null;
            _image = null;
            _wrapper = null;
            _mask = null;
            _maskImage = null;
            _rim = null;
            _scaled = null;
            _rimImage = null;
            _shield = null;
            if (_statusRoot != null)
            {
                _statusRoot.localPosition = _statusPosition;
            }
            _statusRoot = null;
            _biomeFontText = null;
            Unscaled.Clear();
            _appliedScale = 1f;
            _appliedRound = false;
            Round = false;
        }

        private static void LogLayout(Minimap minimap)
        {
            if (minimap.m_smallRoot == null)
            {
                return;
            }
            StringBuilder text = new StringBuilder("Corner map layout:");
            Describe(minimap.m_smallRoot.transform, 0, text);
            Plugin.Log.LogInfo(text.ToString());
        }

        /// <summary>
        /// Prints up to five levels, each with its world size, centre and component type names. A
        /// node whose name starts with "pin" and has more than three children is summarised by its
        /// child count.
        /// </summary>
        private static void Describe(Transform t, int depth, StringBuilder text)
        {
            if (depth > 4)
            {
                return;
            }
            text.Append('\n').Append(' ', depth * 2).Append(t.name);
            if (t is RectTransform rect)
            {
                Rect world = WorldRect(rect);
                text.Append(string.Format(" [{0:0}x{1:0} at {2:0},{3:0}]", world.width, world.height, world.center.x, world.center.y));
            }
            foreach (Component component in t.GetComponents<Component>())
            {
                if (!(component is Transform))
                {
                    text.Append(' ').Append(component.GetType().Name);
                }
            }
            if (t.name.StartsWith("pin", StringComparison.OrdinalIgnoreCase) && t.childCount > 3)
            {
                text.Append(string.Format(" ({0} children)", t.childCount));
                return;
            }
            foreach (Transform child in t)
            {
                Describe(child, depth + 1, text);
            }
        }

        private static Sprite Circle()
        {
            if (_circle == null)
            {
                _circle = MakeRing(0f);
            }
            return _circle;
        }

        private static Sprite Ring()
        {
            // Rebuilt whenever Scale differs from the scale the ring was built for. The old
            // texture and sprite are destroyed so they don't pile up.
            if (_ring == null || !Mathf.Approximately(_ringScale, Scale))
            {
                _ringScale = Scale;
                if (_ring != null)
                {
                    UnityEngine.Object.Destroy(_ring.texture);
                    UnityEngine.Object.Destroy(_ring);
                }
                _ring = MakeRing(1f - RimWidth / _ringScale);
            }
            return _ring;
        }

        // A white antialiased disc (inner = 0) or ring, used as mask and rim sprites
        private static Sprite MakeRing(float inner)
        {
            Texture2D texture = new Texture2D(256, 256, TextureFormat.RGBA32, false);
            texture.filterMode = FilterMode.Bilinear;
            Color32[] pixels = new Color32[256 * 256];
            float radius = 128f;
            float innerRadius = radius * inner;
            for (int y = 0; y < 256; y++)
            {
                for (int x = 0; x < 256; x++)
                {
                    float dx = x + 0.5f - radius;
                    float dy = y + 0.5f - radius;
                    float distance = Mathf.Sqrt(dx * dx + dy * dy);
                    // Alpha fades over one pixel at each edge. For example, a distance of 127.5
                    // gives 0.5. At inner 0.977 the inner radius is about 125.1, giving a band
                    // about 3 pixels wide in the 256 texture.
                    float alpha = Mathf.Clamp01(radius - distance);
                    if (inner > 0f)
                    {
                        alpha = Mathf.Min(alpha, Mathf.Clamp01(distance - innerRadius));
                    }
                    pixels[y * 256 + x] = new Color32(255, 255, 255, (byte)(alpha * 255f));
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply();
            return Sprite.Create(texture, new Rect(0f, 0f, 256f, 256f), new Vector2(0.5f, 0.5f));
        }
    }
}
