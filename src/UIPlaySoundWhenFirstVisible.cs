using System;
using UnityEngine;

/// <summary>
/// Play a sound when a UI element in the tree begins being visible
/// </summary>
public class UIPlaySoundWhenFirstVisible : MonoBehaviour {
    public float visibilityThreshold = 0.5f;
    private CanvasGroup m_cgroup;
    private String m_strSound;
    private Double m_tPlayMin;

    void Awake() {
        // Stays idle until SetSound gives it something to play.
        this.enabled = false;
    }

    public void SetSound(String strSound, Double tPlayMin = -1d) {
        this.enabled = true;
        this.m_strSound = strSound;
        // Without a parent CanvasGroup the sound plays on the first eligible frame.
        this.m_cgroup = base.GetComponentInParent<CanvasGroup>();
        this.m_tPlayMin = tPlayMin;
    }

    // Update is called once per frame
    void Update () {
        if(this.m_cgroup == null || this.m_cgroup.alpha > this.visibilityThreshold) {
            // With the default of -1 the time check passes at once; it fires once, then disables
            // itself.
            if (ClockState.T(ClockState.Clock.Dialog) >= this.m_tPlayMin) {
                SoundPlayer.instance.PlaySound(this.m_strSound);
                this.enabled = false;
            }
        }
    }
}
