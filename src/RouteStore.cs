using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using UnityEngine;

namespace ValheimMapRoutes
{
    // The routes of the loaded world, in one plain text file a world under BepInEx's config folder, so they
    // come back after a restart and each world keeps its own: a line a route, its points as "x,z" world
    // positions separated by spaces.
    internal static class RouteStore
    {
        internal static readonly List<List<Vector3>> Routes = new List<List<Vector3>>();

        private static string _world;

        internal static string Folder
        {
            get { return Path.Combine(Paths.ConfigPath, "MapRoutes"); }
        }

        /// <summary>False while no world is loaded; a new world's routes are loaded on the first call in it.</summary>
        internal static bool Refresh()
        {
            string world = ZNet.instance != null ? ZNet.instance.GetWorldName() : null;
            if (string.IsNullOrEmpty(world))
            {
                return false;
            }
            if (world != _world)
            {
                _world = world;
                Load();
            }
            return true;
        }

        internal static void Save()
        {
            if (_world == null)
            {
                return;
            }
            // A failed write is logged rather than breaking the map; the routes stay in memory.
            try
            {
                Directory.CreateDirectory(Folder);
                File.WriteAllLines(FileOf(_world), Routes.ConvertAll(route => string.Join(" ", route.ConvertAll(p =>
                    p.x.ToString("0.##", CultureInfo.InvariantCulture) + "," + p.z.ToString("0.##", CultureInfo.InvariantCulture)))));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Saving the routes of {_world} failed: {e}");
            }
        }

        private static void Load()
        {
            // Cleared in place, since RouteMap holds on to this list and to the routes in it.
            Routes.Clear();
            string file = FileOf(_world);
            if (!File.Exists(file))
            {
                return;
            }
            try
            {
                foreach (string line in File.ReadAllLines(file))
                {
                    List<Vector3> route = new List<Vector3>();
                    // An unreadable line is skipped alone, so the routes after it are loaded and not lost at the
                    // next save.
                    try
                    {
                        foreach (string point in line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            string[] xz = point.Split(',');
                            route.Add(new Vector3(float.Parse(xz[0], CultureInfo.InvariantCulture), 0f, float.Parse(xz[1], CultureInfo.InvariantCulture)));
                        }
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogError($"Skipping the unreadable route \"{line}\" of {_world}: {e.Message}");
                        continue;
                    }
                    if (route.Count > 0)
                    {
                        Routes.Add(route);
                    }
                }
                Plugin.Log.LogInfo($"Loaded {Routes.Count} routes of {_world}");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Loading the routes of {_world} failed: {e}");
            }
        }

        private static string FileOf(string world)
        {
            return Path.Combine(Folder, world + ".txt");
        }
    }
}
