/*
 * Draws a fullscreen UI quad whose texture is an offscreen render texture, and repaints every
 * active light source into that texture each frame while the scene is dark. LateUpdate reads the
 * dark state from Waa.instance.isDark and keeps the render texture sized to the screen times
 * renderScale. It then draws each light either as GL quads through one of two per-instance
 * material copies, or as a plain textured square when the source reports no light entries. The
 * mainTexture property hands that render texture to the Graphic, and OnPopulateMesh builds the
 * rectangle with an alpha that darkness scales. Update separately publishes the static
 * allowFlashing flag.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// We add a UI fullscreen light, which takes in a custom shader applied as a material
/// When using both a scene and the custom light effects by adding this component,
/// we must make sure to enable HDR.
/// </summary>
public class UILighting : Graphic {

    /// <summary>
    /// Replacement shader
    /// </summary>
    public Material customLightMaterial;

    /// <summary>
    /// Replacement shader for Cookie light effects
    /// </summary>
    public Material cookieLightMaterial;

    /// <summary>
    /// Only the fallback draw uses this texture, for sources that report no light entries.
    /// </summary>
    public Texture lightTexture = Graphic.s_WhiteTexture;

    /// <summary>
    /// Buffer sizes are the screen size times this value, truncated to integers; for example,
    /// 1920x1080 at 0.5 gives 960x540.
    /// </summary>
    [Range(0.01f, 1f)]
    public float renderScale = 1f;

    /// <summary>
    /// Static, so every instance writes the same value each frame and other code can read it.
    /// </summary>
    public static bool allowFlashing { get; private set; }

    /// <summary>
    /// Mirrors the dark state; while it is false, the mesh is empty and no lights are rendered.
    /// </summary>
    private bool m_fActive = false;
    private RenderTexture m_rt;
    private Material m_matLightSource;
    private Material m_matCookie;
    /// <summary>
    /// Alpha taken from color in Awake, which OnPopulateMesh multiplies by m_gDarknessCur.
    /// </summary>
    private float m_gAlphaDefault;
    private float m_gDarknessCur;

    /// <summary>
    /// Returns the white texture until the first render texture exists, so the Graphic always has
    /// something to bind.
    /// </summary>
    public override Texture mainTexture {
        get {
            if (m_rt == null) {
                return Graphic.s_WhiteTexture;
            }

            return m_rt;
        }
    }

    protected override void Awake() {
        base.Awake();

        /* Forward the alpha of the provided color as it controls darkness */
        this.m_gAlphaDefault = this.color.a;

        // Runs before matLight or matCookie is first read, so the lazy copies below always have a
        // source material.
        this.EnsureLightMaterialPrefab();
    }

    private void EnsureLightMaterialPrefab() {
        if (this.customLightMaterial == null) {
            this.customLightMaterial = Graphic.defaultGraphicMaterial;
        }
        if (this.cookieLightMaterial == null) {
            this.cookieLightMaterial = Graphic.defaultGraphicMaterial;
        }
    }

    /// <summary>
    /// A lazily created copy, so the per-light SetFloat and color changes do not alter the assigned
    /// material asset.
    /// </summary>
    private Material matLight {
        get {
            if (this.m_matLightSource == null) {
                this.m_matLightSource = Material.Instantiate(this.customLightMaterial);
            }
            return this.m_matLightSource;
        }
    }

    private Material matCookie {
        get {
            if (this.m_matCookie == null) {
                this.m_matCookie = Material.Instantiate(this.cookieLightMaterial);
            }
            return this.m_matCookie;
        }
    }

    void Update() {
        // The flag is simply the inverse of the player's disablelightflashing setting.
        UILighting.allowFlashing = MPlayer.instance.disablelightflashing == false;
    }

    void LateUpdate() {
        Boolean fActive = Waa.instance != null && Waa.instance.isDark;
        // Geometry is rebuilt only when the state changes, so OnPopulateMesh either emits or
        // clears the quad.
        if (this.m_fActive != fActive) {
            this.m_fActive = fActive;
            this.UpdateGeometry();
        }

        if (this.m_fActive == false) {
            return;
        }

        // Without any camera, nothing is drawn this frame and the texture keeps its previous
        // contents.
        Camera cam = UpRender.worldCamera;
        if (cam == null) {
            cam = Camera.current;
        }
        if (cam == null) {
            return;
        }

        Int32 swBuffer = (Int32)(Screen.width * this.renderScale);
        Int32 shBuffer = (Int32)(Screen.height * this.renderScale);
        Single backBufferToScreenScale;
        // Maps camera screen coordinates to buffer pixels; with UpRender, a buffer height of 540
        // against a renderHeight of 1080 gives 0.5.
        if (UpRender.instance == null) {
            backBufferToScreenScale = this.renderScale;
        } else {
            backBufferToScreenScale = (Single)shBuffer / UpRender.renderHeight;
        }

        /* Manage RenderTexture lifetime */
        if (this.m_rt == null || this.m_rt.width != swBuffer || this.m_rt.height != shBuffer) {
            /* Reallocate render texture for now */
            if (this.m_rt != null) {
                // Frees the old GPU surface before a texture of the new size replaces it.
                this.m_rt.Release();
            }
            this.m_rt = new RenderTexture(swBuffer, shBuffer, 0);
            // Lets the Graphic rebind to the new mainTexture.
            this.UpdateMaterial();
        }

        /* If the render texture was released by something else earlier */
        if (!this.m_rt.IsCreated()) {
            // Recreates the GPU surface if it was lost, for example after a device reset.
            this.m_rt.Create();
        }

        /* Render all lights to texture */
        RenderTexture.active = this.m_rt;
        // Clears only the color, to transparent, so lights composite onto an empty buffer.
        GL.Clear(false, true, Color.clear);
        GL.PushMatrix();
        // Vertices are given in buffer pixels with a bottom-left origin, matching the scaled
        // WorldToScreenPoint output.
        GL.LoadPixelMatrix(0f, swBuffer, 0f, shBuffer);
        // Light sizes are treated as authored for a 768-pixel-high screen; a 540 buffer gives
        // about 0.703.
        Single yScale = (Single)shBuffer / 768f;
        foreach (LightSource lightSource in LightSource.lights) {
            if (!lightSource.active) {
                continue;
            }

            Vector2 posLightInScreen = cam.WorldToScreenPoint(lightSource.transform.position);
            posLightInScreen *= backBufferToScreenScale;

            /* Obtain light combination if any */
            Int32 cclights = lightSource.LightCount();
            // Each source's shader parameters go to both materials before any of its lights is
            // drawn, since either material may be chosen below.
            this.matLight.SetFloat("_Dither", lightSource.dither);
            this.matLight.SetFloat("_Overlay", lightSource.overlay);
            this.matLight.SetFloat("_Shimmer", lightSource.shimmer);

            this.matCookie.SetFloat("_Dither", lightSource.dither);
            this.matCookie.SetFloat("_Overlay", lightSource.overlay);
            this.matCookie.SetFloat("_Shimmer", lightSource.shimmer);

            if ( cclights > 0 ) {
                for(Int32 iLight = 0; iLight < cclights; iLight++) {
                    LightSource.LightInfo light = lightSource.Light(iLight);

                    /* Construct a quadliteral for the light contribution */
                    Rect rectAtlasUvs = light.textureRect;
                    Texture texture = light.texture;
                    Single alphaLight = light.alpha;

                    Material matCur;
                    switch (light.kind) {
                        case LightSource.LightKind.Cookie: matCur = this.matCookie; break;
                        default: matCur = this.matLight; break;
                    }
                    matCur.mainTexture = texture;
                    matCur.color = matCur.color.WithAlpha(alphaLight);
                    // Must come before GL.Begin, so the quad is drawn with this material's
                    // texture, color and shader pass.
                    matCur.SetPass(0);

                    switch (light.kind) {
                        case LightSource.LightKind.Disco: {
                            /* Calculate the triangle that would just just cover the entire screen */
                            Single maxDistanceX = Mathf.Max(posLightInScreen.x, swBuffer - posLightInScreen.x);
                            Single maxDistanceY = Mathf.Max(posLightInScreen.y, shBuffer - posLightInScreen.y);
                            // Uses the distance to the farthest buffer corner, divided by the quad
                            // part beyond the pivot; a light at (100,100) in 960x540 gives about
                            // 966, and with pivot.x 0.5 a length of about 1932.
                            Single radiusNeeded = Mathf.Sqrt(maxDistanceX * maxDistanceX + maxDistanceY * maxDistanceY) / (1f - light.pivot.x);
                            Vector2 posRight = Vector3.right * radiusNeeded;
                            // Beam thickness runs perpendicular to its length; both axes are then
                            // rotated by direction in degrees.
                            Vector2 posUp = Vector3.up * light.width * yScale;
                            Single radiansOffset = light.direction * Mathf.Deg2Rad;
                            posRight = posRight.Rotate(radiansOffset);
                            posUp = posUp.Rotate(radiansOffset);
                            // Shifts the origin so the pivot fractions of the quad land on the
                            // light; this kind maps the full 0..1 texture rather than the atlas
                            // rect.
                            Vector2 posOrigin = posLightInScreen - light.pivot.x * posRight - light.pivot.y * posUp;

                            GL.Begin(GL.QUADS);
                            GL.TexCoord2(0, 0);
                            GL.Vertex(posOrigin);
                            GL.TexCoord2(0, 1);
                            GL.Vertex(posOrigin + posUp);
                            GL.TexCoord2(1, 1);
                            GL.Vertex(posOrigin + posRight + posUp);
                            GL.TexCoord2(1, 0);
                            GL.Vertex(posOrigin + posRight);
                            GL.End();

                            break;
                        }
                        case LightSource.LightKind.Cookie: {
                            /* First create a steadfast quad which we can transform once */

                            Vector2 sizeQuadCur = Vector2.right;
                            Vector2 sizeQuadCurUp = Vector2.up;
                            Single radsOffset = light.direction * Mathf.Deg2Rad;
                            // Width lies along the rotated right axis and length along the rotated
                            // up axis, both scaled by yScale; the corners below offset by pivot,
                            // so pivot (0.5,0.5) centers the cookie on the light.
                            sizeQuadCur = sizeQuadCur.Rotate(radsOffset) * light.width * yScale;
                            sizeQuadCurUp = sizeQuadCurUp.Rotate(radsOffset) * light.length * yScale;
                            GL.Begin(GL.QUADS);
                            GL.TexCoord2(rectAtlasUvs.xMin, rectAtlasUvs.yMin);
                            GL.Vertex(posLightInScreen - sizeQuadCur * light.pivot.x - sizeQuadCurUp * light.pivot.y);
                            GL.TexCoord2(rectAtlasUvs.xMin, rectAtlasUvs.yMax);
                            GL.Vertex(posLightInScreen - sizeQuadCur * light.pivot.x + sizeQuadCurUp * (1f - light.pivot.y));
                            GL.TexCoord2(rectAtlasUvs.xMax, rectAtlasUvs.yMax);
                            GL.Vertex(posLightInScreen + sizeQuadCur * (1f - light.pivot.x) + sizeQuadCurUp * (1f - light.pivot.y));
                            GL.TexCoord2(rectAtlasUvs.xMax, rectAtlasUvs.yMin);
                            GL.Vertex(posLightInScreen + sizeQuadCur * (1f - light.pivot.x) - sizeQuadCurUp * light.pivot.y);
                            GL.End();
                            break;
                        }
                    }
                }
            } else {
                /* Fallback */
                Single scaledRadius = lightSource.radius * yScale;
                // A square of half-size radius times yScale centered on the light; a radius of 50
                // at 0.703 gives about 35 pixels each way.
                Vector2 scaledSize = new Vector2(scaledRadius, scaledRadius);
                Rect rectLight = new Rect(posLightInScreen - scaledSize, scaledSize * 2f);
                // Resets alpha to 1, since earlier lights may have left a lower alpha on this
                // material.
                m_matLightSource.color = this.matLight.color.WithAlpha(1f);
                Graphics.DrawTexture(rectLight, this.lightTexture, this.matLight, 0);
            }
        }
        // Restores the matrix and unbinds the target, so later rendering goes back to the screen.
        GL.PopMatrix();
        GL.Flush();
        RenderTexture.active = null;

        Single darknessTarget = 1f;
        if (Waa.instance != null && Waa.instance.waa != null) {
            // Darkness defaults to 1 when no Waa data is present.
            darknessTarget = Waa.instance.waa.GetFloat("darkness", 1f, false);
        }
        // Exact comparison; any change, however small, triggers a mesh rebuild with the new alpha.
        if (this.m_gDarknessCur != darknessTarget) {
            this.m_gDarknessCur = darknessTarget;
            this.UpdateGeometry();
        }
    }

    protected override void OnPopulateMesh(VertexHelper vh) {
        vh.Clear();

        if(!m_fActive) {
            return; 
        }

        Vector2 vecMin = new Vector2(0, 0);
        Vector2 vecMax = new Vector2(1f, 1f);

        // Subtracting the pivot and then multiplying by the rect size gives local corners; a pivot
        // of 0.5 and width 800 spans -400 to 400.
        vecMin.x -= this.rectTransform.pivot.x;
        vecMin.y -= this.rectTransform.pivot.y;
        vecMax.x -= this.rectTransform.pivot.x;
        vecMax.y -= this.rectTransform.pivot.y;

        vecMin.x *= this.rectTransform.rect.width;
        vecMin.y *= this.rectTransform.rect.height;
        vecMax.x *= this.rectTransform.rect.width;
        vecMax.y *= this.rectTransform.rect.height;

        /* Apply darkness if specified */
        Color color = this.color;
        // For example, a default alpha of 0.8 with darkness 0.5 yields 0.4.
        color.a = this.m_gAlphaDefault * this.m_gDarknessCur;

        /* Create four corners */
        vh.AddVert(vecMin, color, Vector2.zero);
        // UVs run 0..1 across the quad, so the whole render texture stretches over the rect.
        vh.AddVert(new Vector2(vecMax.x, vecMin.y), color, Vector2.right);
        vh.AddVert(vecMax, color, Vector2.one);
        vh.AddVert(new Vector2(vecMin.x, vecMax.y), color, Vector2.up);
        // Two triangles, 0-1-2 and 0-2-3, share the diagonal from the bottom-left to the top-right
        // corner.
        vh.AddTriangle(0, 1, 2);
        vh.AddTriangle(0, 2, 3);
    }
}
