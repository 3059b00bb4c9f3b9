using UnityEngine;

public class Blur : PostProcessEffect
{
    [Range(0, 2)]
    public int downsample = 1;

    [Range(0, 10)]
    public float blurSize = 3f;

    [Range(1, 4)]
    public int blurIterations = 2;

    [Range(0, 1)]
    public float fadeTime = 0.5f;

    public bool OLD_NEW_BLUR_SHADER = false;
    public bool NEW_BLUR_SHADER = true;

    private Material blurMaterial = null;
    private Material newBlurMaterial = null;
    /// <summary>
    /// Blur strength from 0 to 1, eased toward 1 while any Push is active and back to 0 otherwise.
    /// </summary>
    private float m_uCur;

    /// <summary>
    /// Count of Push calls; Pop never takes it below zero, so extra Pops do nothing.
    /// </summary>
    private static int s_nPush;

    public static void Push()
    {
        ++s_nPush;
    }

    public static void Pop()
    {
        if (s_nPush > 0)
        {
            --s_nPush;
        }
    }

    private void Start()
    {
        var shader = Shader.Find("Custom/Blur Two Pass");
        blurMaterial = new Material(shader);

        shader = Shader.Find("Custom/Blur 9-Tap");
        newBlurMaterial = new Material(shader);
    }

    public override void OnEnable()
    {
    }

    private void LateUpdate()
    {
        // Runs on the dialog clock, so a paused dialog clock freezes the fade at its current
        // value.
        float dt = ClockState.Dt(ClockState.Clock.Dialog);
        if (dt <= 0)
        {
            return;
        }

        float uTarget = s_nPush > 0 ? 1f : 0f;
        if (m_uCur > uTarget)
        {
            // A fadeTime below one frame's dt snaps straight to the target; the full 0-to-1 fade
            // takes fadeTime seconds.
            if (fadeTime < dt)
            {
                // Fast forward.
                m_uCur = uTarget;
            }
            else
            {
                // Wind down to target.
                m_uCur -= dt / fadeTime;
                if (m_uCur < uTarget)
                {
                    m_uCur = uTarget;
                }
            }
        }
        else if (m_uCur < uTarget)
        {
            if (fadeTime < dt)
            {
                // Fast forward.
                m_uCur = uTarget;
            }
            else
            {
                // Wind up to target.
                m_uCur += dt / fadeTime;
                if (m_uCur > uTarget)
                {
                    m_uCur = uTarget;
                }
            }
        }

        // Tiny values turn the effect off, so Run is not paid for an invisible blur.
        if (m_uCur < 0.0001f)
        {
            this.isRunning = false;
            return;
        }

        this.isRunning = true;
    }

    private void DownResBlurOneStep(RenderTexture rtexSrc, RenderTexture rtexDst, int cStep, bool fAtTop = true)
    {
        // Each level halves the resolution, so cStep 2 blurs at 1/2, 1/4 and 1/8 size, innermost
        // level first.
        RenderTexture rtexTemp = RenderTexture.GetTemporary(rtexSrc.width / 2, rtexSrc.height / 2, 0, rtexSrc.format);
        Graphics.Blit(rtexSrc, rtexTemp);
        if (cStep > 0)
        {
            // Recursing with the same texture as source and destination blurs the half-size copy
            // in place.
            DownResBlurOneStep(rtexTemp, rtexTemp, cStep - 1, false);
        }

        // Rather than setting weights correctly below, I needed to add this multiplier to
        // get the right look. Really this should be somehow tied into the Gaussian distribution...
        // Honestly, it seems about right at all alphas except the .48 and .49 range.
        float alpha;
        switch (cStep)
        {
        case 0:
            alpha = 0.5f;
            break;
        case 1:
            alpha = 0.4f;
            break;
        case 2:
            alpha = 0.47826087f;
            break;
        case 3:
            alpha = 0.4893617f;
        break;
        default:
            alpha = 0.49473685f;
            break;
        }

        // Only the outermost call, where cStep equals blurIterations, is scaled by the fade, so
        // the final blend fades in and out.
        if (cStep == blurIterations)
        {
            alpha *= m_uCur;
        }

        // The first pass uses alpha/(1-alpha); for example alpha 0.4 gives about 0.667.
        newBlurMaterial.SetFloat("_Alpha", (alpha) / (1.0f - alpha));

        // Note that the kernel only cares about being within its range, not actual distance apart, because
        // the shader is 9-tap (at least, for the Intel chip).

        Vector4 v4Direction = new Vector4(1f, 1f, 0f, 0f);
        newBlurMaterial.SetVector("_Direction", v4Direction);
            Graphics.Blit(rtexTemp, rtexDst, newBlurMaterial);

        {
            newBlurMaterial.SetFloat("_Alpha", (alpha * 1.0f));
            newBlurMaterial.SetVector("_Direction", -v4Direction);
            Graphics.Blit(rtexTemp, rtexDst, newBlurMaterial);
        }

        RenderTexture.ReleaseTemporary(rtexTemp);
    }

