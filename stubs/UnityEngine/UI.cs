// Stand-in for Unity's UI assemblies (UnityEngine.UI, UnityEngine.EventSystems) and TextMesh Pro:
// only the members RenneVio calls. Nothing is drawn.
namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
    }
}

namespace UnityEngine.UI
{
    public class Graphic : EventSystems.UIBehaviour
    {
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    public class Text : Graphic
    {
        public string text { get; set; }
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public virtual string text { get; set; }
        public void SetText(string sourceText) => text = sourceText;
    }
}
