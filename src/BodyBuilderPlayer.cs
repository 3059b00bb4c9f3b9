/*
 * Sets up the player's body sprites from player data. On Awake it switches on the part objects for
 * the player's gender and caches the default face. Each Update then reapplies equipped gear
 * sprites and animator ints before choosing the face sprite. Faces have a fixed priority: a face
 * set by animation overrides a timed face, which overrides the default. Gender is read live from
 * MPlayer.instance, so face lookups follow it, but the part objects and default face are set only
 * in Awake.
 */
using UnityEngine;

public class BodyBuilderPlayer : BodyBuilder
{
    public Transform leftHandParent;
    public Transform rightHandParent;

    public GameObject[] cowboyParts;
    public GameObject[] cowgirlParts;

    public SpriteRenderer faceRenderer;
    public string faceSpriteNameTemplateCowgirl = "PC_headFace_{0}_f";
    public string faceSpriteNameTemplateCowboy = "PC_headFace_{0}";
    
    [System.Serializable]
    public struct EquippedItem
    {
        public string name;
        public string bodyPart;
        public bool combatOnly;
    }
    /// <summary>
    /// Each entry maps a gear name, looked up on the player, to a body part slot. Entries marked
    /// combatOnly are skipped unless the animator's combat bool is set.
    /// </summary>
    public EquippedItem[] equipment;

    public Gender gender { get { return MPlayer.instance.gender; } }

    protected override void Awake()
    {
        base.Awake();
        // Must run before UpdateFace, so the default face sprite exists when the first face is
        // applied.
        EnsureGender();
        UpdateFace();
        UpdateAppearance();
    }
    Sprite SprFace(string strExpression)
    {
        return SprFaceWithGender(strExpression, gender);
    }

    /// <summary>
    /// Returns null for Gender.None. Otherwise it trims the expression and fills it into that
    /// gender's template, e.g. "normal" for a cowgirl becomes PC_headFace_normal_f.
    /// </summary>
    Sprite SprFaceWithGender(string strExpression, Gender gender)
    {
        if (gender == Gender.None)
            return null;
        strExpression = MData.TrimMore(strExpression);
        string strNameSpriteTemplate = gender == Gender.Cowgirl ? faceSpriteNameTemplateCowgirl : faceSpriteNameTemplateCowboy;
        return SpriteLoader.SpriteLocalForName(string.Format(strNameSpriteTemplate, strExpression));
    }

    Sprite m_sprFaceTimed;
    float m_tFaceCur;
    double m_tExpireFaceTimed = -1.0;

    /// <summary>
    /// The expiry is an absolute world-clock time, so a new request replaces the sprite and expiry
    /// rather than extending them. A null sprite (unknown name or Gender.None) cancels any timed
    /// face.
    /// </summary>
    public void RequestFace(string strExpression, float dT)
    {
        Sprite spr = SprFace(strExpression);
        m_sprFaceTimed = spr;
        m_tExpireFaceTimed = ClockState.T(ClockState.Clock.World) + dT;
    }

    void UpdateAppearance()
    {
        if (MPlayer.instance != null && equipment != null)
        {
            bool combat = FAnimatorBool("combat");
            for (int i = 0; i < equipment.Length; i++)
            {
                EquippedItem eq = equipment[i];
                if (eq.combatOnly && !combat)
                    continue;
                MItem item = MPlayer.instance.ItemGetGear(eq.name);
                // With keepDefaultSprites set, gear the player lacks leaves the current sprite
                // alone; otherwise the null item is still passed on.
                if (keepDefaultSprites && item == null)
                    continue;
                ReplaceBodyPartWithItem(eq.bodyPart, item);
            }
        }
        if (MPlayer.instance != null)
        {
            // Each bucket line names a player int that is copied into the animator int of the same
            // name, defaulting to 0.
            MBucket bucket = ModelManager.GetBucket("player_anim_flags");
            if (bucket != null)
            {
                foreach (string strName in bucket.lines)
                {
                    int nValue = MPlayer.instance.GetInt(strName, 0, false);
                    SetAnimatorInt(strName, nValue);
                }
            }
        }
        if (Waa.instance != null && Waa.instance.waa != null)
        {
            // Same mirroring as above, but the values come from the Waa state.
            MBucket bucket = ModelManager.GetBucket("player_anim_flags_waa");
            if (bucket != null)
            {
                foreach (string strName in bucket.lines)
                {
                    int nValue = Waa.instance.waa.GetInt(strName, 0, false);
                    SetAnimatorInt(strName, nValue);
                }
            }
        }
        SetAnimatorBool("interior", Waa.instance != null && Waa.instance.isInterior);
    }

    protected override void Update()
    {
        // Appearance is refreshed even while the world clock is paused; only the face update is
        // skipped then.
        UpdateAppearance();
        base.Update();
        if (ClockState.IsPaused(ClockState.Clock.World))
            return;
        UpdateFace();
    }

    void UpdateFace()
    {
        // Starting from the default on every call means a cleared animation face or an expired
        // timed face falls back with no extra bookkeeping.
        SetFace(m_sprFaceDefault);
        if (m_sprFaceAnim != null)
        {
            SetFace(m_sprFaceAnim);
            return;
        }
        if (m_sprFaceTimed != null)
        {
            if (ClockState.T(ClockState.Clock.World) < m_tExpireFaceTimed)
                SetFace(m_sprFaceTimed);
            else
            {
                // Reset on expiry so this branch is skipped until the next RequestFace.
                m_sprFaceTimed = null;
                m_tExpireFaceTimed = -1.0;
            }
        }
    }

    void SetFace(Sprite spr)
    {
        if (faceRenderer != null)
            faceRenderer.sprite = spr != null ? spr : m_sprFaceDefault;
    }

    string m_strExpressionAnim;
    Sprite m_sprFaceDefault;
    Sprite m_sprFaceAnim;

    public void SetAnimFace(string strExpression)
    {
        m_strExpressionAnim = strExpression;
        // The sprite is resolved once here, and it beats any timed face until ClearAnimFace is
        // called.
        m_sprFaceAnim = SprFace(m_strExpressionAnim);
    }

    public void ClearAnimFace()
    {
        m_strExpressionAnim = null;
        m_sprFaceAnim = null;
    }

    void EnsureGender()
    {
        // With Gender.None, both part sets are deactivated.
        bool cowboy = gender == Gender.Cowboy;
        foreach (GameObject part in cowboyParts)
            part.SetActive(cowboy);

        bool cowgirl = gender == Gender.Cowgirl;
        foreach (GameObject part in cowgirlParts)
            part.SetActive(cowgirl);

        m_sprFaceDefault = SprFace("normal");
    }
}
