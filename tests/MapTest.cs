using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Example;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The plug-in's patches and state are global, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValheimMapRoutes.Tests
{
    // Each test plays a session through the example's host, on a world of its own whose routes start empty.
    // On the 1280x720 screen the large map at zoom 0.5 shows 0.6 world units a pixel, world 0,0 at 640,360.
    public abstract class MapTest : IDisposable
    {
        private readonly TextWriter _console = Console.Out;
        protected readonly StringWriter Output = new StringWriter();
        protected Session Session;

        protected Minimap Minimap => Session.Minimap;

        protected void Start(string world, params string[] lines)
        {
            Directory.CreateDirectory(RouteStore.Folder);
            File.Delete(Path.Combine(RouteStore.Folder, world + ".txt"));
            Console.SetOut(Output);
            Session = new Session(AppContext.BaseDirectory, Output);
            Play("world " + world + " world.png");
            Play(lines);
        }

        protected void Play(params string[] lines) => Session.Run(lines);

        // Leaves the features as the next test expects them.
        public void Dispose()
        {
            if (RouteMap.Drawing)
            {
                RouteMap.StopDrawing(Minimap);
            }
            Plugin.VikingMap.Value = true;
            Plugin.BiomeBordersEnabled.Value = true;
            Console.SetOut(_console);
        }

        protected T Field<T>(string name) => (T)AccessTools.Field(typeof(Minimap), name).GetValue(Minimap);

        protected Transform Find(string path) =>
            path.Split('/').Aggregate(Minimap.transform, (t, name) => t.Find(name));

        protected static Rect WorldRect(Transform t)
        {
            Vector3[] corners = new Vector3[4];
            ((RectTransform)t).GetWorldCorners(corners);
            return Rect.MinMaxRect(corners[0].x, corners[0].y, corners[2].x, corners[2].y);
        }

        protected static string[] Click(Transform t) =>
            new[] { FormattableString.Invariant($"move {WorldRect(t).center.x} {WorldRect(t).center.y}"), "press left", "release left" };

        protected void ToggleQuill() => Play(Click(Find("large/pinTypes/MapRoutesQuill")));

        // A left drag through the points, one frame a point.
        protected static string[] Drag(params int[] xy)
        {
            List<string> lines = new List<string> { $"move {xy[0]} {xy[1]}", "press left" };
            for (int i = 2; i < xy.Length; i += 2)
            {
                lines.Add($"move {xy[i]} {xy[i + 1]}");
            }
            lines.Add("release left");
            return lines.ToArray();
        }

        protected static string[] RightClick(int x, int y) => new[] { $"move {x} {y}", "press right", "release right" };

        // The saved routes of a world, a list of world x,z points a route.
        protected static List<Vector2[]> SavedRoutes(string world) =>
            File.ReadAllLines(Path.Combine(RouteStore.Folder, world + ".txt"))
                .Select(line => line.Split(' ').Select(p => p.Split(',')).Select(p => new Vector2(float.Parse(p[0], CultureInfo.InvariantCulture), float.Parse(p[1], CultureInfo.InvariantCulture))).ToArray())
                .ToList();

        protected static Image[] ActiveDots(RawImage map, string layer) =>
            map.transform.Find(layer).Cast<Transform>().Where(t => t.gameObject.activeSelf).Select(t => t.GetComponent<Image>()).ToArray();

        protected static void Near(float expected, float actual, float tolerance = 0.01f) =>
            Assert.InRange(actual, expected - tolerance, expected + tolerance);

        protected static void NearColor(Color expected, Color actual)
        {
            Near(expected.r, actual.r, 0.001f);
            Near(expected.g, actual.g, 0.001f);
            Near(expected.b, actual.b, 0.001f);
        }
    }
}
