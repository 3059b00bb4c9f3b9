using System;
using UnityEngine;
using UnityEngine.UI;

public class UpRenderCanvasScaler : CanvasScaler {
    /// <summary>
    /// Cached in OnEnable before the base runs, because the base can call HandleScaleWithScreenSize
    /// during its own enable.
    /// </summary>
    protected Canvas m_canvas;

    /// <summary>
    /// Constant for settings
    /// </summary>
    protected const Single kLogBase = 2;

    protected override void OnEnable() {
        this.m_canvas = this.GetComponent<Canvas>();
        base.OnEnable();
    }

    /// <summary>
    /// Modify parent method to support rendering off screen
    /// </summary>
    protected override void HandleScaleWithScreenSize() {
        // Screen size is only the fallback; an off-screen target or secondary display overrides
        // it.
        Vector2 screenSize = new Vector2(Screen.width, Screen.height);
        if (m_canvas.renderMode != RenderMode.WorldSpace
            && m_canvas.worldCamera != null
            && m_canvas.worldCamera.targetTexture != null) {
            // A camera rendering to a texture sizes the UI by that texture, so the layout matches
            // the off-screen image rather than the window.
            RenderTexture targetTexture = m_canvas.worldCamera.targetTexture;
            screenSize = new Vector2(targetTexture.width, targetTexture.height);
        } else {
            Int32 idisp = m_canvas.targetDisplay;
            // Display 0 keeps the screen size; out-of-range indexes also fall back to it.
            if (idisp > 0 && idisp < Display.displays.Length) {
                Display disp = Display.displays[idisp];
                screenSize = new Vector2(disp.renderingWidth, disp.renderingHeight);
            }
        }

        Single scaleFactor = 0;
        switch (m_ScreenMatchMode) {
            case ScreenMatchMode.MatchWidthOrHeight: {
                    // We take the log of the relative width and height before taking the average.
                    // Then we transform it back in the original space.
                    // the reason to transform in and out of logarithmic space is to have better behavior.
                    // If one axis has twice resolution and the other has half, it should even out if widthOrHeight value is at 0.5.
                    // In normal space the average would be (0.5f + 2f) / 2 = 1.25f
                    // In logarithmic space the average is (-1 + 1) / 2 = 0
                    Single logWidth = Mathf.Log(screenSize.x / m_ReferenceResolution.x, kLogBase);
                    Single logHeight = Mathf.Log(screenSize.y / m_ReferenceResolution.y, kLogBase);
                    Single logWeightedAverage = Mathf.Lerp(logWidth, logHeight, m_MatchWidthOrHeight);
                    scaleFactor = Mathf.Pow(kLogBase, logWeightedAverage);
                    break;
                }
            case ScreenMatchMode.Expand: {
                    // Expand takes the smaller ratio so the whole reference area fits; 1920x1080
                    // over 1280x720 gives 1.5.
                    scaleFactor = Mathf.Min(screenSize.x / m_ReferenceResolution.x, screenSize.y / m_ReferenceResolution.y);
                    break;
                }
            case ScreenMatchMode.Shrink: {
                    // Shrink takes the larger ratio so the reference area fills the screen,
                    // cropping the other axis.
                    scaleFactor = Mathf.Max(screenSize.x / m_ReferenceResolution.x, screenSize.y / m_ReferenceResolution.y);
                    break;
                }
        }

        // All three branches leave scaleFactor at zero only for an unhandled mode.
        SetScaleFactor(scaleFactor);
        SetReferencePixelsPerUnit(m_ReferencePixelsPerUnit);
    }
}
