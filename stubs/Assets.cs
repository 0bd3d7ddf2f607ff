// Stand-in for the host engine's assets, UI and text components: blank sprites and textures,
// asset loading that returns one prefab or blank asset per key, images, sprite renderers and
// text meshes whose fields the example reads back instead of rendering them.
using System.Collections.Generic;
using System.Text;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine
{
    public class Texture2D : Object
    {
        public int width = 64, height = 64;
    }

    public class Sprite : Object
    {
        public Rect rect;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { rect = rect };
    }

    public class SpriteRenderer : Component
    {
        private Sprite _sprite;
        public Vector2 size;
        public Color color = new Color(1, 1, 1, 1);

        /// <summary>Setting a sprite sizes the renderer to it at 100 pixels per unit.</summary>
        public Sprite sprite
        {
            get => _sprite;
            set { _sprite = value; size = value ? new Vector2(value.rect.width / 100f, value.rect.height / 100f) : Vector2.zero; }
        }
    }

    public class ScriptableObject : Object { }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Type type;
        public Sprite sprite;
        public Color color = new Color(1, 1, 1, 1);
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.MonoBehaviour
    {
        public string text = "";
        public float fontSize = 36f;
        public float fontSizeMin;
        public UnityEngine.Color outlineColor;
        public void SetText(string value) => text = value;
        public void SetText(StringBuilder value) => text = value.ToString();
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<T>
    {
        internal T result;
        public T WaitForCompletion() => result;
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        private static Dictionary<string, object> loaded = new Dictionary<string, object>();

        /// <summary>One blank asset per key, made on first load.</summary>
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key)
        {
            if (!loaded.TryGetValue(key.ToString(), out object asset))
            {
                asset = typeof(T) == typeof(GameObject) ? new GameObject(key.ToString(), false)
                    : typeof(T) == typeof(RoR2.UI.HealthBarStyle) ? RoR2.UI.HealthBarStyle.Make()
                    : typeof(T) == typeof(Sprite) ? Sprite.Create(new Texture2D(), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f))
                    : System.Activator.CreateInstance(typeof(T));
                loaded[key.ToString()] = asset;
            }
            return new AsyncOperationHandle<T> { result = (T)asset };
        }
    }
}
