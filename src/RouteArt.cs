using System;
using System.IO;
using UnityEngine;

namespace ValheimMapRoutes
{
    /// <summary>
    /// The pictures behind the route pins: a round dot for the stops along the way and a quill
    /// for the destination. The dot is drawn at runtime; the quill and the recording pointer are
    /// images embedded in the DLL.
    /// </summary>
    internal static class RouteArt
    {
        private const int SampleSize = 32;

        private static Sprite _dot;
        private static Sprite _quill;
        private static bool _quillTried;
        private static Texture2D _cursor;
        private static bool _cursorTried;
        private static bool _cursorShown;
        private static Color? _red;

        internal static Sprite Dot
        {
            get
            {
                // Unity's == also treats a destroyed sprite as null, so a destroyed dot is redrawn
                // here.
                if (_dot == null)
                {
                    _dot = MakeDot();
                }
                return _dot;
            }
        }

        internal static Sprite Quill()
        {
            // The load is attempted only once. A missing or broken resource logs a single error
            // and then stays null.
            if (!_quillTried)
            {
                _quillTried = true;
                Texture2D texture = LoadPng("quill.png");
                if (texture != null)
                {
                    _quill = Sprite.Create(
                        texture,
                        new Rect(0f, 0f, texture.width, texture.height),
                        new Vector2(0.5f, 0.5f));
                }
            }
            return _quill;
        }

        /// <summary>
        /// The colour of the game's crossed-out pins, read from one of them so ours match theirs,
        /// brightened up because the plain crossed-out look would be hard to read on the map.
        /// </summary>
        internal static Color Red(Minimap minimap)
        {
            if (_red == null)
            {
                Color? sampled = ReadCrossColor(minimap);
                // The result is cached even when it came from the fallback, so the pin is sampled
                // only once per session.
                _red = Brighten(sampled ?? FallbackRed);
                Plugin.Log.LogInfo($"Route color {_red.Value}");
            }
            return _red.Value;
        }

        /// <summary>Turns the recording pointer on or off; a no-op while it already is that way.</summary>
        internal static void ShowQuillCursor(bool show)
        {
            if (show == _cursorShown)
            {
                return;
            }
            // As with the quill, the pointer image is loaded once, on the first request to show
            // it.
            if (show && !_cursorTried)
            {
                _cursorTried = true;
                _cursor = LoadPng("quill-cursor.png");
            }
            // Without the image, _cursorShown stays false and the game's pointer remains.
            if (show && _cursor == null)
            {
                return;
            }
            _cursorShown = show;
            Cursor.SetCursor(show ? _cursor : null, show ? CursorHotspot : Vector2.zero, CursorMode.Auto);
        }

        /// <summary>Puts Valheim's own mouse pointer back, for the menus, the world, and Escape.</summary>
        internal static void ResetCursor()
        {
            // This does nothing while the quill pointer is not shown, so the game's own pointer is
            // not overwritten.
            if (_cursorShown)
            {
                _cursorShown = false;
                Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
            }
        }

