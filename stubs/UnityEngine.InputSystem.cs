// Stand-in for Unity's Input System package (UnityEngine.InputSystem): the host presses a button for one frame.
namespace UnityEngine.InputSystem
{
    public sealed class ButtonControl
    {
        private int pressedFrame = -1;
        public bool wasPressedThisFrame { get { return pressedFrame == Time.frameCount; } }
        /// <summary>Presses the button for the next frame that runs.</summary>
        public void Press() { pressedFrame = Time.frameCount + 1; }
    }
    public sealed class Vector2Control
    {
        private Vector2 value;
        public Vector2 ReadValue() { return value; }
        public void Set(Vector2 point) { value = point; }
    }
    public sealed class Keyboard
    {
        public static Keyboard current { get; internal set; } = new Keyboard();
        public ButtonControl gKey { get; } = new ButtonControl();
    }
    public sealed class Mouse
    {
        public static Mouse current { get; internal set; } = new Mouse();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public Vector2Control position { get; } = new Vector2Control();
    }
}
