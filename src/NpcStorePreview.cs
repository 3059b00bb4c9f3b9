/*
 * Renders a preview camera into a RenderTexture shown by a RawImage, and resizes the texture to
 * match the image's on-screen size. Because of ExecuteInEditMode, Update also runs in the editor.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

[ExecuteInEditMode]
public class NpcStorePreview : MonoBehaviour
{
    public RawImage previewImage;

    public Camera previewCamera;

    public float yOffset = 160f;

    public int x;

    public int yz;

    private RenderTexture m_texrend;

    private void Start()
    {
        // Copies the current position from Store and calls Update at once, so the camera and
        // texture are ready before the first frame.
        this.x = Store.xCurrent;
        this.yz = Store.yzCurrent;
        this.Update();
    }

    private void Update()
    {
        // For example, x = 3 and yz = 4 put the camera at (3, yOffset, 6).
        this.previewCamera.transform.position = new Vector3((float)this.x, this.yOffset, (float)this.yz * 1.5f);
        RectTransform rectTransform = base.transform as RectTransform;
        if (rectTransform != null)
        {
            Rect rect = rectTransform.rect;
            // Scales the rect by screen height over 768. A 400×300 rect on a 1080-pixel-high
            // screen gives a scale of 1.40625 and a 562×421 texture. Each side is at least 1.
            float scale = (float)Screen.height / 768f;
            int width = Mathf.Max(1, (int)(rect.width * scale));
            int height = Mathf.Max(1, (int)(rect.height * scale));
            if (this.m_texrend == null || this.m_texrend.width != width || this.m_texrend.height != height)
            {
                // Detaches the camera before destroying the old texture, so it never renders into
                // a destroyed target.
                this.previewCamera.targetTexture = null;
                UnityEngine.Object.Destroy(this.m_texrend);
                this.m_texrend = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
                // DontSave keeps the runtime texture out of saved scenes, including when this runs
                // in edit mode.
                this.m_texrend.hideFlags = (HideFlags.DontSave);
                this.m_texrend.Create();
                this.previewCamera.targetTexture = this.m_texrend;
                this.previewImage.texture = this.m_texrend;
            }
            else if (!this.m_texrend.IsCreated())
            {
                // Recreates the texture when the same size is kept but IsCreated reports false.
                this.m_texrend.Create();
            }
        }
    }
}
