using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UpRenderRaycaster : GraphicRaycaster {
    /// <summary>
    /// Cache the last-seen pointer position and the converted mouse position
    /// </summary>
    private static Vector2 s_posPedLast = Vector2.zero;

    public override void Raycast(PointerEventData ped, List<RaycastResult> aryRayres) {

        /* Update pointer if it has moved */
        if(!Mathf.Approximately(ped.position.x, s_posPedLast.x) || !Mathf.Approximately(ped.position.y, s_posPedLast.y)) {
            // Converted positions are written back into the event, so later raycasters see them
            // and skip conversion because they match the cached value.
            Vector2 posRaw = ped.position;
            ped.position = UpRender.PosConvertPointer(ped.position);
            // Press position is normally recorded from the converted position; convert it only if it was taken from the raw one.
            if(ped.pressPosition == posRaw) ped.pressPosition = ped.position;
            // Deltas are converted as vectors, without the position offset.
            ped.delta = UpRender.DposConvertVector(ped.delta);
            ped.scrollDelta = UpRender.DposConvertVector(ped.scrollDelta);
            s_posPedLast = ped.position;
        }

        base.Raycast(ped, aryRayres);
    }
}
