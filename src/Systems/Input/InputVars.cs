/*
 * Shared mutable input state: three two-component vectors and one float offset, all starting at
 * zero.
 */
using UnityEngine;

namespace Plugin.Systems.Input
{
    public static class InputVars
    {
        public static Vector2 MoveVector = Vector2.zero;
        public static Vector2 TurnVector = Vector2.zero;
        public static Vector2 WWVector = Vector2.zero;
        public static float TurnOffset = 0f;
    }
}
