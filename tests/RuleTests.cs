/*
 * Tests the tracing of biome borders, how strokes are thinned and how clicks behave while drawing,
 * route removal by right click, the route colour, and the corner map's circle test. Each test
 * drives a session through the host and checks what shows on the minimap, in RouteStore or in the
 * saved file. The colour test clears RouteArt's cached colour first, so each case computes it
 * again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ValheimMapRoutes.Tests
{
    // The rules, branches and error paths the jobs rest on.
    public class RuleTests : MapTest
    {
        private static readonly Color Meadows = new Color(0.55f, 0.67f, 0.27f);
        private static readonly Color Plains = new Color(0.86f, 0.78f, 0.39f);

        // Traces a map of its own on a new Minimap, heights in metres with the water at 30.
        private List<List<Vector3>> Trace(int size, Func<int, int, Color> colour, Func<int, int, float> metres)
        {
            // Heights go in the red channel of a float texture, one pixel a cell, next to the
            // colour map of the same size.
            Texture2D map = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Texture2D heights = new Texture2D(size, size, TextureFormat.RFloat, false);
            for (int z = 0; z < size; z++)
            {
                for (int x = 0; x < size; x++)
                {
                    map.SetPixel(x, z, colour(x, z));
                    heights.SetPixel(x, z, new Color(metres(x, z), 0f, 0f));
                }
            }
            Minimap minimap = new GameObject("Minimap", typeof(RectTransform), typeof(Minimap)).GetComponent<Minimap>();
            minimap.SetWorldMap(map, heights);
            // Lines is copied, so a later trace leaves this result unchanged.
            Assert.True(BiomeBorders.Refresh(minimap));
            return BiomeBorders.Lines.ToList();
        }

        [Fact]
        public void BiomeBorders_OnlyBetweenLandCellsAndLongEnoughChains()
        {
            Start("Trace");
            Minimap blank = new GameObject("Minimap", typeof(RectTransform), typeof(Minimap)).GetComponent<Minimap>();
            // A minimap with no world map gives false, and nothing is logged as an error.
            Assert.False(BiomeBorders.Refresh(blank));
            Assert.DoesNotContain("[Error", Output.ToString());

            Func<int, int, Color> island = (x, z) => x == 3 && z == 3 ? Plains : Meadows;
            // The lone cell gives a border at 27 metres but none at 26.9, so it counts as land
            // only from 27.
            Assert.Empty(Trace(8, island, (x, z) => x == 3 && z == 3 ? 26.9f : 40f));
            Assert.Single(Trace(8, island, (x, z) => x == 3 && z == 3 ? 27f : 40f));
            Func<int, int, Color> snow = (x, z) => x == 3 && z == 3 ? Color.white : Meadows;
            // A white cell needs 30 metres, the water level itself, before it borders the meadows.
            Assert.Empty(Trace(8, snow, (x, z) => x == 3 && z == 3 ? 29.9f : 40f));
            Assert.Single(Trace(8, snow, (x, z) => x == 3 && z == 3 ? 30f : 40f));

            // A straight border of three edges, cut short by the sea, has four corners; one of four edges five.
            Assert.Empty(Trace(4, (x, z) => x < 2 ? Meadows : Plains, (x, z) => z == 3 ? 20f : 40f));
            Assert.Single(Trace(4, (x, z) => x < 2 ? Meadows : Plains, (x, z) => 40f));
        }

        [Fact]
        public void Strokes_StepThinningAndClicksWhileDrawingOrNot()
        {
            // The pin placed here at 700,500 is the one the clicks below must leave alone.
            Start("Strokes", "mode large", "move 700 500", "dblclick");
            RouteMap.ToggleDrawing(Minimap);

            // The middle point is 2 pixels from the start, so it is dropped and the route keeps 2
            // points.
            Play(Drag(600, 300, 602, 302, 640, 300));
            // A middle point 1 pixel off the straight line is dropped too; at 2 pixels off it is
            // kept, giving 3.
            Play(Drag(600, 300, 620, 301, 640, 300));
            Play(Drag(600, 300, 620, 302, 640, 300));
            // While drawing, a click does not check the pin under the pointer and a double click places none.
            Play(Drag(700, 500));
            Play("dblclick");
            Assert.False(Minimap.m_pinRootLarge.Cast<Transform>().Single().Find("Checked").gameObject.activeSelf);

            // With drawing off, a drag is the game's and draws nothing, and a double click places a pin.
            RouteMap.ToggleDrawing(Minimap);
            Play(Drag(600, 400, 640, 400));
            Play("dblclick");
            Assert.Equal(2, Minimap.m_pinRootLarge.Cast<Transform>().Count());
            Assert.Equal(new[] { 2, 2, 3 }, RouteStore.Routes.Select(r => r.Count));
        }

        [Fact]
        public void RouteRemoval_NearestSegmentWithinTheHitRadius()
        {
            Start("Removal", "mode large");
            RouteMap.ToggleDrawing(Minimap);
            Play(Drag(500, 300, 900, 300));
            Play(Drag(500, 320, 900, 320));

            // 13 pixels below the lower route is out of reach, so both routes stay.
            Play(RightClick(700, 333));
            Assert.Equal(2, SavedRoutes("Removal").Count);
            // Both routes are in reach; the one at 320 is nearer.
            Play(RightClick(700, 311));
            // The route at screen y 300 remains: (300 - 360) * 0.6 = -36 world units.
            Assert.Equal((300f - 360f) * 0.6f, SavedRoutes("Removal").Single()[0].y);

            RouteMap.ToggleDrawing(Minimap);
            // With drawing off, the right click is the game's and removes nothing.
            Play(RightClick(700, 300));
            Assert.Single(SavedRoutes("Removal"));
        }

        [Fact]
        public void RouteColour_CrossTintElseSpritePixelsElseFallback_Brightened()
        {
            Start("Colour");
            Image cross = Minimap.m_pinPrefab.transform.Find("Checked").GetComponent<Image>();
            FieldInfo cached = AccessTools.Field(typeof(RouteArt), "_red");
            try
            {
                cached.SetValue(null, null);
                cross.color = new Color(0.1f, 0.5f, 0.2f);
                // The tint is brightened 1.6 times: 0.1, 0.5, 0.2 become 0.16, 0.8, 0.32.
                NearColor(new Color(0.16f, 0.8f, 0.32f), RouteArt.Red(Minimap));
                cached.SetValue(null, null);
                cross.color = Color.white;
                cross.sprite = Sprite.Create(new Texture2D(4, 4, TextureFormat.RGBA32, false), new Rect(0f, 0f, 4f, 4f), Vector2.zero);
                // With a white tint and the new sprite, the fallback colour is returned.
                NearColor(new Color(0.8f, 0.15f, 0.1f), RouteArt.Red(Minimap));
            }
            finally
            {
                // The cache is cleared so later tests compute the colour again.
                cached.SetValue(null, null);
            }
        }

        [Fact]
        public void CornerMap_CircleTestOnlyOnTheCornerMapAndMarkerScaleUndone()
        {
            Start("Circle", "set General VikingMap false", "set General VikingMap true", "frames 2");
            Component large = Field<RawImage>("m_mapImageLarge");

            // Inside the large view (768 by 432 world units round 0,0) but outside its inscribed ellipse.
            Assert.True(CornerMap.InsideCircle(Minimap, new Vector3(370f, 0f, 200f), large));

            Play("set General VikingMap false");
            // Turning the feature off puts the marker's scale back to 1.
            Assert.Equal(1f, Minimap.m_smallMarker.localScale.x);
        }
    }
}
