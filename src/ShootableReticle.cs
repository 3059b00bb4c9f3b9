/*
 * Moves a UI reticle with directional keys and fires shots through it. While the World clock is
 * paused the reticle is hidden. Otherwise it is shown and, each frame, the enabled key sets move a
 * target point, which is clamped to reticleBounds. The reticle then eases toward that target, and
 * a trigger press casts a ray from the world camera through the reticle into Shootable.
 */
using UnityEngine;

public class ShootableReticle : MonoBehaviour
{
    public float reticleSpeed = 1000.0f;
    public float reticleLerp = 0.2f;
    public Transform reticle;
    public RectTransform reticleBounds;
    public bool useLeftStick;
    public bool useRightStick = true;
    public bool useLeftTrigger = true;
    public bool useRightTrigger = true;

    // State section
    #region state_machine
    private enum State
    {
        Nil,
        Hidden,
        Visible,
    }

    private State m_state;
    /// <summary>
    /// The point the reticle eases toward. It is seeded from the reticle's position when leaving
    /// Nil and kept across hiding and showing.
    /// </summary>
    private Vector3 m_posTarget;
    #endregion state_machine

    private void Update()
    {
        if (ClockState.IsPaused(ClockState.Clock.World))
        {
            SetState(State.Hidden);
        }
        else
        {
            SetState(State.Visible);

            // Both key sets add into one vector, and opposite keys cancel; for example, Up with
            // Down leaves y at 0.
            var v2 = new Vector2(0, 0);
            if (useLeftStick)
            {
                if (Controls.player.GetKey(Key.UI_Up))	    { v2.y += 1; }
                if (Controls.player.GetKey(Key.UI_Left))	{ v2.x -= 1; }
                if (Controls.player.GetKey(Key.UI_Down))	{ v2.y -= 1; }
                if (Controls.player.GetKey(Key.UI_Right))   { v2.x += 1; }
            }
            if (useRightStick)
            {
                if (Controls.player.GetKey(Key.UI_ScrollUp))	    { v2.y += 1; }
                if (Controls.player.GetKey(Key.UI_ScrollLeft))	    { v2.x -= 1; }
                if (Controls.player.GetKey(Key.UI_ScrollDown))	    { v2.y -= 1; }
                if (Controls.player.GetKey(Key.UI_ScrollRight))     { v2.x += 1; }
            }

            var tCur = (float)ClockState.Dt(ClockState.Clock.World);

            if (v2.sqrMagnitude > 0)
            {
                // Normalizing keeps diagonal movement at reticleSpeed units per step of time,
                // rather than about 1.41 times that.
                var d2 = v2.normalized * reticleSpeed * tCur;
                m_posTarget += (Vector3)d2;
                if (reticleBounds != null)
                {
                    var rect = reticleBounds.rect;
                    m_posTarget.x = Mathf.Clamp(m_posTarget.x, rect.xMin, rect.xMax);
                    m_posTarget.y = Mathf.Clamp(m_posTarget.y, rect.yMin, rect.yMax);
                }
            }

            var posCur = reticle.localPosition;

            // Smoothing that doesn't depend on frame rate. With reticleLerp 0.2, the reticle
            // covers 20% of the remaining gap per unit of World clock time. A 0.5 step gives a
            // weight of about 0.106, and two such steps leave 0.8 of the gap, the same as one full
            // step. A step of 0 gives a weight of 0.
            var weight = 1.0f - Mathf.Pow(1.0f - reticleLerp, tCur);
            reticle.localPosition += (m_posTarget - posCur) * weight;

            bool fShoot = false;
            // Pressing either enabled trigger this frame shoots once.
            if (useLeftTrigger && Controls.player.GetKeyDown(Key.UI_LeftTrigger))
            {
                fShoot = true;
            }
            if (useRightTrigger && Controls.player.GetKeyDown(Key.UI_RightTrigger))
            {
                fShoot = true;
            }
            if (fShoot)
            {
                var cameraWorld = UpRender.worldCamera;
                if (cameraWorld != null)
                {
                    var posReticle = reticle.position;
                    Shootable.ShootAt(cameraWorld.ScreenPointToRay(posReticle));
                }
            }
        }
    }

    private void SetState(State state)
    {
        if (m_state == state)
        {
            return;
        }

        switch (m_state)
        {
            case State.Nil:
                m_posTarget = reticle.transform.localPosition;
                break;
        }

        m_state = state;

        switch (m_state)
        {
            case State.Hidden:
                reticle.gameObject.SetActive(false);
                break;
            case State.Visible:
                reticle.gameObject.SetActive(true);
                break;
        }
    }
}
