/*
 * Copies the source to the destination through the material, or unchanged when no material is set.
 */
using UnityEngine;

public class BasicPostProcess : PostProcessEffect
{
    public Material material;

    public override void Run(RenderTexture rtexSrc, RenderTexture rtexDst)
    {
        if (material == null)
        {
            Graphics.Blit(rtexSrc, rtexDst);
            return;
        }
        Graphics.Blit(rtexSrc, rtexDst, material);
    }
}
