/*
 * Tracks whether a UI image is being held by a pointer and exposes that state through isPressed
 * for other code to poll. Pointer down sets the flag and pointer up clears it. When mouse control
 * is off, events from mouse pointers are ignored, and Awake turns mouse control off on handheld
 * devices.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Rewired.Demos {
    [AddComponentMenu("")]
    [RequireComponent(typeof(Image))]
    public class TouchButtonExample : MonoBehaviour, IPointerDownHandler, IPointerUpHandler {

        public bool allowMouseControl = true;

        /// <summary>
        /// Is the button currently pressed?
        /// </summary>
        public bool isPressed { get; private set; }

        void Awake() {
            // Awake runs before pointer events arrive, so on handhelds this overrides whatever the
            // inspector set.
            if(SystemInfo.deviceType == UnityEngine.DeviceType.Handheld) allowMouseControl = false;
        }

        private void Release() {
            isPressed = false;
        }

        #region IPointerDownHandler Members

        void IPointerDownHandler.OnPointerDown(PointerEventData eventData) {
            if(!allowMouseControl && IsMouseTouch(eventData.pointerId)) return;
            isPressed = true;

        }

        #endregion

        #region IPointerUpHandler Members

        void IPointerUpHandler.OnPointerUp(PointerEventData eventData) {
            if(!allowMouseControl && IsMouseTouch(eventData.pointerId)) return;
            isPressed = false;
        }

        private static bool IsMouseTouch(int pointerId) {
            // Only the three mouse button pointer ids count as mouse input here; any other pointer
            // id passes the filter.
            return pointerId == PointerInputModule.kMouseLeftId || pointerId == PointerInputModule.kMouseRightId || pointerId == PointerInputModule.kMouseMiddleId;
        }

        #endregion

    }
}
