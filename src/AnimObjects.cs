using UnityEngine;

/// <summary>
/// Spawn visual objects whenever an anim state machine enters a given state.
/// Currently used for camping effects, but can be used for anything.
/// </summary>
public class AnimObjects : StateMachineBehaviour
{
    #region Inspector

    /// <summary>
    /// One object to spawn on state entry; prefab may be a Sprite, ParticleSystem or GameObject,
    /// and any other type is skipped.
    /// </summary>
    [System.Serializable]
    public struct Entry
    {
        public Object prefab;
        /// <summary>
        /// Name of a descendant of the animator's transform to attach under; if none is found, the
        /// animator's own transform is used.
        /// </summary>
        public string parent;
    }
    public Entry[] objects;

    /// <summary>
    /// When true, nothing is added while the transition into this state is still running, and
    /// anything already added is removed.
    /// </summary>
    public bool waitUntilAfterTransition = false;

    /// <summary>
    /// When true, a sprite replaced on an existing SpriteRenderer is put back on removal; otherwise
    /// that renderer's sprite is cleared to null.
    /// </summary>
    public bool restoreReplacedSprites = false;

    #endregion // Inspector

    /// <summary>
    /// Non-null exactly while objects are added; AddObjects does nothing while it is set and
    /// RemoveObjects sets it back to null.
    /// </summary>
    private GameObject[] m_aGobj;

    /// <summary>
    /// Parallel to m_aGobj: how each entry was added, which decides how RemoveObjects undoes it.
    /// </summary>
    private Kind[] m_aKind;

    /// <summary>
    /// Parallel to m_aGobj; only allocated when restoreReplacedSprites is set.
    /// </summary>
    private Sprite[] m_aSprRestore;

    /// <summary>
    /// Hook into frames in the anim state.
    /// This happens happens after making any transition into this anim state.
    /// </summary>
    public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        // Runs every frame of the state, so the add and remove calls below must be cheap to
        // repeat; both return early when nothing needs doing.
        bool fAdd = true;

        // If we are using the normal playback speed, but are in the middle of a transition,
        // then don't add things until the transition is done.
        if (animator.IsInTransition(layerIndex))
        {
            // During a transition out of this state, the next state differs from ours, so our
            // objects come off before the state exits.
            if (animator.GetNextAnimatorStateInfo(layerIndex).shortNameHash != stateInfo.shortNameHash)
            {
                // We haven't yet transitioned to our state, so don't add the objects.
                fAdd = false;
            }
            else
            {
                // We _are_ transitioning into our state, and we've been requested to wait.
                // Since we're not OUT of the transition, we don't add.
                fAdd = !waitUntilAfterTransition;
            }
        }

