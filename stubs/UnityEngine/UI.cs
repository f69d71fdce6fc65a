// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.EventSystems, Canvas), written for Saga;
// not the real library. Nothing renders: each part is a plain component holding its state.
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        static EventSystem made;

        /// <summary>The scene's event system; one is made on first use.</summary>
        public static EventSystem current
        {
            get
            {
                if (made == null) made = new GameObject("EventSystem").AddComponent<EventSystem>();
                return made;
            }
        }

        public GameObject currentSelectedGameObject { get; private set; }

        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
    }
}

namespace UnityEngine
{
    public sealed class Canvas : Behaviour { }
}

namespace UnityEngine.UI
{
    using UnityEngine.EventSystems;

    public class Graphic : MonoBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class Selectable : MonoBehaviour
    {
        public Graphic targetGraphic { get; set; }

        /// <summary>Makes this the event system's selected object.</summary>
        public virtual void Select() => EventSystem.current.SetSelectedGameObject(gameObject);
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
    }

    public class ScrollRect : MonoBehaviour
    {
        float vertical01 = 1f;

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;

        /// <summary>0 is the bottom, 1 the top, as Unity's; kept within 0..1.</summary>
        public float verticalNormalizedPosition
        {
            get => vertical01;
            set => vertical01 = Mathf.Clamp01(value);
        }
    }

    public class RectMask2D : MonoBehaviour { }
}
