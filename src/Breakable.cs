/*
 * Steps an object through a list of damage sprites, advancing one state for each shot reported by
 * a child Shootable. Start loads the sprites and shows the first state. Reaching the last index
 * hides removeAfterLastState and plays the destroyed sound and particles. Shots that arrive while
 * the child Animator is outside its starting state only play the hit sound.
 */
using UnityEngine;

public class Breakable : MonoBehaviour
{
    public string[] stateSpriteNames;
    public Transform spritePositionTransform;
    public GameObject removeAfterLastState;
    public SpriteParticle destroyedParticles;
    public string hitSound;
    public string destroyedSound;

    Sprite[] m_aSpriteState;
    /// <summary>
    /// Starts at -1 so the first NextState call, made in Start, shows index 0.
    /// </summary>
    int m_iSpriteState = -1;
    Animator m_ator;
    int m_hvStateRest;

    void Start()
    {
        if (stateSpriteNames != null)
        {
            m_aSpriteState = new Sprite[stateSpriteNames.Length];
            for (int i = 0; i < stateSpriteNames.Length; i++)
            {
                string strName = stateSpriteNames[i];
                if (!string.IsNullOrEmpty(strName))
                    m_aSpriteState[i] = SpriteLoader.SpriteParticleForName(strName);
            }
            NextState();
        }

        Shootable shtable = GetComponentInChildren<Shootable>();
        if (shtable != null)
            shtable.onShoot += OnShoot;

        m_ator = GetComponentInChildren<Animator>();
        // Records the state the animator starts in; OnShoot treats any other state as a special
        // animation.
        if (m_ator != null)
            m_hvStateRest = m_ator.GetCurrentAnimatorStateInfo(0).shortNameHash;
    }

    void NextState()
    {
        // Once the index has moved past the end, further shots do nothing here.
        if (m_aSpriteState == null || m_iSpriteState >= m_aSpriteState.Length)
            return;
        m_iSpriteState++;

        // With 3 names, index 2 fires the destroyed effects and still shows sprite 2. With a
        // single name, Start itself fires them. An index past the end returns below before
        // touching the renderer.
        if (m_iSpriteState >= m_aSpriteState.Length - 1)
        {
            if (removeAfterLastState != null)
                removeAfterLastState.SetActive(false);
            SoundPlayer.instance.PlaySound(destroyedSound);
            if (destroyedParticles != null)
                destroyedParticles.TriggerTimed(0.2f);
            if (m_iSpriteState >= m_aSpriteState.Length)
                return;
        }

        SpriteRenderer rend = GetComponentInChildren<SpriteRenderer>();
        if (rend != null)
        {
            Sprite sprState = m_aSpriteState[m_iSpriteState];
            rend.sprite = sprState;
            if (sprState != null)
            {
                var bounds = sprState.bounds;
                // Moves the renderer, or spritePositionTransform, to half the sprite's height
                // above this object's local origin, e.g. a sprite 2 units tall is placed at local
                // y 1.
                Vector3 posLocalSpawn = new Vector3(0.0f, bounds.size.y * 0.5f, 0.0f);
                Vector3 posWorldSpawn = transform.TransformPoint(posLocalSpawn);
                if (spritePositionTransform != null)
                    spritePositionTransform.position = posWorldSpawn;
                else
                    rend.transform.position = posWorldSpawn;
            }
        }
    }

    void OnShoot(Vector3 pos)
    {
        SoundPlayer.instance.PlaySound(hitSound);

        // Don't advance if in a special anim (just want the vibrate)
        if (m_ator != null)
        {
            int hvState = m_ator.GetCurrentAnimatorStateInfo(0).shortNameHash;
            if (hvState != m_hvStateRest)
                return;
        }

        NextState();
    }
}