        // Act accordingly.
        if (fAdd)
        {
            AddObjects(animator);
        }
        else
        {
            RemoveObjects();
        }
    }

    /// <summary>
    /// Hook into the exit from the anim state, so that we can reverse what
    /// we did on state entry.
    /// </summary>
    public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        RemoveObjects();
    }

    /// <summary>
    /// Add all of our objects to their parents as appropriate.
    /// </summary>
    private void AddObjects(Animator animator)
    {
        // Objects already added -- nothing to do.
        if (m_aGobj != null || objects == null || objects.Length == 0)
        {
            return;
        }

        // Allocating these arrays is what marks the objects as added, even when every entry is
        // skipped.
        m_aGobj = new GameObject[objects.Length];
        m_aKind = new Kind[objects.Length];

        if (restoreReplacedSprites)
        {
            m_aSprRestore = new Sprite[objects.Length];
        }

        for (int i = 0; i < objects.Length; i++)
        {
            Entry entry = objects[i];
            m_aGobj[i] = null;
            m_aKind[i] = Kind.None;
            // A null prefab leaves Kind.None, which RemoveObjects ignores.
            if (entry.prefab == null)
            {
                continue;
            }

            // Determine our parent. We default it if we don't find one.
            Transform tfParent = animator.transform.FindDescendant(entry.parent);
            if (tfParent == null)
            {
                tfParent = animator.transform;
            }

            // NOTE: We could clean up the below code path by instead selecting the
            // right object, component, and parent based on the prefab type and then sharing
            // the code for dealing with it. Currently, much of the below code is shared,
            // but it isn't cleanly.

            // Find and add the object.
            bool addDepthSorting = true;

            // This is a hack to replace the sprite in the SpriteRenderer of the parent object,
            // rather than adding something to the object.
            if (typeof(Sprite).IsAssignableFrom(entry.prefab.GetType()))
            {
                // Sprite entries put a copy of the sprite on the parent's own SpriteRenderer when
                // it has one; otherwise they make a child object to hold the sprite.
                Sprite sprNew = entry.prefab as Sprite;
                SpriteRenderer sprt = tfParent.GetComponent<SpriteRenderer>();
                Kind kind;
                GameObject gobj = tfParent.gameObject;
                if (sprt == null)
                {
                    kind = Kind.SpriteObject;

                    // Create our new game object with sprite renderer.
                    GameObject gobjNew = new GameObject(entry.prefab.name, typeof(SpriteRenderer));
                    sprt = gobjNew.GetComponent<SpriteRenderer>();
                    gobjNew.transform.SetParent(tfParent, false);
                    gobj = gobjNew;
                }
                else
                {
                    // If we have a sprite to restore later, remember it.
                    kind = Kind.SpriteReplacement;
                    if (restoreReplacedSprites && m_aSprRestore != null && i < m_aSprRestore.Length)
                    {
                        m_aSprRestore[i] = sprt.sprite;
                    }

                    // The replaced renderer already belongs to the parent and sorts with it, so no
                    // sorter is added.
                    addDepthSorting = false;
                }

                // The object we're trying to add is already there -- don't add it!
                if (sprt.sprite != null && sprt.sprite.name == sprNew.name)
                {
                    kind = Kind.None;
                    gobj = null;
                }
                else
                {
                    // A new copy is made on every add, and the old one is never destroyed here.
                    sprt.sprite = Instantiate(sprNew);
                }

                m_aKind[i] = kind;
                m_aGobj[i] = gobj;
            }
            else if (typeof(ParticleSystem).IsAssignableFrom(entry.prefab.GetType()))
            {
                ParticleSystem pshnew = Instantiate(entry.prefab as ParticleSystem);
                pshnew.transform.SetParent(tfParent, false);
                m_aKind[i] = Kind.ParticleSystem;
                m_aGobj[i] = pshnew.gameObject;
            }
            else if (typeof(GameObject).IsAssignableFrom(entry.prefab.GetType()))
            {
                GameObject gobjNew = Instantiate(entry.prefab as GameObject);
                gobjNew.transform.SetParent(tfParent, false);
                var ps = gobjNew.GetComponent<ParticleSystem>();
                // A GameObject prefab with a root ParticleSystem is treated as one, so it can
                // finish playing before being destroyed.
                m_aKind[i] = ps == null ? Kind.GameObject : Kind.ParticleSystem;
                m_aGobj[i] = gobjNew;
            }
            else
            {
                addDepthSorting = false;
            }

            // Add depth sorting if needed.
            // NOTE: This code had to change when I switched to positioning
            // the subobjects manually for depth. This new solution will be much more
            // expensive when working with bodies!
            if (addDepthSorting)
            {
                Renderer renderer = tfParent.GetComponentInParent<Renderer>();
                if (renderer != null)
                {
                    // m_aGobj[i] is null when a matching sprite was already present; this line
                    // still runs in that case.
                    SelfDepthSorter sds = m_aGobj[i].AddComponent<SelfDepthSorter>();
                    sds.parent = renderer;

                    // XXX: The "+ 1" helps partially cover up the bug I mention below,
                    // but the effect isn't really what we want anyway.
                    sds.orderOffset = 1;
                }
                else
                {
                    // XXX: This doesn't seem to handle replaced objects correctly,
                    // for instance when laptop bodies are hiding regularly-placed bodies.
                    m_aGobj[i].AddComponent<DepthSortingElement>();
                }
            }
        }
    }

    /// <summary>
    /// Remove all of the objects we added, and restore parents as appropriate.
    /// </summary>
    private void RemoveObjects()
    {
        // Objects already deleted -- nothing more to do.
        if (m_aGobj == null)
        {
            return;
        }

        // m_aKind is always allocated alongside m_aGobj, so index i is valid in both.
        for (int i = 0; i < m_aGobj.Length; i++)
        {
            Kind kind = m_aKind[i];
            switch (kind)
            {
            case Kind.SpriteReplacement:
            {
                var sprt = m_aGobj[i].GetComponent<SpriteRenderer>();
                if (restoreReplacedSprites && m_aSprRestore != null && i < m_aSprRestore.Length)
                {
                    sprt.sprite = m_aSprRestore[i];
                }
                else
                {
                    // With no saved sprite, the renderer is left blank rather than keeping the
                    // added copy.
                    sprt.sprite = null;
                }
            }
            break;

            case Kind.SpriteObject:
            case Kind.GameObject:
            {
                Destroy(m_aGobj[i]);
            }
            break;

            case Kind.ParticleSystem:
            {
                var ps = m_aGobj[i].GetComponent<ParticleSystem>();
                // A stopped or missing system is destroyed at once; continue skips the rest of
                // this entry.
                if (ps == null || ps.isStopped)
                {
                    Destroy(m_aGobj[i]);
                    continue;
                }

                // Only looping systems need an explicit stop; one-shot systems are left to finish
                // playing.
                if (ps.main.loop)
                {
                    ps.Stop(true);
                }

                // Add a script that will clean up the particle system when it's done.
                var dpswe = m_aGobj[i].GetComponent<DestroyParticleSystemWhenEnded>();
                if (dpswe == null)
                {
                    dpswe = m_aGobj[i].AddComponent<DestroyParticleSystemWhenEnded>();
                }
                dpswe.particleSystemToDestroy = ps;
            }
            break;
            }
        }

        m_aGobj = null;
        return;
    }

    private enum Kind
    {
        None,
        SpriteReplacement,
        SpriteObject,
        ParticleSystem,
        GameObject
    }
}
