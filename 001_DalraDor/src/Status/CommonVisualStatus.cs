/*
 * Holds a visual's placement, display flag and colour as plain fields, defaulting to unit scale,
 * magnification 1, shown and white.
 */
using UnityEngine;

namespace DalraDor.Status
{
    /// <summary>What the game's scripts set for a visual: placement, display and colour.</summary>
    public class CommonVisualStatus
    {
        public Vector3 Anchor;
        public Vector3 Position;
        public Vector3 Scale = Vector3.one;
        public Vector3 Rotate;
        public float ScreenMag = 1f;
        public bool IsDisplay = true;
        public Color Color = Color.white;

        /// <summary>
        /// Copies every field one by one; all are value types, so the two statuses share nothing
        /// afterwards.
        /// </summary>
        public void Copy(CommonVisualStatus other)
        {
            Anchor = other.Anchor;
            Position = other.Position;
            Scale = other.Scale;
            Rotate = other.Rotate;
            ScreenMag = other.ScreenMag;
            IsDisplay = other.IsDisplay;
            Color = other.Color;
        }
    }
}
