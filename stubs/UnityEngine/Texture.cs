// Stands in for Unity's textures, materials, screen, pointer and input (UnityEngine.CoreModule). Nothing is
// drawn: each keeps the state a renderer would read, and textures hold their pixels, bottom row first.
using System;
using System.Collections.Generic;
using StbImageSharp;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32, RFloat }
    public enum FilterMode { Bilinear }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { sRGB }
    public enum CursorMode { Auto }

    public class Texture : Object
    {
        internal Color[] Pixels;

        internal Texture(int width, int height)
        {
            Resize(width, height);
        }

        public int width { get; private set; }
        public int height { get; private set; }
        public FilterMode filterMode { get; set; }

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            Pixels = new Color[w * h];
        }
    }

    public class Texture2D : Texture
    {
        /// <summary>
        /// The format and mip chain arguments are ignored here: every texture stores plain Color
        /// values with no mip levels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : base(width, height)
        {
        }

        /// <summary>
        /// Out-of-range coordinates are always clamped to the edge here, whereas Unity clamps or
        /// repeats them according to the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => Pixels[Math.Max(0, Math.Min(y, height - 1)) * width + Math.Max(0, Math.Min(x, width - 1))];
        public void SetPixel(int x, int y, Color color) => Pixels[y * width + x] = color;
        public Color[] GetPixels() => (Color[])Pixels.Clone();
        public Color32[] GetPixels32() => Array.ConvertAll(Pixels, c => (Color32)c);
        public void SetPixels32(Color32[] colors) => Pixels = Array.ConvertAll(colors, c => (Color)c);

        /// <summary>
        /// Empty in this stub, as nothing is uploaded to a GPU; in Unity, pixel changes show only
        /// after Apply.
        /// </summary>
        public void Apply()
        {
        }

        // Copies from RenderTexture.active.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            Texture from = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    Pixels[(destY + y) * width + destX + x] = from.Pixels[((int)source.y + y) * from.width + (int)source.x + x];
                }
            }
        }

        // Decodes a PNG, which lists its rows top down, into Unity's bottom-up rows.
        public bool LoadImage(byte[] data)
        {
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            Resize(image.Width, image.Height);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int i = ((height - 1 - y) * width + x) * 4;
                    Pixels[y * width + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                }
            }
            return true;
        }
    }

    public class RenderTexture : Texture
    {
        private RenderTexture(int width, int height) : base(width, height)
        {
        }

        public static RenderTexture active { get; set; }

        /// <summary>
        /// Always makes a new texture and ignores the depth, format and colour space, unlike Unity,
        /// which may hand back a pooled texture.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            new RenderTexture(width, height);

        public static void ReleaseTemporary(RenderTexture temporary) => Destroy(temporary);
    }

    public static class Graphics
    {
        // Copies the part of source that scale and offset select, in 0 to 1 texture coordinates, taking the
        // nearest pixel.
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            for (int y = 0; y < dest.height; y++)
            {
                for (int x = 0; x < dest.width; x++)
                {
                    int sx = Mathf.FloorToInt((offset.x + (x + 0.5f) / dest.width * scale.x) * source.width);
                    int sy = Mathf.FloorToInt((offset.y + (y + 0.5f) / dest.height * scale.y) * source.height);
                    dest.Pixels[y * dest.width + x] = source.Pixels[Math.Min(sy, source.height - 1) * source.width + Math.Min(sx, source.width - 1)];
                }
            }
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }

        /// <summary>
        /// The pivot is ignored here, while Unity stores it on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, textureRect = rect, name = texture.name };
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Always returns a new shader carrying the name, unlike Unity, which returns null for a
        /// shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    // The float properties of a material; the ones it has are the ones set on it.
    public class Material : Object
    {
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source) : this(source.shader)
        {
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get; private set; }

        public bool HasProperty(string name) => _floats.ContainsKey(name);
        public float GetFloat(string name) => _floats.TryGetValue(name, out float value) ? value : 0f;
        public void SetFloat(string name, float value) => _floats[name] = value;

        public void CopyPropertiesFromMaterial(Material source)
        {
            foreach (KeyValuePair<string, float> property in source._floats)
            {
                _floats[property.Key] = property.Value;
            }
        }
    }

    // Set by the host.
    public static class Screen
    {
        public static int width { get; set; } = 1280;
        public static int height { get; set; } = 720;
    }

    // Keeps the image it was given, so the host can show it; null is the game's own pointer.
    public static class Cursor
    {
        public static Texture2D image { get; private set; }
        public static Vector2 hotspot { get; private set; }

        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode mode)
        {
            image = texture;
            Cursor.hotspot = hotspot;
        }
    }

    // Fed by the host: SetMouseButton as a button goes down or up, NextFrame after each frame.
    public static class Input
    {
        private static readonly bool[] Held = new bool[3];
        private static readonly bool[] Down = new bool[3];

        public static Vector3 mousePosition { get; set; }

        public static bool GetMouseButton(int button) => Held[button];
        public static bool GetMouseButtonDown(int button) => Down[button];

        public static void SetMouseButton(int button, bool held)
        {
            Down[button] = held && !Held[button];
            Held[button] = held;
        }

        public static void NextFrame() => Array.Clear(Down, 0, Down.Length);
    }
}
