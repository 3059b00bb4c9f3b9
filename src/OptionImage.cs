/*
 * Shows a sprite and sizes its LayoutElement's preferred width and height to the sprite's rect, or
 * 10×10 when the sprite is null.
 */
using UnityEngine;
using UnityEngine.UI;

public class OptionImage : MonoBehaviour
{
    public Image image;

    public RectTransform contentParent;

    public bool rightSide;

    private LayoutElement m_layout;

    public Sprite sprite
    {
        get
        {
            return this.image.sprite;
        }
        set
        {
            // Needs Awake to have run and the image to carry a LayoutElement, since m_layout is
            // set there.
            this.image.sprite = value;
            if (value == null)
            {
                this.m_layout.preferredWidth = 10f;
                this.m_layout.preferredHeight = 10f;
            }
            else
            {
                this.m_layout.preferredWidth = value.rect.width;
                this.m_layout.preferredHeight = value.rect.height;
            }
        }
    }

    private void Awake()
    {
        this.m_layout = this.image.GetComponent<LayoutElement>();
    }
}
