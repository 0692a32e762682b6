// Not engine API: the host's and the tests' handle on the pointer (the engine, whose input module reads
// the mouse, can't be had here). The host says which object the pointer is over; Hover sends pointer
// exit and enter, Click sends enter, down, up and click as the engine's input module does, and
// EventSystem.RaycastAll reports that object. As in the engine, the pointer reaches an object only if it
// is active in the running scene and no CanvasGroup above it has blocksRaycasts off (MenuInputHandler turns
// it off while a pad or the keyboard is in use); otherwise it is over nothing.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public static class PointerHost
    {
        private const float DoubleClickTime = 0.3f;

        private static GameObject s_pointedAt;
        private static GameObject s_entered;
        private static readonly List<GameObject> s_hovered = new List<GameObject>();
        private static GameObject s_lastPress;
        private static float s_lastClickTime;
        private static int s_clickCount;

        // The object the pointer is over, if the pointer can reach it.
        public static GameObject PointerOver
        {
            get
            {
                if (s_pointedAt == null || !s_pointedAt.IsLive || !CanvasGroup.RaycastReaches(s_pointedAt.transform))
                    return null;
                return s_pointedAt;
            }
        }

        //--------------------------------------------------------------------------------------------------------------
        // Moves the pointer over the target (null: over nothing): pointer exit to the objects it leaves,
        // pointer enter to the ones it enters, from the target up to the parent they share.
        public static void Hover(GameObject target)
        {
            s_pointedAt = target;
            MoveTo(PointerOver, NewEventData());
        }

        // Moves the pointer over the target and clicks the left button there: the selection is dropped
        // unless the target (or the parent that handles selection) is selected; pointer down goes to the
        // nearest object, the target or a parent, that handles it, pointer up to that object, and
        // pointer click to it if it is also the nearest that handles clicks. False if the pointer can't
        // reach the target.
        public static bool Click(GameObject target)
        {
            s_pointedAt = target;
            PointerEventData data = NewEventData();
            GameObject over = PointerOver;
            MoveTo(over, data);
            if (over == null)
                return false;

            EventSystem eventSystem = EventSystem.current;
            if (eventSystem != null && HandlerDispatch.GetEventHandler<ISelectHandler>(over) != eventSystem.currentSelectedGameObject)
                eventSystem.SetSelectedGameObject(null, data);

            GameObject pressed = HandlerDispatch.GetEventHandler<IPointerDownHandler>(over);
            if (pressed == null)
                pressed = HandlerDispatch.GetEventHandler<IPointerClickHandler>(over);
            float time = Time.realtimeSinceStartup;
            s_clickCount = pressed != null && pressed == s_lastPress && time - s_lastClickTime < DoubleClickTime ? s_clickCount + 1 : 1;
            s_lastPress = pressed;
            s_lastClickTime = time;
            data.clickCount = s_clickCount;
            data.pointerPress = pressed;
            HandlerDispatch.Execute<IPointerDownHandler>(pressed, handler => handler.OnPointerDown(data));

            HandlerDispatch.Execute<IPointerUpHandler>(pressed, handler => handler.OnPointerUp(data));
            if (pressed != null && pressed == HandlerDispatch.GetEventHandler<IPointerClickHandler>(over))
                HandlerDispatch.Execute<IPointerClickHandler>(pressed, handler => handler.OnPointerClick(data));
            return true;
        }

        //--------------------------------------------------------------------------------------------------------------
        private static PointerEventData NewEventData()
        {
            PointerEventData data = new PointerEventData(EventSystem.current);
            data.position = Input.mousePosition;
            data.button = PointerEventData.InputButton.Left;
            data.pointerEnter = s_entered;
            return data;
        }

        private static void MoveTo(GameObject newEnter, PointerEventData data)
        {
            if (newEnter != null && newEnter == s_entered)
                return;

            GameObject commonRoot = FindCommonRoot(s_entered, newEnter);
            int kept = commonRoot != null ? s_hovered.IndexOf(commonRoot) : s_hovered.Count;
            if (kept < 0)
                kept = s_hovered.Count;
            for (int i = 0; i < kept; ++i)
                HandlerDispatch.Execute<IPointerExitHandler>(s_hovered[i], handler => handler.OnPointerExit(data));
            s_hovered.RemoveRange(0, kept);

            s_entered = newEnter;
            data.pointerEnter = newEnter;
            if (newEnter == null)
            {
                s_hovered.Clear();
                return;
            }
            List<GameObject> entered = new List<GameObject>();
            for (Transform t = newEnter.transform; t != null && t.gameObject != commonRoot; t = t.parent)
            {
                HandlerDispatch.Execute<IPointerEnterHandler>(t.gameObject, handler => handler.OnPointerEnter(data));
                entered.Add(t.gameObject);
            }
            s_hovered.InsertRange(0, entered);
        }

        private static GameObject FindCommonRoot(GameObject a, GameObject b)
        {
            if (a == null || b == null)
                return null;
            for (Transform ta = a.transform; ta != null; ta = ta.parent)
            {
                for (Transform tb = b.transform; tb != null; tb = tb.parent)
                {
                    if (ta == tb)
                        return ta.gameObject;
                }
            }
            return null;
        }
    }
}
