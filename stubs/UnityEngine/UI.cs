// Stand-in for Unity's UI components (UnityEngine.UI) that the plugin looks for on HUD objects.
namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public Sprite sprite { get; }
    }

    public class Mask : MonoBehaviour { }
    public class RectMask2D : MonoBehaviour { }
    public abstract class LayoutGroup : MonoBehaviour { }
}
