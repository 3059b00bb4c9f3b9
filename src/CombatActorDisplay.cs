/*
 * Shows one actor's HP bar, status icons and current or target markers. Setting the actor passes
 * it to the child displays and refreshes the markers at once; Update then re-reads the actor's
 * flags every frame. LateUpdate resets the markers' world rotation so they stay upright even if
 * this object rotates.
 */
using UnityEngine;


public class CombatActorDisplay : MonoBehaviour {

    public GameObject currentIndicator;
    public GameObject targetIndicator;
    public HPBar HPBar;
    public StatusIndicators statusIndicators;

    MActor m_actor;
    public MActor actor {get {return m_actor;} set {
        m_actor = value;
        if (HPBar != null) {
            HPBar.actor = m_actor;
        }
        if (statusIndicators != null) {
            statusIndicators.actor = m_actor;
        }

        UpdateInternal();
    }}

    void Update() {
        UpdateInternal();
    }

    void UpdateInternal() {
        bool fIsCurrent = false;
        bool fIsTarget = false;

        if (m_actor != null) {
            fIsCurrent = m_actor.GetBool("__is_current_actor");
            fIsTarget = m_actor.GetBool("__is_target_actor");
        }

        if (currentIndicator != null) {
            currentIndicator.SetActive(fIsCurrent);
        }

        if (targetIndicator != null) {
            targetIndicator.SetActive(fIsTarget);
        }
    }

    void LateUpdate() {
        if (currentIndicator != null) {
            currentIndicator.transform.rotation = Quaternion.identity;
        }
        if (targetIndicator != null) {
            targetIndicator.transform.rotation = Quaternion.identity;
        }
    }
}
