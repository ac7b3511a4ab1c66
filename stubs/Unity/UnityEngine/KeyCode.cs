/*
 * Stand-in for Unity's KeyCode (the keys UI Toolkit's key events carry) and the EventSystem
 * the client puts in its scene.
 */
namespace UnityEngine
{
    public enum KeyCode { None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, KeypadEnter = 271, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276 }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour { }
}
