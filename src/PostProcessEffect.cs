/*
 * Keeps a static list of enabled effects and chains them over a source image. Each effect
 * registers itself while enabled. PostProcess runs the effects in sortKey order, feeding each
 * one's output to the next through temporary render textures. Subclasses override Run for their
 * own pass and may take over registration through isRunning.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class PostProcessEffect : MonoBehaviour
{
    public static bool DEBUG_LOGGING = false;
    /// <summary>
    /// Effects that are registered now; PostProcess re-sorts this list in place.
    /// </summary>
    private static List<PostProcessEffect> s_aryPpe = new List<PostProcessEffect>();

    public static bool hasEffects
    {
        get { return s_aryPpe.Count > 0; }
    }

    public static void PostProcess(RenderTexture rtexSrc, RenderTexture rtexDst)
    {
        if (s_aryPpe.Count == 0)
        {
            Graphics.Blit(rtexSrc, rtexDst);
            return;
        }
        if (s_aryPpe.Count == 1)
        {
            s_aryPpe[0].Run(rtexSrc, rtexDst);
            return;
        }

        // The temporaries match the source size and format, with no depth buffer.
        RenderTexture rtexTempA = RenderTexture.GetTemporary(rtexSrc.width, rtexSrc.height, 0, rtexSrc.format);
        RenderTexture rtexTempB = null;

        RenderTexture rtexTranspose0, rtexTranspose1;

        // With a null destination, two temporaries alternate, and the result is blitted to null,
        // which in Unity means the screen.
        if (rtexDst == null)
        { 
            rtexTempB = RenderTexture.GetTemporary(rtexSrc.width, rtexSrc.height, 0, rtexSrc.format);
            rtexTranspose0 = rtexTempA;
            rtexTranspose1 = rtexTempB;
        }
        else
        {
            // With a real destination, the first target is chosen by parity so the last effect
            // writes into rtexDst. Example: with 3 effects the writes go to dst, then tempA, then
            // dst.
            if ((s_aryPpe.Count % 2) == 0)
            {
                rtexTranspose0 =  rtexTempA;
                rtexTranspose1 = rtexDst;
            }
            else
            {
                rtexTranspose0 = rtexDst;
                rtexTranspose1 = rtexTempA;
            }
        }

        // Ascending sortKey, so lower priority values run first.
        s_aryPpe.Sort((PostProcessEffect ppe0, PostProcessEffect ppe1) => ppe0.sortKey.CompareTo(ppe1.sortKey));

        s_aryPpe[0].Run(rtexSrc, rtexTranspose0);
        for (int i = 1; i < s_aryPpe.Count; i++)
        {
            s_aryPpe[i].Run(rtexTranspose0, rtexTranspose1);
            // Swaps so the texture just written becomes the next input.
            RenderTexture rtexTemp = rtexTranspose0;
            rtexTranspose0 = rtexTranspose1;
            rtexTranspose1 = rtexTemp;
        }

        if (rtexDst == null)
        {
            Graphics.Blit(rtexTranspose0, rtexDst);
        }

        if (rtexTempA != null)
            RenderTexture.ReleaseTemporary(rtexTempA);
        if (rtexTempB != null)
            RenderTexture.ReleaseTemporary(rtexTempB);
    }

    public int priority;
    private int m_nId;

    /// <summary>
    /// Priority dominates, and the creation id orders effects that share a priority.
    /// </summary>
    public int sortKey
    {
        get { return priority * 100 + m_nId; }
    }

    void Awake()
    {
        // Ids cycle from 1 to 100 and then start over.
        m_nId = ++s_nIdLast;
        if (s_nIdLast >= 100)
            s_nIdLast = 0;
    }

    private static int s_nIdLast = 0;

    public virtual void OnEnable()
    {
        isRunning = true;
    }

    public virtual void OnDisable()
    {
        isRunning = false;
    }

    /// <summary>
    /// True while listed; setting true adds the effect once, and setting false removes it.
    /// </summary>
    protected bool isRunning
    {
        get { return s_aryPpe.Contains(this); }
        set
        {
            if (value)
            {
                if (!s_aryPpe.Contains(this))
                {
                    s_aryPpe.Add(this);
                }
            }
            else
            {
                if (s_aryPpe.Contains(this))
                {
                    s_aryPpe.Remove(this);
                }
            }
        }
    }

    public virtual void Run(RenderTexture rtexSrc, RenderTexture rtexDst)
    {
        Graphics.Blit(rtexSrc, rtexDst);
    }
}
