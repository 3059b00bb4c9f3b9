/*
 * Forwards AnimationMarker calls to the nearest BodyBuilder at or above this object, if any.
 */
using UnityEngine;

public class AnimationMarkerHelper : MonoBehaviour
{
    public void AnimationMarker()
    {
        BodyBuilder bb = GetComponentInParent<BodyBuilder>();
        if (bb != null)
        {
            bb.OnAnimationMarker();
        }
    }
}
