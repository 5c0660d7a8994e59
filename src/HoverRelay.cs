using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ValheimHUD
{
    /// <summary>
    /// Component to handle hover events on UI elements using Unity's event system.
    /// </summary>
    internal class HoverRelay : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// Public fields, so assigning with = replaces earlier handlers; use += to add.
        /// </summary>
        public Action Enter;
        public Action Exit;

        public void OnPointerEnter(PointerEventData e)
        {
            // Does nothing while no handler is attached.
            Enter?.Invoke();
        }

        public void OnPointerExit(PointerEventData e)
        {
            Exit?.Invoke();
        }
    }
}
