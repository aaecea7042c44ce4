/*
 * Each test starts the plug-in under a fresh name, replays scripted input such as clicks, drags,
 * mode changes and setting edits, and then checks the visible result on the minimap, the cursor,
 * the config file or the saved route files. Every test except the first calls Start with its own
 * name, and that name comes back as the world whose routes SavedRoutes reads, so no two tests
 * share route data. Drawing is switched on with ToggleQuill before any drag that should become a
 * route, and a later drag with the quill still on adds another route.
 */
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ValheimMapRoutes.Tests
{
    // One test a job, played through the plug-in as the loader starts it.
    public class JobTests : MapTest
    {
        /// <summary>
        /// The large and small map images that each dot check reads its route or border dots from,
        /// and whose uvRect the pan and corner tests compare.
        /// </summary>
        private RawImage LargeMap => Field<RawImage>("m_mapImageLarge");
        private RawImage SmallMap => Field<RawImage>("m_mapImageSmall");

        [Fact]
        public void Start_BindsBothSettingsAndPatchesTheMinimap()
        {
            Start("Start");

            // Both settings must be written with true as their value, so each feature starts
            // switched on.
            string cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, "valheim.map.routes.cfg"));
            Assert.Contains("VikingMap = true", cfg);
            Assert.Contains("BiomeBorders = true", cfg);
            // Names are sorted so the check does not depend on the order in which Harmony reports
            // the patched methods.
            string[] patched = Harmony.GetAllPatchedMethods().Where(m => m.DeclaringType == typeof(Minimap)).Select(m => m.Name).OrderBy(n => n).ToArray();
            Assert.Equal(new[] { "IsPointVisible", "OnMapDblClick", "OnMapLeftClick", "OnMapLeftDown", "OnMapLeftUp", "OnMapRightClick", "SetMapMode", "Update" }, patched);
        }

        [Fact]
        public void QuillButton_SitsAbovePinTypesAndTogglesDrawing()
        {
            Start("Quill", "mode large");

            Transform quill = Find("large/pinTypes/MapRoutesQuill");
            Assert.Equal("Draw route", quill.GetComponent<UITooltip>().m_text);
            // The quill's lower edge may touch the first pin icon's upper edge but must not
            // overlap it.
            Assert.True(WorldRect(quill).yMin >= WorldRect(Find("large/pinTypes/Icon0")).yMax);
            Assert.Equal(380f, WorldRect(Find("large/pinTypes")).height);
            ToggleQuill();
            Assert.True(RouteMap.Drawing);
        }

        [Fact]
        public void DrawingMode_SwapsFramesAndPointer()
        {
            Start("Frames", "mode large");
            // Icon2 is picked first, so the last check can show that the frame chosen before
            // drawing comes back.
            Play(Click(Find("large/pinTypes/Icon2")));
            Image quillFrame = Find("large/pinTypes/MapRoutesQuill/selectedIcon0").GetComponent<Image>();
            Image[] frames = Find("large/pinTypes").Cast<Transform>().Where(t => t.name != "MapRoutesQuill")
                .Select(t => t.Cast<Transform>().Single().GetComponent<Image>()).ToArray();

            ToggleQuill();
            Assert.All(frames, f => Assert.False(f.enabled));
            Assert.True(quillFrame.enabled);
            Assert.NotNull(Cursor.image);
            // The hotspot must be at (3, 28) while drawing, and turning drawing off clears the
            // cursor image again.
            Assert.Equal(new Vector2(3f, 28f), Cursor.hotspot);

            ToggleQuill();
            Assert.Equal(new[] { false, false, true, false, false, false, false, false }, frames.Select(f => f.enabled));
            Assert.False(quillFrame.enabled);
            Assert.Null(Cursor.image);
        }

        [Fact]
        public void DrawRoute_SavesItForItsWorldAndLoadsItBack()
        {
            Start("Draw", "mode large");
            // An unreadable line in the other world's file costs that line alone.
            File.WriteAllLines(Path.Combine(RouteStore.Folder, "DrawOther.txt"), new[] { "1,2 3", "4,5 6,7" });
            ToggleQuill();
            Play(Drag(500, 300, 540, 300, 580, 340));
            // A drag of one point saves nothing, so "Draw" still holds a single route.
            Play(Drag(700, 500));

            // Pointer positions (500,300), (540,300) and (580,340) are stored as map points
            // (-84,-36), (-60,-36) and (-36,-12).
            Assert.Equal(new[] { new Vector2(-84f, -36f), new Vector2(-60f, -36f), new Vector2(-36f, -12f) }, SavedRoutes("Draw").Single());
            Play("world DrawOther world.png", "mode large");
            Assert.Equal(new[] { 5f, 7f }, RouteStore.Routes.Single().Select(p => p.z));
            Play(Drag(500, 400, 600, 400));
            Play("world Draw world.png", "mode large");
            Assert.Contains("Loaded 1 routes of Draw", Output.ToString());
            Assert.Equal(-36f, RouteStore.Routes.Single()[0].z);
            // DrawOther keeps its loaded route first (y 5) and appends the new drag, whose first
            // point is stored with y 24.
            Assert.Equal(new[] { 5f, 24f }, SavedRoutes("DrawOther").Select(r => r[0].y));
        }

        [Fact]
        public void RemoveRoute_RightClickRemovesItButAPinUnderThePointerWins()
        {
            // The double-click places a pin at (700,300), right on the route drawn next.
            Start("Remove", "mode large", "move 700 300", "dblclick");
            ToggleQuill();
            Play(Drag(500, 300, 900, 300));

            // The pin under the pointer is removed first and the route stays. Only the second
            // right-click removes the route.
            Play(RightClick(700, 300));
            Assert.False(Minimap.m_pinRootLarge.Cast<Transform>().Any());
            Assert.Single(SavedRoutes("Remove"));
            Play(RightClick(700, 300));
            Assert.Empty(SavedRoutes("Remove"));
        }

        [Fact]
        public void Pan_RightDragMovesTheMapAndIsNoClick()
        {
            Start("Pan", "mode large");
            ToggleQuill();
            Play(Drag(500, 300, 900, 300));
            float before = LargeMap.uvRect.center.x;

            Play("move 700 300", "press right", "move 750 300", "release right");
            // A 50-pixel right drag shifts the centre by 50 × 0.6 / 12 / 128 ≈ 0.0195 against the
            // drag, and it adds no second route.
            Near(before - 50f * 0.6f / 12f / 128f, LargeMap.uvRect.center.x, 0.0001f);
            Assert.Single(SavedRoutes("Pan"));
        }

        [Fact]
        public void LargeMapRoutes_RedDotsSizedByZoomAndClipped()
        {
            Start("Large", "mode large");
            ToggleQuill();
            Play(Drag(100, 360, 1200, 360));

            Image[] dots = ActiveDots(LargeMap, "MapRoutes");
            Assert.All(dots, d => NearColor(new Color(0.8f, 0.1333f, 0.1067f), d.color));
            // At the starting zoom a dot is 4.5 × 0.45 = 2.025 wide. After zooming to 0.05 it is
            // the full 4.5.
            Near(4.5f * 0.45f, ((RectTransform)dots[0].transform).sizeDelta.x);
            Play("zoom 0.05", "frames 1");
            dots = ActiveDots(LargeMap, "MapRoutes");
            Near(4.5f, ((RectTransform)dots[0].transform).sizeDelta.x);
            Assert.All(dots, d => Assert.InRange(((RectTransform)d.transform).anchoredPosition.x, 0f, 1280f));
            // Dots outside the 0 to 1280 range are not active, which leaves about 142 along the
            // long stroke.
            Assert.InRange(dots.Length, 141, 143);
        }

        [Fact]
        public void CornerMapRoutes_DotsSizedBySmallPinsAndMapScale()
        {
            Start("Corner", "mode large");
            ToggleQuill();
            Play(Drag(600, 360, 680, 360));
            Play("mode small");

            Image[] dots = ActiveDots(SmallMap, "MapRoutes");
            Assert.NotEmpty(dots);
            // 0.05 / 0.275 ≈ 0.182, and raising it to the power 0.4 gives ≈ 0.506, inside the
            // clamp. The expected width is 4.5 × 20 / 32 / 1.1 × 0.506 ≈ 1.29.
            float zoom = Mathf.Clamp(Mathf.Pow(0.05f / 0.275f, 0.4f), 0.45f, 1f);
            Near(4.5f * 20f / 32f / 1.1f * zoom, ((RectTransform)dots[0].transform).sizeDelta.x);
        }

        [Fact]
        public void BiomeBorders_GreyDashesWhereExploredUntilTurnedOff()
        {
            Start("Borders", "mode large");
            Assert.Empty(ActiveDots(LargeMap, "MapRoutesBiomeBorders"));

            // No border dashes exist until an area has been explored.
            Play("explore 0 0 500", "frames 1");
            Image[] dashes = ActiveDots(LargeMap, "MapRoutesBiomeBorders");
            Assert.NotEmpty(dashes);
            Assert.All(dashes, d => Assert.Equal(new Color(0.86f, 0.86f, 0.82f, 0.3f), d.color));
            // Switching the setting off at run time removes the dashes with no extra frame played.
            Play("set General BiomeBorders false");
            Assert.Empty(ActiveDots(LargeMap, "MapRoutesBiomeBorders"));
        }

        [Fact]
        public void RoundCornerMap_WhenOnAndSquareWhenOff()
        {
            // One pin is placed at the centre and one far off it, so the round map can clip the
            // second.
            Start("Round", "mode large", "move 640 360", "dblclick", "move 900 600", "dblclick", "mode small");

            Transform mask = Find("small/MapRoutesRoundMask");
            Transform shield = Find("small/MapRoutesShield");
            Transform status = Hud.instance.m_statusEffectListRoot;
            Assert.True(mask.GetComponent<Mask>().enabled);
            Assert.True(Find("small/MapRoutesRoundRim").gameObject.activeSelf);
            Assert.True(shield.GetSiblingIndex() < mask.GetSiblingIndex());
            Assert.Equal(0f, Find("small/frame").GetComponent<Image>().color.a);
            Assert.Equal(TextAlignmentOptions.Top, Find("small/biome").GetComponent<TMP_Text>().alignment);
            // The top of the biome label sits 220 × 0.06 = 13.2 below the top of the round mask.
            Near(WorldRect(mask).yMax - 220f * 0.06f, WorldRect(Find("small/biome")).yMax);
            Near(220f, WorldRect(mask).width);
            Near(24f, WorldRect(Minimap.m_smallMarker).width);
            Near(18f, Find("small/biome").GetComponent<TMP_Text>().fontSize * 1.1f);
            Near(0.275f, SmallMap.uvRect.width);
            Assert.True(WorldRect(status).xMax < WorldRect(shield).xMin);
            // Only the centre pin shows inside the round map. In square mode both pins show.
            Assert.Equal(new[] { true, false }, Minimap.m_pinRootSmall.Cast<Transform>().Select(p => p.gameObject.activeSelf));

            Play("set General VikingMap false", "frames 1");
            Assert.False(mask.GetComponent<Mask>().enabled);
            Assert.False(shield.gameObject.activeSelf);
            Assert.Equal(1f, Find("small/frame").GetComponent<Image>().color.a);
            Near(200f, WorldRect(mask).width);
            Near(0.25f, SmallMap.uvRect.width);
            // With the round map off, the status effect list ends at x = 1030 again.
            Near(1030f, WorldRect(status).xMax);
            Assert.Equal(new[] { true, true }, Minimap.m_pinRootSmall.Cast<Transform>().Select(p => p.gameObject.activeSelf));
        }

        [Fact]
        public void PointerBack_ClosingTheLargeMapWhileDrawing()
        {
            Start("Pointer", "mode large");
            ToggleQuill();
            Assert.NotNull(Cursor.image);

            Play("mode small");
            // Leaving the large map keeps drawing on but gives the normal pointer back.
            Assert.True(RouteMap.Drawing);
            Assert.Null(Cursor.image);
        }
    }
}
