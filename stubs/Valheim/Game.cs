// Stands in for the game's own assembly: the input, world, network and HUD parts that the map uses.
using UnityEngine;

public enum PinType { Icon0, Icon1, Icon2, Icon3, Icon4, Death, Boss, Ping }

public class PinData
{
    public PinType m_type;
    public Vector3 m_pos;
    public bool m_checked;
    public RectTransform m_uiElement;
}

// The game's input layer, here reading what the host feeds Unity's Input.
public static class ZInput
{
    public static Vector3 pointerPosition => Input.mousePosition;

    public static bool GetMouseButton(int button) => Input.GetMouseButton(button);

    public static bool GetMouseButtonDown(int button) => Input.GetMouseButtonDown(button);
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;

    private void Awake()
    {
        instance = this;
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public string m_worldName;

    private void Awake()
    {
        instance = this;
    }

    public string GetWorldName() => m_worldName;
}

// The HUD's canvas fills the screen; the status effect icons sit in a row just left of the corner map.
public class Hud : MonoBehaviour
{
    public static Hud instance;
    public RectTransform m_statusEffectListRoot;

    private void Awake()
    {
        instance = this;
        RectTransform canvas = (RectTransform)transform;
        canvas.anchorMin = Vector2.zero;
        canvas.anchorMax = Vector2.one;
        canvas.sizeDelta = Vector2.zero;
        m_statusEffectListRoot = Minimap.Place("StatusEffects", canvas, Vector2.one, new Vector2(-250f, -10f), new Vector2(240f, 40f));
    }
}

public class UITooltip : MonoBehaviour
{
    public string m_text;
}

public class UIGamePad : MonoBehaviour
{
}
