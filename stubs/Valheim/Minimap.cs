// Stands in for the game's Minimap: the corner map, the large map with its pin-type buttons, the pins and
// exploration, built as plain UI with the fields the game has, under the same names and access.
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Awake builds in code the UI that the game lays out in its scene. The map texture arrives through
/// SetWorldMap instead of being generated from the world, so Explore fails until SetWorldMap has
/// created the exploration bits.
/// </summary>
public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }

    public MapMode m_mode;
    public Texture2D m_mapTexture;
    public float m_pixelSize = 12f;
    public int m_textureSize = 256;
    public float m_pinSizeSmall = 20f;
    public float m_pinSizeLarge = 32f;
    public GameObject m_smallRoot;
    public GameObject m_largeRoot;
    public GameObject m_pinPrefab;
    public RectTransform m_smallMarker;
    public RectTransform m_smallShipMarker;
    public RectTransform m_windMarker;
    public RectTransform m_pinRootSmall;
    public RectTransform m_pinRootLarge;

    private bool m_hasGenerated;
    private Texture2D m_heightTexture;
    private BitArray m_explored;
    private BitArray m_exploredOthers;
    private RawImage m_mapImageSmall;
    private RawImage m_mapImageLarge;
    private RectTransform m_pinNameRootSmall;
    private Material m_mapSmallShader;
    private TextMeshProUGUI m_biomeNameSmall;
    private Image m_selectedIcon0;
    private Image m_selectedIcon1;
    private Image m_selectedIcon2;
    private Image m_selectedIcon3;
    private Image m_selectedIcon4;
    private Image m_selectedIconDeath;
    private Image m_selectedIconBoss;
    private Image m_selectedIconPing;
    private PinType m_selectedType;
    private Vector3 m_mapOffset;
    private float m_smallZoom = 0.25f;
    private float m_largeZoom = 0.5f;
    private readonly List<PinData> m_pins = new List<PinData>();
    private bool m_dragView;
    private Vector3 m_dragLast;

    // A child rect whose anchors and pivot all sit at anchor, so position and size are plain offsets.
    public static RectTransform Place(string name, Transform parent, Vector2 anchor, Vector2 position, Vector2 size)
    {
        RectTransform rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        rect.anchorMin = anchor;
        rect.anchorMax = anchor;
        rect.pivot = anchor;
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        return rect;
    }

    private static RectTransform Fill(string name, Transform parent)
    {
        RectTransform rect = Place(name, parent, Vector2.zero, Vector2.zero, Vector2.zero);
        rect.anchorMax = Vector2.one;
        return rect;
    }

    private Image[] Frames => new[] { m_selectedIcon0, m_selectedIcon1, m_selectedIcon2, m_selectedIcon3, m_selectedIcon4, m_selectedIconDeath, m_selectedIconBoss, m_selectedIconPing };

    private void Awake()
    {
        RectTransform self = (RectTransform)transform;
        self.SetParent(Hud.instance.transform, false);
        self.anchorMin = Vector2.zero;
        self.anchorMax = Vector2.one;
        self.sizeDelta = Vector2.zero;

        // The corner map: a square frame behind the map, the markers and pins on it, the biome name below.
        Transform small = Place("small", transform, Vector2.one, new Vector2(-10f, -10f), new Vector2(230f, 250f));
        m_smallRoot = small.gameObject;
        Place("frame", small, new Vector2(0.5f, 1f), new Vector2(0f, -5f), new Vector2(220f, 220f)).gameObject.AddComponent<Image>();
        RectTransform map = Place("map", small, new Vector2(0.5f, 1f), new Vector2(0f, -15f), new Vector2(200f, 200f));
        m_mapImageSmall = map.gameObject.AddComponent<RawImage>();
        m_mapSmallShader = new Material(Shader.Find("Minimap/Small"));
        foreach (string property in new[] { "_zoom", "_pixelSize", "_Stencil", "_StencilComp", "_StencilOp", "_StencilReadMask", "_StencilWriteMask", "_ColorMask" })
        {
            m_mapSmallShader.SetFloat(property, 0f);
        }
        m_mapImageSmall.material = m_mapSmallShader;
        m_pinRootSmall = Fill("pins", map);
        m_pinNameRootSmall = Fill("pinNames", map);
        m_smallMarker = Place("player", map, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(24f, 24f));
        m_smallMarker.gameObject.AddComponent<Image>();
        m_smallShipMarker = Place("ship", map, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(24f, 24f));
        m_smallShipMarker.gameObject.AddComponent<Image>();
        m_smallShipMarker.gameObject.SetActive(false);
        m_windMarker = Place("wind", map, Vector2.one, new Vector2(-4f, -4f), new Vector2(24f, 24f));
        m_windMarker.gameObject.AddComponent<Image>();
        m_biomeNameSmall = Place("biome", small, new Vector2(0.5f, 0f), Vector2.zero, new Vector2(200f, 30f)).gameObject.AddComponent<TextMeshProUGUI>();
        m_biomeNameSmall.fontSize = 18f;

        // The large map, with a free-positioned panel of pin-type buttons at its left.
        Transform large = Fill("large", transform);
        m_largeRoot = large.gameObject;
        RectTransform largeMap = Fill("map", large);
        m_mapImageLarge = largeMap.gameObject.AddComponent<RawImage>();
        m_pinRootLarge = Fill("pins", largeMap);
        RectTransform panel = Place("pinTypes", large, new Vector2(0f, 0.5f), new Vector2(20f, 0f), new Vector2(56f, 340f));
        string[] fields = { "Icon0", "Icon1", "Icon2", "Icon3", "Icon4", "IconDeath", "IconBoss", "IconPing" };
        for (int i = 0; i < fields.Length; i++)
        {
            PinType type = (PinType)i;
            GameObject row = Place(type.ToString(), panel, new Vector2(0.5f, 1f), new Vector2(0f, -10f - 40f * i), new Vector2(36f, 36f)).gameObject;
            row.AddComponent<Image>();
            row.AddComponent<Button>().onClick.AddListener(() => SelectIcon(type));
            row.AddComponent<UITooltip>().m_text = type.ToString();
            row.AddComponent<UIGamePad>();
            RectTransform frame = Fill("selected" + fields[i], row.transform);
            frame.pivot = new Vector2(0.5f, 0.5f);
            frame.sizeDelta = new Vector2(8f, 8f);
            typeof(Minimap).GetField("m_selected" + fields[i], BindingFlags.Instance | BindingFlags.NonPublic).SetValue(this, frame.gameObject.AddComponent<Image>());
        }
        SelectIcon(PinType.Icon0);

        // A pin shows its icon, and a red cross over it once checked.
        m_pinPrefab = new GameObject("Pin", typeof(RectTransform), typeof(Image));
        m_pinPrefab.SetActive(false);
        ((RectTransform)m_pinPrefab.transform).anchorMin = Vector2.zero;
        ((RectTransform)m_pinPrefab.transform).anchorMax = Vector2.zero;
        Texture2D cross = new Texture2D(16, 16, TextureFormat.RGBA32, false);
        for (int y = 0; y < 16; y++)
        {
            for (int x = 0; x < 16; x++)
            {
                bool on = Mathf.Abs(x - y) <= 1f || Mathf.Abs(x + y - 15) <= 1f;
                cross.SetPixel(x, y, on ? new Color(0.6f, 0.1f, 0.08f) : Color.clear);
            }
        }
        Image mark = Fill("Checked", m_pinPrefab.transform).gameObject.AddComponent<Image>();
        mark.sprite = Sprite.Create(cross, new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f));

        SetMapMode(MapMode.Small);
    }

    // The host hands over the world's map: its colours, and its heights in the red channel.
    public void SetWorldMap(Texture2D map, Texture2D heights)
    {
        m_mapTexture = map;
        m_heightTexture = heights;
        m_textureSize = map.width;
        m_explored = new BitArray(map.width * map.width);
        m_exploredOthers = new BitArray(map.width * map.width);
        m_mapImageSmall.texture = map;
        m_mapImageLarge.texture = map;
        m_hasGenerated = true;
    }

    private void Update()
    {
        m_mapImageSmall.uvRect = View(WorldToMapPoint(Vector3.zero), m_smallZoom, 1f);
        Rect large = ((RectTransform)m_mapImageLarge.transform).rect;
        m_mapImageLarge.uvRect = View(WorldToMapPoint(m_mapOffset), m_largeZoom, large.height / large.width);
        m_mapSmallShader.SetFloat("_zoom", m_smallZoom);
        m_mapSmallShader.SetFloat("_pixelSize", 200f / m_smallZoom);

        // A left drag moves the large map.
        if (m_mode == MapMode.Large && m_dragView && ZInput.GetMouseButton(0))
        {
            Vector3 pointer = ZInput.pointerPosition;
            float worldPerPixel = m_mapImageLarge.uvRect.width * m_textureSize * m_pixelSize / large.width;
            m_mapOffset -= new Vector3(pointer.x - m_dragLast.x, 0f, pointer.y - m_dragLast.y) * worldPerPixel;
            m_dragLast = pointer;
        }

        UpdatePins();
    }

    private static Rect View(Vector2 center, float width, float aspect) =>
        new Rect(center.x - width / 2f, center.y - width * aspect / 2f, width, width * aspect);

    private Vector2 WorldToMapPoint(Vector3 p)
    {
        int half = m_textureSize / 2;
        return new Vector2((p.x / m_pixelSize + half) / m_textureSize, (p.z / m_pixelSize + half) / m_textureSize);
    }

    private Vector3 ScreenToWorldPoint(Vector3 screen)
    {
        RectTransform rect = (RectTransform)m_mapImageLarge.transform;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(rect, screen, null, out Vector2 local);
        Rect uv = m_mapImageLarge.uvRect;
        float u = uv.xMin + (local.x - rect.rect.xMin) / rect.rect.width * uv.width;
        float v = uv.yMin + (local.y - rect.rect.yMin) / rect.rect.height * uv.height;
        int half = m_textureSize / 2;
        return new Vector3((u * m_textureSize - half) * m_pixelSize, 0f, (v * m_textureSize - half) * m_pixelSize);
    }

    // The game's own build is not inlined past a Harmony patch; here the JIT has to be told.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsPointVisible(Vector3 p, RawImage map)
    {
        Vector2 point = WorldToMapPoint(p);
        Rect uv = map.uvRect;
        return point.x > uv.xMin && point.x < uv.xMax && point.y > uv.yMin && point.y < uv.yMax;
    }

    // Each pin has one marker, under the map that is shown, made again when the map changes.
    private void UpdatePins()
    {
        if (m_mode == MapMode.None)
        {
            return;
        }
        bool small = m_mode == MapMode.Small;
        RawImage map = small ? m_mapImageSmall : m_mapImageLarge;
        RectTransform root = small ? m_pinRootSmall : m_pinRootLarge;
        Rect uv = map.uvRect;
        Vector2 size = root.rect.size;
        foreach (PinData pin in m_pins)
        {
            if (pin.m_uiElement != null && pin.m_uiElement.parent != root)
            {
                Destroy(pin.m_uiElement.gameObject);
            }
            if (pin.m_uiElement == null)
            {
                pin.m_uiElement = (RectTransform)Instantiate(m_pinPrefab, root).transform;
            }
            Vector2 point = WorldToMapPoint(pin.m_pos);
            pin.m_uiElement.anchoredPosition = new Vector2((point.x - uv.xMin) / uv.width * size.x, (point.y - uv.yMin) / uv.height * size.y);
            pin.m_uiElement.sizeDelta = Vector2.one * (small ? m_pinSizeSmall : m_pinSizeLarge);
            pin.m_uiElement.gameObject.SetActive(IsPointVisible(pin.m_pos, map));
            pin.m_uiElement.Find("Checked").gameObject.SetActive(pin.m_checked);
        }
    }

    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        m_smallRoot.SetActive(mode == MapMode.Small);
        m_largeRoot.SetActive(mode == MapMode.Large);
    }

    private PinData GetClosestPinToCursor()
    {
        Vector2 pointer = ZInput.pointerPosition;
        PinData closest = null;
        float best = m_pinSizeLarge / 2f;
        foreach (PinData pin in m_pins)
        {
            if (pin.m_uiElement != null && pin.m_uiElement.gameObject.activeInHierarchy)
            {
                float distance = ((Vector2)pin.m_uiElement.position - pointer).magnitude;
                if (distance < best)
                {
                    best = distance;
                    closest = pin;
                }
            }
        }
        return closest;
    }

    private void SelectIcon(PinType type)
    {
        m_selectedType = type;
        Image[] frames = Frames;
        for (int i = 0; i < frames.Length; i++)
        {
            frames[i].enabled = i == (int)type;
        }
    }

    public void Explore(Vector3 p, float radius)
    {
        int reach = (int)Mathf.Ceil(radius / m_pixelSize);
        int half = m_textureSize / 2;
        int cx = Mathf.FloorToInt(p.x / m_pixelSize + half);
        int cz = Mathf.FloorToInt(p.z / m_pixelSize + half);
        for (int z = cz - reach; z <= cz + reach; z++)
        {
            for (int x = cx - reach; x <= cx + reach; x++)
            {
                float dx = (x - cx) * m_pixelSize;
                float dz = (z - cz) * m_pixelSize;
                if (x >= 0 && z >= 0 && x < m_textureSize && z < m_textureSize && dx * dx + dz * dz <= radius * radius)
                {
                    m_explored[z * m_textureSize + x] = true;
                }
            }
        }
    }

    private void OnMapLeftDown()
    {
        m_dragView = true;
        m_dragLast = ZInput.pointerPosition;
    }

    private void OnMapLeftUp()
    {
        m_dragView = false;
    }

    private void OnMapLeftClick()
    {
        PinData pin = GetClosestPinToCursor();
        if (pin != null)
        {
            pin.m_checked = !pin.m_checked;
        }
    }

    private void OnMapDblClick()
    {
        m_pins.Add(new PinData { m_type = m_selectedType, m_pos = ScreenToWorldPoint(ZInput.pointerPosition) });
    }

    private void OnMapRightClick()
    {
        PinData pin = GetClosestPinToCursor();
        if (pin != null)
        {
            m_pins.Remove(pin);
            if (pin.m_uiElement != null)
            {
                Destroy(pin.m_uiElement.gameObject);
            }
        }
    }
}
