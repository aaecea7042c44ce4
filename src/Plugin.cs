using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValheimMapRoutes
{
    // The class BepInEx starts: binds the settings and joins the code's entry points to the game's Minimap
    [BepInPlugin(Guid, "Map Routes", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private const string Guid = "valheim.map.routes";

        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> VikingMap;
        internal static ConfigEntry<bool> BiomeBordersEnabled;

        private void Awake()
        {
            Log = Logger;
            VikingMap = Config.Bind("General", "VikingMap", true,
                "A round corner map, 1.1 times larger and showing more land, with a shield behind it");
            BiomeBordersEnabled = Config.Bind("General", "BiomeBorders", true,
                "Grey dashes between land biomes on the large map, where explored");
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo("Map Routes loaded");
        }

        [HarmonyPatch(typeof(Minimap), "Update")]
        private static class UpdatePatch
        {
            // The corner map is scaled before its view is widened, and the routes are drawn on the final view.
            private static void Postfix(Minimap __instance)
            {
                CornerMap.Update(__instance);
                CornerMap.Widen(__instance);
                RouteMap.Update(__instance);
            }
        }

        [HarmonyPatch(typeof(Minimap), "IsPointVisible")]
        private static class IsPointVisiblePatch
        {
            // Pins outside the round corner map are hidden.
            private static void Postfix(Minimap __instance, Vector3 __0, Component __1, ref bool __result)
            {
                __result = __result && CornerMap.InsideCircle(__instance, __0, __1);
            }
        }

        [HarmonyPatch(typeof(Minimap), "OnMapLeftDown")]
        private static class LeftDownPatch
        {
            private static bool Prefix(Minimap __instance)
            {
                if (!RouteMap.Drawing)
                {
                    return true;
                }
                RouteMap.StartStroke(__instance);
                return false;
            }
        }

        [HarmonyPatch(typeof(Minimap), "OnMapLeftUp")]
        private static class LeftUpPatch
        {
            private static bool Prefix(Minimap __instance)
            {
                if (!RouteMap.Drawing)
                {
                    return true;
                }
                RouteMap.EndStroke(__instance);
                return false;
            }
        }

        // While drawing, a click places or checks no pin.
        [HarmonyPatch]
        private static class ClickPatch
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(Minimap), "OnMapLeftClick");
                yield return AccessTools.Method(typeof(Minimap), "OnMapDblClick");
            }

            private static bool Prefix()
            {
                return !RouteMap.Drawing;
            }
        }

        [HarmonyPatch(typeof(Minimap), "OnMapRightClick")]
        private static class RightClickPatch
        {
            // A pan or a removed route ends the click; otherwise the game's handling runs, so a pin on top of
            // a route wins.
            private static bool Prefix(Minimap __instance)
            {
                return !RouteMap.Drawing || !(RouteMap.RightDragged() || RouteMap.RemoveRouteUnderPointer(__instance));
            }
        }

        [HarmonyPatch(typeof(Minimap), "SetMapMode")]
        private static class SetMapModePatch
        {
            // Escape and the menus close the map too, so leaving the large map covers them.
            private static void Postfix(Minimap __instance)
            {
                if (__instance.m_mode != Minimap.MapMode.Large)
                {
                    RouteArt.ResetCursor();
                }
            }
        }
    }
}
