// Stands in for Unity's events (UnityEngine.Events), UI (UnityEngine.UI) and TextMeshPro (TMPro). Nothing is
// drawn: each graphic keeps the state a renderer would read.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    /// <summary>
    /// Events, graphics and TMP text only hold their settings here, and nothing in these classes
    /// draws, raycasts or handles clicks.
    /// </summary>
    public delegate void UnityAction();

    public abstract class UnityEventBase
    {
    }

    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => _listeners.Add(call);

        public void Invoke()
        {
            foreach (UnityAction call in _listeners.ToArray())
            {
                call();
            }
        }
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        // What a Mask writes into the copy it hands the graphics under it.
        private static readonly KeyValuePair<string, float>[] Stencil =
        {
            new KeyValuePair<string, float>("_Stencil", 1f),
            new KeyValuePair<string, float>("_StencilComp", 3f),
            new KeyValuePair<string, float>("_StencilOp", 0f),
            new KeyValuePair<string, float>("_StencilReadMask", 1f),
            new KeyValuePair<string, float>("_StencilWriteMask", 0f),
            new KeyValuePair<string, float>("_ColorMask", 15f)
        };

        private Material _masked;
        private Material _maskedSource;

        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        /// <summary>
        /// An unset material gives null here, while Unity's Graphic falls back to its default
        /// material.
        /// </summary>
        public Material material { get; set; }

        // While an enabled Mask sits on the graphic or an ancestor, a copy of material carrying the stencil
        // values; a material whose shader has no stencil is used as it is.
        public Material materialForRendering
        {
            get
            {
                if (material == null || !material.HasProperty("_Stencil") || !UnderMask())
                {
                    return material;
                }
                if (_masked == null || _maskedSource != material)
                {
                    _maskedSource = material;
                    _masked = new Material(material);
                    foreach (KeyValuePair<string, float> property in Stencil)
                    {
                        if (_masked.HasProperty(property.Key))
                        {
                            _masked.SetFloat(property.Key, property.Value);
                        }
                    }
                }
                return _masked;
            }
        }

        private bool UnderMask()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                Mask mask = t.GetComponent<Mask>();
                if (mask != null && mask.enabled)
                {
                    return true;
                }
            }
            return false;
        }
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public class Mask : MonoBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    public class Button : MonoBehaviour
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        /// <summary>
        /// Nothing here invokes onClick, while in Unity a pointer click or a submit on the button
        /// does.
        /// </summary>
        public ButtonClickedEvent onClick => m_OnClick;
    }

    public abstract class LayoutGroup : MonoBehaviour
    {
    }
}

namespace TMPro
{
    /// <summary>
    /// Only two of TMP's alignments are here, numbered 0 and 1 rather than with TMP's own values.
    /// </summary>
    public enum TextAlignmentOptions { Top, Center }

    public abstract class TMP_Text : UnityEngine.UI.Graphic
    {
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.Center;
        public float fontSize { get; set; } = 36f;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
