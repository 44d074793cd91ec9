// Stand-in for the Unity engine: the UI event system's pointer interfaces and the UI Image.
namespace UnityEngine.EventSystems
{
    public class BaseEventData {}

    /// <summary>
    /// Holds just pointerId and position, unlike the engine's, which also tracks press and drag.
    /// </summary>
    public class PointerEventData : BaseEventData
    {
        public int pointerId;
        public Vector2 position;
    }

    public interface IEventSystemHandler {}

    public interface IPointerDownHandler : IEventSystemHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }

    public interface IPointerUpHandler : IEventSystemHandler
    {
        void OnPointerUp(PointerEventData eventData);
    }

    public abstract class PointerInputModule
    {
        public const int kMouseLeftId = -1;
        public const int kMouseRightId = -2;
        public const int kMouseMiddleId = -3;
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Color color = Color.white;
    }
}
