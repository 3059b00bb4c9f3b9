/*
 * Builds a character portrait from named image parts. Sprites come either from a data record keyed
 * by part name or from the player's gear, mapped through each equipment entry's body part. Each
 * replacement resizes its image to the sprite's bounds and pivot. Facing flips the root's x scale,
 * and gender toggles two object sets. Alpha from data is applied to every child image except the
 * frame. It also runs in edit mode.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

[ExecuteInEditMode]
public class PortraitBuilder : MonoBehaviour
{
    public Part[] parts;
    public EquippedItem[] equipment;
    public GameObject[] cowboyParts;
    public GameObject[] cowgirlParts;
    public RectTransform root;
    public Image frame;

    [Serializable]
    public struct EquippedItem
    {
        public string name; // Item gear name.
        public string bodyPart; // Body part affected.
        public bool combatOnly;
    }

    [Serializable]
    public struct Part
    {
        public string name;
        public Image image;
    }

    [SerializeField] bool facingLeft;

    /// <summary>
    /// Setting the current value does nothing; a change flips the root and resizes every part.
    /// </summary>
    public bool faceLeft
    {
        get { return facingLeft; }
        set
        {
            if (facingLeft == value)
                return;
            facingLeft = value;
            UpdateSizesAndFacing();
        }
    }

    public void ConfigureFromData(MData data)
    {
        // With no data, every part gets a null sprite and is hidden, and alpha becomes 1.
        bool elvibrato = (data != null) ? data.GetBool("elvibrato") : false;
        for (int i = 0; i < parts.Length; ++i)
        {
            Part part = parts[i];
            string sprite = (data != null) ? data.GetString(part.name) : null;
            ReplacePart(part, sprite, 1.0f, elvibrato);
        }

        UpdateFacing();
        UpdateAlpha((data != null) ? data.GetFloat("alpha", 1) : 1);
    }

    public void ConfigureForPlayer()
    {
        for (int i = 0; i < parts.Length; ++i)
        {
            Part part = parts[i];
            string sprite = null;
            float alpha = 1.0f;
            bool elvibrato = false;
            // The first entry naming this part decides. If the player lacks that gear, the search
            // stops and the part is hidden.
            for (int j = 0; j < equipment.Length; ++j)
            {
                EquippedItem equip = equipment[j];
                // If this is the item that modifies this body part...
                if (equip.bodyPart == part.name)
                {
                    MItem item = MPlayer.instance.ItemGetGear(equip.name);
                    if (item == null)
                        break;

                    sprite = item.GetString("sprite");
                    alpha = item.GetFloat("alpha", 1);
                    elvibrato = item.GetBool("elvibrato");
                    break;
                }
            }

            ReplacePart(part, sprite, alpha, elvibrato);
        }

        SetGender(MPlayer.instance.gender);

        UpdateFacing();
    }

    public void SetGender(Gender gender)
    {
        SetObjectsActive(cowboyParts, gender == Gender.Cowboy);
        SetObjectsActive(cowgirlParts, gender == Gender.Cowgirl);
    }

    void SetObjectsActive(GameObject[] aGobj, bool fActive)
    {
        if (aGobj == null)
            return;

        for (int i = 0; i < aGobj.Length; ++i)
        {
            GameObject gobj = aGobj[i];
            if (gobj != null)
                gobj.SetActive(fActive);
        }
    }

    protected void ReplacePart(Part part, string strSprite, float gAlpha = 1, bool fElvibrato = false)
    {
        // A null sprite disables the image. Alpha and material are only touched when a sprite is
        // found, and a false fElvibrato leaves the existing material as is.
        if (part.image == null)
            return;

        Sprite sprite = SpriteLoader.SpriteCenteredForName(strSprite);
        part.image.sprite = sprite;

        if (sprite != null)
        {
            part.image.enabled = true;
            Color color = part.image.color.WithAlpha(gAlpha);
            part.image.color = color;

            if (fElvibrato)
            {
                Material matElvibrato = WestOfLoathing.instance.elVibratoUIMaterial;
                if (matElvibrato != null)
                    part.image.material = matElvibrato;
            }
        }
        else
        {
            part.image.enabled = false;
        }

        UpdateSize(part);
    }

    void UpdateSizesAndFacing()
    {
        UpdateFacing();
        for (int i = 0; i < parts.Length; ++i)
            UpdateSize(parts[i]);
    }

    void UpdateFacing()
    {
        Vector3 scale = root.localScale;
        // Abs keeps the magnitude: an x scale of 2 becomes -2 when facing left and 2 otherwise.
        scale.x = Mathf.Abs(scale.x) * (facingLeft ? -1 : 1);
        root.localScale = scale;
    }

    void UpdateSize(Part part)
    {
        // Disabled images are skipped, so hidden parts keep their old size.
        if (part.image == null || !part.image.enabled)
            return;

        if (part.image.sprite != null)
        {
            Bounds bounds = part.image.sprite.bounds;
            RectTransform rect = part.image.transform as RectTransform;
            Vector3 posv = rect.position;
            Vector2 pivot = part.image.sprite.pivot;
            Vector2 size = part.image.sprite.rect.size;
            // Converts the pixel pivot to a normalised one. Example: pivot (32, 0) on a 64x128
            // sprite gives (0.5, 0).
            pivot.x /= size.x;
            pivot.y /= size.y;
            rect.pivot = pivot;
            rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, bounds.size.x);
            rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, bounds.size.y);
            // Restores the saved position, since changing the pivot otherwise moves the image.
            rect.position = posv;
        }
    }

    void UpdateAlpha(float gAlpha)
    {
        // By default this includes only active children.
        Image[] aImage = GetComponentsInChildren<Image>();
        foreach (Image img in aImage)
        {
            if (img == frame)
                continue;
            img.color = img.color.WithAlpha(gAlpha);
        }
    }
}
