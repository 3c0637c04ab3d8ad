// Stand-in for Unity's UI event system: which object the UI has selected.
namespace UnityEngine.EventSystems;

public sealed class EventSystem : MonoBehaviour
{
    public static EventSystem current { get; set; }

    public GameObject currentSelectedGameObject { get; private set; }

    public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
}
