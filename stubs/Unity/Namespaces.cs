// Stand-ins for the Unity UI and TextMeshPro types that src/ and the game use (UnityEngine.UI.Image,
// TMPro.TMP_Text/TextMeshProUGUI): plain holders of the values that src/ reads and writes.
namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour { public Color color = Color.white; }
    public class Image : Graphic { public Sprite sprite; }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour { public string text = ""; }
    public class TextMeshProUGUI : TMP_Text { }
}
