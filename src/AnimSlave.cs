/*
 * Each frame, finds the first pair whose name matches the master's current layer-0 state and plays
 * that pair's anim on layer 0 of this object's own Animator; with no Animator the component
 * disables itself.
 */
using UnityEngine;
using UnityEngine.Assertions;

public class AnimSlave : MonoBehaviour
{
    [System.Serializable]
    public struct AnimPair
    {
        public string name;
        public string anim;
    }

    public Animator master;
    public AnimPair[] animations;

    private Animator m_atorSelf;


    private void Awake()
    {
        m_atorSelf = GetComponent<Animator>();
        if (m_atorSelf == null)
        {
            enabled = false;
        }
    }

    private void Update()
    {
        if (m_atorSelf == null)
        {
            enabled = false;
            return;
        }

        if (master == null)
        {
            return;
        }

        var asi = master.GetCurrentAnimatorStateInfo(0);
        for (int i = 0; i < animations.Length; i++)
        {
            var pair = animations[i];
            // The comparison uses the short-name hash, so each name must be a bare state name with
            // no layer or sub-machine path.
            if (asi.shortNameHash == Animator.StringToHash(pair.name))
            {
                m_atorSelf.Play(pair.anim, 0);
                break;
            }
        }
    }
}
