using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    // The host's part: loads the plug-in as BepInEx does, creates the game's objects and plays a session
    // script, one input line at a time, each followed by one game frame. Minimap's methods are reached by
    // name, as Unity's player loop and UI events do, so Harmony's patches run.
    public sealed class Session
    {
        private static BaseUnityPlugin _plugin;
        private static readonly List<GameObject> World = new List<GameObject>();

        private readonly string _folder;
        private readonly TextWriter _output;
        private Button _pressedButton;
        private bool _pressedMap;

        public Session(string folder, TextWriter output)
        {
            _folder = folder;
            _output = output;
            Screen.width = 1280;
            Screen.height = 720;
            LoadPlugin();
        }

        public Minimap Minimap { get; private set; }

        // BepInEx finds the class marked [BepInPlugin] and adds it to a GameObject, which runs its Awake; its
        // patches are global, so it is loaded once a process.
        private static void LoadPlugin()
        {
            if (_plugin != null)
            {
                return;
            }
            Assembly assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "ValheimMapRoutes.dll"));
            Type type = assembly.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
            _plugin = (BaseUnityPlugin)new GameObject("BepInEx_Manager").AddComponent(type);
        }

        public void Run(IEnumerable<string> lines)
        {
            foreach (string line in lines)
            {
                string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0 || words[0].StartsWith("#"))
                {
                    continue;
                }
                _output.WriteLine("> " + line.Trim());
                int frames = Play(words);
                for (int i = 0; i < frames; i++)
                {
                    Minimap?.SendMessage("Update");
                    Input.NextFrame();
                }
            }
        }

        // Returns the frames to run after the line.
        private int Play(string[] words)
        {
            switch (words[0])
            {
                case "world":
                    LoadWorld(words[1], Path.Combine(_folder, words[2]));
                    break;
                case "explore":
                    Minimap.Explore(new Vector3(Number(words[1]), 0f, Number(words[2])), Number(words[3]));
                    break;
                case "mode":
                    Minimap.SendMessage("SetMapMode", Enum.Parse(typeof(Minimap.MapMode), words[1], true));
                    break;
                case "zoom":
                    typeof(Minimap).GetField("m_largeZoom", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Minimap, Number(words[1]));
                    break;
                case "move":
                    Input.mousePosition = new Vector3(Number(words[1]), Number(words[2]), 0f);
                    break;
                case "press":
                    Press(words[1] == "left" ? 0 : 1);
                    break;
                case "release":
                    Release(words[1] == "left" ? 0 : 1);
                    break;
                case "dblclick":
                    if (OverLargeMap())
                    {
                        Minimap.SendMessage("OnMapDblClick");
                    }
                    break;
                case "set":
                    _plugin.Config.Bind(words[1], words[2], false, "").Value = bool.Parse(words[3]);
                    break;
                case "frames":
                    return int.Parse(words[1], CultureInfo.InvariantCulture);
                case "show":
                    _output.Write(Show());
                    break;
                default:
                    throw new ArgumentException("Unknown session line: " + string.Join(" ", words));
            }
            return 1;
        }

        // A new world is a new game scene: the objects of the last one go.
        private void LoadWorld(string name, string png)
        {
            foreach (GameObject gameObject in World)
            {
                UnityEngine.Object.Destroy(gameObject);
            }
            World.Clear();
            World.Add(new GameObject("Hud", typeof(RectTransform), typeof(Hud)));
            World.Add(new GameObject("ZoneSystem", typeof(ZoneSystem)));
            World.Add(new GameObject("ZNet", typeof(ZNet)));
            ZNet.instance.m_worldName = name;
            Minimap = new GameObject("Minimap", typeof(RectTransform), typeof(Minimap)).GetComponent<Minimap>();

            // A pixel whose blue is above its red and its green is sea below the water level, every other
            // pixel land above it.
            Texture2D map = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            map.LoadImage(File.ReadAllBytes(png));
            Texture2D heights = new Texture2D(map.width, map.height, TextureFormat.RFloat, false);
            float water = ZoneSystem.instance.m_waterLevel;
            for (int y = 0; y < map.height; y++)
            {
                for (int x = 0; x < map.width; x++)
                {
                    Color c = map.GetPixel(x, y);
                    heights.SetPixel(x, y, new Color(c.b > c.r && c.b > c.g ? water - 10f : water + 10f, 0f, 0f));
                }
            }
            Minimap.SetWorldMap(map, heights);
        }

        private void Press(int button)
        {
            Input.SetMouseButton(button, true);
            if (button == 0)
            {
                _pressedButton = ButtonUnderPointer();
                _pressedMap = _pressedButton == null && OverLargeMap();
                if (_pressedMap)
                {
                    Minimap.SendMessage("OnMapLeftDown");
                }
            }
        }

        private void Release(int button)
        {
            Input.SetMouseButton(button, false);
            if (button == 1)
            {
                if (OverLargeMap())
                {
                    Minimap.SendMessage("OnMapRightClick");
                }
                return;
            }
            if (_pressedButton != null && _pressedButton == ButtonUnderPointer())
            {
                _pressedButton.onClick.Invoke();
            }
            if (_pressedMap)
            {
                Minimap.SendMessage("OnMapLeftUp");
                if (OverLargeMap())
                {
                    Minimap.SendMessage("OnMapLeftClick");
                }
            }
            _pressedButton = null;
            _pressedMap = false;
        }

        // The last drawn, so topmost, active button under the pointer.
        private Button ButtonUnderPointer()
        {
            return Minimap.GetComponentsInChildren<Button>(false).LastOrDefault(b => b.enabled && Contains(b.transform, Input.mousePosition));
        }

        private bool OverLargeMap()
        {
            return Minimap.m_mode == Minimap.MapMode.Large && ButtonUnderPointer() == null
                && Contains(Minimap.m_largeRoot.transform.Find("map"), Input.mousePosition);
        }

        private static bool Contains(Transform transform, Vector2 point)
        {
            return WorldRect((RectTransform)transform).Contains(point);
        }

        private static Rect WorldRect(RectTransform rect)
        {
            Vector3[] corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            return Rect.MinMaxRect(corners[0].x, corners[0].y, corners[2].x, corners[2].y);
        }

        // What the screen holds, as text.
        public string Show()
        {
            StringBuilder text = new StringBuilder();
            text.Append("mode ").Append(Minimap.m_mode).Append(", pointer ");
            text.AppendLine(Cursor.image == null
                ? "game"
                : $"image {Cursor.image.width}x{Cursor.image.height} hotspot {Cursor.hotspot.x:0},{Cursor.hotspot.y:0}");
            Describe(Hud.instance.m_statusEffectListRoot, 0, text);
            Describe(Minimap.m_smallRoot.transform, 0, text);
            Describe(Minimap.m_largeRoot.transform, 0, text);
            return text.ToString();
        }

        private static void Describe(Transform t, int depth, StringBuilder text)
        {
            if (!t.gameObject.activeSelf)
            {
                return;
            }
            Rect world = WorldRect((RectTransform)t);
            text.Append(' ', depth * 2).Append(t.name);
            text.Append(Invariant($" [{world.width:0.#}x{world.height:0.#} at {world.center.x:0.#},{world.center.y:0.#}] scale {t.lossyScale.x:0.###}"));
            foreach (Component component in t.GetComponents<Component>())
            {
                if (component is Image image && image.enabled)
                {
                    Color32 c = image.color;
                    text.Append(" Image ").Append(image.sprite == null ? "none" : $"{image.sprite.textureRect.width}x{image.sprite.textureRect.height}").Append($" #{c.r:X2}{c.g:X2}{c.b:X2}{c.a:X2}");
                }
                else if (component is RawImage raw && raw.enabled)
                {
                    Rect uv = raw.uvRect;
                    text.Append(Invariant($" RawImage uv {uv.x:0.###},{uv.y:0.###} {uv.width:0.###}x{uv.height:0.###}"));
                }
                else if (component is Mask mask && mask.enabled)
                {
                    text.Append(" Mask");
                }
                else if (component is TMP_Text label)
                {
                    text.Append(Invariant($" Text {label.alignment} size {label.fontSize:0.##}"));
                }
            }
            text.AppendLine();

            // Runs of active siblings of one name are counted, not listed.
            Transform[] children = t.Cast<Transform>().Where(c => c.gameObject.activeSelf).ToArray();
            for (int i = 0; i < children.Length;)
            {
                int run = 1;
                while (i + run < children.Length && children[i + run].name == children[i].name)
                {
                    run++;
                }
                if (run > 1)
                {
                    text.Append(' ', (depth + 1) * 2).Append(children[i].name).Append(" x").Append(run).AppendLine(" active");
                }
                else
                {
                    Describe(children[i], depth + 1, text);
                }
                i += run;
            }
        }

        private static string Invariant(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);

        private static float Number(string word) => float.Parse(word, CultureInfo.InvariantCulture);
    }
}
