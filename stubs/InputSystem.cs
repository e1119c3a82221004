// Stand-in for Unity's Input System: a keyboard whose keys the host presses for one frame.
namespace UnityEngine.InputSystem
{
    public sealed class Keyboard
    {
        public static Keyboard current { get; } = new();

        public KeyControl f8Key { get; } = new();
    }

    public sealed class KeyControl
    {
        private int _pressedFrame = -1;

        public bool wasPressedThisFrame => _pressedFrame == Time.frameCount;

        /// <summary>Host side: the key is down in the next frame played, and only in that one.</summary>
        public void Press() => _pressedFrame = Time.frameCount + 1;
    }
}
