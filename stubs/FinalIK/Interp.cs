// Stand-in for Final IK: Interp, easing curves over t in [0, 1].
using UnityEngine;

namespace RootMotion
{
    public enum InterpolationMode { None, Linear, InOutQuintic }

    public static class Interp
    {
        public static float Float(float t, InterpolationMode mode)
        {
            t = Mathf.Clamp01(t);
            switch (mode)
            {
                case InterpolationMode.None: return 0f;
                case InterpolationMode.InOutQuintic: return t * t * t * (t * (6f * t - 15f) + 10f);
            }
            return t;
        }
    }
}
