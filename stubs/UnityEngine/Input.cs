// Stand-in for Unity's Input System (see the README): keys pressed and released by the host
// through StandIn.PressKey / ReleaseKey.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Only four keys are listed, where Unity's Key enum covers the whole keyboard.
    /// </summary>
    public enum Key
    {
        LeftAlt,
        LeftShift,
        J,
        U,
    }

    public class Keyboard
    {
        private readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        public static Keyboard current { get; } = new Keyboard();

        public KeyControl this[Key key]
        {
            get
            {
                if (!keys.TryGetValue(key, out KeyControl control))
                    keys[key] = control = new KeyControl();
                return control;
            }
        }

        public KeyControl altKey
        {
            get { return this[Key.LeftAlt]; }
        }

        public KeyControl shiftKey
        {
            get { return this[Key.LeftShift]; }
        }

        public KeyControl jKey
        {
            get { return this[Key.J]; }
        }

        public KeyControl uKey
        {
            get { return this[Key.U]; }
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class KeyControl
    {
        private int pressedFrame = -1;

        public bool isPressed { get; private set; }

        /// <summary>True in the frame after the host pressed the key.</summary>
        public bool wasPressedThisFrame
        {
            get { return isPressed && pressedFrame == Time.frameCount; }
        }

        internal void Press(int frame)
        {
            isPressed = true;
            pressedFrame = frame;
        }

        internal void Release()
        {
            isPressed = false;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// This class is empty, unlike Unity's SceneManager, which loads scenes and reports the active
    /// one.
    /// </summary>
    public static class SceneManager
    {
    }
}
