// Stand-ins for the Unity UI, TextMeshPro and the small engine namespaces that src/ imports
// (UnityEngine.UI.Image, TMPro.TMP_Text/TextMeshProUGUI, UnityEngine.EventSystems, UnityEngine.Rendering,
// UnityEngine.Sprites): plain holders of the values that src/ reads and writes.
namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour { public Color color = Color.white; }
    public class Image : Graphic { public Sprite sprite; }
}

namespace UnityEngine.EventSystems { public class EventSystem : MonoBehaviour { } }

namespace UnityEngine.Rendering { public enum ShadowCastingMode { Off, On } }

namespace UnityEngine.Sprites { public static class DataUtility { } }

namespace TMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour { public string text = ""; }
    public class TextMeshProUGUI : TMP_Text { }
}