    public override void Run(RenderTexture rtexSrc, RenderTexture rtexDst)
    {
        // Both paths below would still blur at zero strength, so the plain copy is done here.
        if (m_uCur <= 0f)
        {
            // No blur at all. Just copy it right over.
            Graphics.Blit(rtexSrc, rtexDst);
            return;
        }

        // The shader that Start stores in blurMaterial is used only by the last path; the two
        // paths above use newBlurMaterial.
        if (OLD_NEW_BLUR_SHADER)
        {
            Vector4 v4Direction = Vector4.zero;
            float raw = m_uCur * blurSize;

            RenderTexture rtexCur = rtexSrc;
            for (int i = 0; i <= blurIterations; i++)
            {
                // NOTE: Because the blur shader doesn't resample taps to be centered between them,
                // we can only step distance 1 away each time without missing pixels. However, to make the
                // blur more complete when we don't have many iterations (and make the effect larger at higher
                // iteration amounts as well) we can multiply by something rather than sampling more iterations.

                int ii = i - 1;
                if (ii < 0)
                {
                    ii = 0;
                }

                // The first two iterations share a step of raw, and later ones step 2*raw, 3*raw
                // and so on.
                float blurx = (1f + ii) * raw;
                float blury = (1f + ii) * raw;

                RenderTexture rtex = RenderTexture.GetTemporary(rtexSrc.width, rtexSrc.height, 0, RenderTextureFormat.ARGB32);

                v4Direction.x = blurx;
                v4Direction.y = blury;
                newBlurMaterial.SetVector("_Direction", v4Direction);
                newBlurMaterial.SetFloat("_Alpha", 1f);
                Graphics.Blit(rtexCur, rtex, newBlurMaterial);

                v4Direction.x = -blurx;
                newBlurMaterial.SetVector("_Direction", v4Direction);
                // Alphas of 1, 1/2, 1/3 and 1/4 make the four diagonal blits average out equally.
                newBlurMaterial.SetFloat("_Alpha", .5f);
                Graphics.Blit(rtexCur, rtex, newBlurMaterial);

                v4Direction.y = -blury;
                newBlurMaterial.SetVector("_Direction", v4Direction);
                newBlurMaterial.SetFloat("_Alpha", 1f / 3f);
                Graphics.Blit(rtexCur, rtex, newBlurMaterial);

                v4Direction.x = blurx;
                newBlurMaterial.SetVector("_Direction", v4Direction);
                newBlurMaterial.SetFloat("_Alpha", .25f);
                Graphics.Blit(rtexCur, rtex, newBlurMaterial);

                if (rtexCur != rtexSrc)
                {
                    RenderTexture.ReleaseTemporary(rtexCur);
                }
                rtexCur = rtex;
            }

            Graphics.Blit(rtexCur, rtexDst);
            if (rtexCur != rtexSrc)
            {
                RenderTexture.ReleaseTemporary(rtexCur);
            }
            return;
        }

        // We've simplified the blur down to a single pass per axis.
        if (NEW_BLUR_SHADER)
        {
            // The source is copied first so the blurred passes blend over an unblurred base.
            Graphics.Blit(rtexSrc, rtexDst);
            DownResBlurOneStep(rtexSrc, rtexDst, blurIterations);
            return;
        }

        // Compute the blur size, accounting for the intensity.
        float uBlurSize = blurSize * m_uCur;

        // Really unclear on why these two need to be different.
        float uScale = (1.0f / (1.0f * (1 << downsample))); // 1 / 2^downsample

        // XXX: If you toggle downsample size between 1 and 2,
        // the blur ends up being the same size. Why?
        // 2 is completely gone. Set to 3 and see the result!!
        // Pretty clearly, the blurring is _not_ equivalent at different downsampling factors.
        // Option: Fix this by adjusting the blur size!

        // Add an x and y scaled in opposite directions, and blur the screen by switching
        // between these values.
        blurMaterial.SetVector("_BlurOffsets", new Vector4(uBlurSize * uScale, -uBlurSize * uScale, 0f, 0f));
        rtexSrc.filterMode = FilterMode.Bilinear;
        // Shifting by downsample divides the size by 2^downsample; for example 1920 >> 1 = 960.
        int rtw = rtexSrc.width >> downsample;
        int rth = rtexSrc.height >> downsample;
        RenderTexture rtex1 = RenderTexture.GetTemporary(rtw, rth, 0, rtexSrc.format);
        rtex1.filterMode = FilterMode.Bilinear;
        Graphics.Blit(rtexSrc, rtex1, blurMaterial);

        for (int i = 0; i < blurIterations; i++)
        {
            float uCur = (float)i * 1.0f;
            blurMaterial.SetVector("_BlurOffsets", new Vector4(
                uBlurSize * (uScale + uCur),
                -uBlurSize * (uScale - uCur),
                0f, 0f));

            RenderTexture rtex2 = RenderTexture.GetTemporary(rtw, rth, 0, rtexSrc.format);
            rtex2.filterMode = FilterMode.Bilinear;
            Graphics.Blit(rtex1, rtex2, blurMaterial);
            RenderTexture.ReleaseTemporary(rtex1);
            rtex1 = rtex2;

            rtex2 = RenderTexture.GetTemporary(rtw, rth, 0, rtexSrc.format);
            rtex2.filterMode = FilterMode.Bilinear;
            Graphics.Blit(rtex1, rtex2, blurMaterial);
            RenderTexture.ReleaseTemporary(rtex1);
            rtex1 = rtex2;
        }

        Graphics.Blit(rtex1, rtexDst);
        RenderTexture.ReleaseTemporary(rtex1);
    }
}
