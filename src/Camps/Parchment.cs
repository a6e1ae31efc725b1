using UnityEngine;

namespace LostCamps.Camps
{
    /// <summary>
    /// The journal window's background. Made on first use and released when the plug-in goes, so
    /// no texture outlives it.
    /// </summary>
    internal static class Parchment
    {
        private static Texture2D _texture;

        internal static Texture2D Texture
        {
            get
            {
                if (_texture != null) return _texture;
                _texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "LostCamps_Parchment" };
                for (int y = 0; y < 2; y++)
                    for (int x = 0; x < 2; x++)
                        _texture.SetPixel(x, y, new Color(0.87f, 0.8f, 0.64f));
                _texture.Apply();
                return _texture;
            }
        }

        internal static void Release()
        {
            if (_texture != null) Object.Destroy(_texture);
            _texture = null;
        }
    }
}
