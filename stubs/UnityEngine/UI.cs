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
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public virtual string text { get; set; }
    }
}
