using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;

namespace ValheimMapRoutes
{
    // UnityEngine.UI reached by reflection, as CornerMap does, so the DLL holds no reference to it and a game
    // update that moves a type switches the features off instead of failing to load
    internal static class Ui
    {
        internal static readonly Type ImageType = AccessTools.TypeByName("UnityEngine.UI.Image");
        private static readonly Type GraphicType = AccessTools.TypeByName("UnityEngine.UI.Graphic");
        private static readonly Type RawImageType = AccessTools.TypeByName("UnityEngine.UI.RawImage");
        private static readonly Type ButtonType = AccessTools.TypeByName("UnityEngine.UI.Button");
        private static readonly Type LayoutGroupType = AccessTools.TypeByName("UnityEngine.UI.LayoutGroup");
        private static readonly PropertyInfo SpriteProperty = AccessTools.Property(ImageType, "sprite");
        private static readonly PropertyInfo PreserveAspectProperty = AccessTools.Property(ImageType, "preserveAspect");
        private static readonly PropertyInfo ColorProperty = AccessTools.Property(GraphicType, "color");
        private static readonly PropertyInfo RaycastTargetProperty = AccessTools.Property(GraphicType, "raycastTarget");
        private static readonly PropertyInfo UvRectProperty = AccessTools.Property(RawImageType, "uvRect");
        private static readonly PropertyInfo OnClickProperty = AccessTools.Property(ButtonType, "onClick");

        internal static bool Available
        {
            get
            {
                return SpriteProperty != null && PreserveAspectProperty != null && ColorProperty != null && RaycastTargetProperty != null
                    && UvRectProperty != null && OnClickProperty != null;
            }
        }

        internal static Behaviour AddImage(GameObject gameObject)
        {
            return gameObject.AddComponent(ImageType) as Behaviour;
        }

        internal static Behaviour GetImage(Transform transform)
        {
            return transform.GetComponent(ImageType) as Behaviour;
        }

        internal static Sprite GetSprite(Behaviour image)
        {
            return SpriteProperty.GetValue(image, null) as Sprite;
        }

        internal static void SetSprite(Behaviour image, Sprite sprite, bool preserveAspect)
        {
            SpriteProperty.SetValue(image, sprite, null);
            PreserveAspectProperty.SetValue(image, preserveAspect, null);
        }

        internal static Color GetColor(Behaviour graphic)
        {
            return (Color)ColorProperty.GetValue(graphic, null);
        }

        internal static void SetColor(Behaviour graphic, Color color)
        {
            ColorProperty.SetValue(graphic, color, null);
        }

        internal static void SetRaycastTarget(Behaviour graphic, bool value)
        {
            RaycastTargetProperty.SetValue(graphic, value, null);
        }

        // The visible part of a RawImage's texture, in 0 to 1 texture coordinates
        internal static Rect UvRect(Component rawImage)
        {
            return (Rect)UvRectProperty.GetValue(rawImage, null);
        }

        internal static void SetUvRect(Component rawImage, Rect uv)
        {
            UvRectProperty.SetValue(rawImage, uv, null);
        }

        internal static bool HasLayoutGroup(Transform transform)
        {
            return LayoutGroupType != null && transform.GetComponent(LayoutGroupType) != null;
        }

        internal static void OnClick(GameObject gameObject, UnityAction action)
        {
            Component button = gameObject.GetComponent(ButtonType);
            UnityEvent onClick = button == null ? null : OnClickProperty.GetValue(button, null) as UnityEvent;
            if (onClick != null)
            {
                onClick.AddListener(action);
            }
        }
    }
}