        private static Sprite MakeDot()
        {
            var texture = new Texture2D(SampleSize, SampleSize, TextureFormat.RGBA32, false);
            texture.filterMode = FilterMode.Bilinear;
            // With SampleSize 32 the centre is 15.5, so it falls between pixels 15 and 16 and the
            // disc stays symmetric. The radius is 15, which leaves a one-pixel transparent border.
            float center = (SampleSize - 1) / 2f;
            float radius = SampleSize / 2f - 1f;
            for (int y = 0; y < SampleSize; y++)
            {
                for (int x = 0; x < SampleSize; x++)
                {
                    float distance = Mathf.Sqrt((x - center) * (x - center) + (y - center) * (y - center));
                    // A solid disc with an antialiased edge about one pixel wide.
                    texture.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(radius - distance + 0.5f)));
                }
            }
            texture.Apply();
            return Sprite.Create(
                texture,
                new Rect(0f, 0f, SampleSize, SampleSize),
                new Vector2(0.5f, 0.5f));
        }

        private static readonly Vector2 CursorHotspot = new Vector2(3f, 28f);

        /// <summary>
        /// Brighter, never darker: the brightness is raised to at least 0.8 while hue and
        /// saturation stay as they are.
        /// </summary>
        private static Color Brighten(Color color)
        {
            // FallbackRed (0.8, 0.15, 0.1) already has value 0.8 and comes back unchanged. A red
            // with value 0.5 is lifted to 0.8.
            Color.RGBToHSV(color, out float hue, out float saturation, out float value);
            return Color.HSVToRGB(hue, saturation, Mathf.Max(value, 0.8f));
        }

        /// <summary>
        /// The red of a crossed-out pin, taken from its "Checked" mark: the mark's tint if it has one,
        /// otherwise the average of the mark's colourful pixels, redrawn at 32x32.
        /// </summary>
        private static Color? ReadCrossColor(Minimap minimap)
        {
            // Any failure while probing the prefab is logged and falls back rather than breaking
            // the map.
            try
            {
                Transform checkedPin = minimap.m_pinPrefab == null ? null : minimap.m_pinPrefab.transform.Find("Checked");
                Behaviour image = checkedPin == null ? null : Ui.GetImage(checkedPin);
                if (image == null)
                {
                    return null;
                }

                // If the mark itself is coloured, that is the answer.
                Color tint = Ui.GetColor(image);
                // A tint with every channel at 0.95 or above counts as uncoloured, so the colour
                // is read from the sprite's pixels instead.
                if (tint.r < 0.95f || tint.g < 0.95f || tint.b < 0.95f)
                {
                    Plugin.Log.LogInfo($"Route color from the cross tint {tint}");
                    return new Color(tint.r, tint.g, tint.b, 1f);
                }

                Sprite sprite = Ui.GetSprite(image);
                if (sprite == null)
                {
                    return null;
                }
                Color[] pixels = Rasterize(sprite, SampleSize).GetPixels();

                // Otherwise average the saturated, not too dark pixels, weighted by their opacity.
                float r = 0f;
                float g = 0f;
                float b = 0f;
                float weight = 0f;
                foreach (Color p in pixels)
                {
                    float hue, saturation, value;
                    Color.RGBToHSV(p, out hue, out saturation, out value);
                    if (p.a > 0.5f && saturation > 0.4f && value > 0.25f)
                    {
                        r += p.r * p.a;
                        g += p.g * p.a;
                        b += p.b * p.a;
                        weight += p.a;
                    }
                }
                Plugin.Log.LogInfo($"Route color from the cross sprite, {weight:0} weight of colorful pixels");
                // When no pixel passes the filter, this returns null and the caller falls back to
                // FallbackRed.
                return weight > 0f ? new Color(r / weight, g / weight, b / weight, 1f) : (Color?)null;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Reading the crossed-out pin color failed: " + e);
                return null;
            }
        }

        /// <summary>
        /// Redraws a sprite at a fixed size, since Unity can only read pixels off a texture it can read:
        /// the real ones are atlas pages that are not flagged readable. The result is a normal texture
        /// of the given size, blurred a little by the resize, which is close enough for a flat colour.
        /// </summary>
        private static Texture2D Rasterize(Sprite sprite, int size)
        {
            Texture2D source = sprite.texture;
            Rect r = sprite.textureRect;
            RenderTexture temporary = RenderTexture.GetTemporary(size, size, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // The active render texture is restored in finally, so other rendering is not left
            // pointing at the temporary one.
            RenderTexture previous = RenderTexture.active;
            try
            {
                // The scale and offset select the sprite's rectangle within its atlas page. For
                // example, a 64-wide sprite at x 128 on a 512-wide page gives a scale of 0.125 and
                // an offset of 0.25.
                Graphics.Blit(
                    source,
                    temporary,
                    new Vector2(r.width / source.width, r.height / source.height),
                    new Vector2(r.x / source.width, r.y / source.height)
                );
                RenderTexture.active = temporary;
                var readable = new Texture2D(size, size, TextureFormat.RGBA32, false);
                readable.ReadPixels(new Rect(0f, 0f, size, size), 0, 0);
                readable.Apply();
                return readable;
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(temporary);
            }
        }

        // The crossed-out pin's own colour, as close as was managed; used only if the real one can't be read.
        private static readonly Color FallbackRed = new Color(0.8f, 0.15f, 0.1f, 1f);

        // ----- embedded images -----------------------------------------------------------

        /// <summary>
        /// Reads an image that was compiled into the DLL as a resource (see the
        /// <c>EmbeddedResource</c> item in the project file).
        /// </summary>
        internal static Texture2D LoadPng(string name, bool mipmaps = false)
        {
            try
            {
                // The resource name is the default namespace plus the file name.
                using (Stream stream = typeof(RouteArt).Assembly.GetManifestResourceStream("ValheimMapRoutes." + name))
                {
                    if (stream == null)
                    {
                        Plugin.Log.LogError("Embedded " + name + " not found");
                        return null;
                    }
                    // Read may return fewer bytes than asked for, so the loop continues until the
                    // buffer is full. A stream that ends early throws, and the catch turns that
                    // into null.
                    var bytes = new byte[stream.Length];
                    int read = 0;
                    while (read < bytes.Length)
                    {
                        int n = stream.Read(bytes, read, bytes.Length - read);
                        if (n <= 0)
                        {
                            throw new EndOfStreamException();
                        }
                        read += n;
                    }
                    var texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipmaps);
                    texture.filterMode = FilterMode.Bilinear;
                    return texture.LoadImage(bytes) ? texture : null;   // a new size comes with the data
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Loading {name} failed: {e}");
                return null;
            }
        }
    }
}
