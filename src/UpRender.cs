using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

/// <summary>
/// Renders the world camera into m_rtWorld, post-processes that into m_rt, draws the UI camera over
/// m_rt, and shows m_rt through cameraImage. Both cameras are disabled and rendered only from
/// OnPreRender, in that order.
/// </summary>
public class UpRender : MonoBehaviour
{
    /*====================================================================================================================*/
    // PUBLIC MEMBER VARIABLES

    public int forceWidth = 1920;
    public int forceHeight = 1080;

    public Camera uiCamera;
    public bool useMips;
    public bool autoGenerateMips;
    [Range(0, 3)]
    public int antiAliasingLevel;
    public RawImage cameraImage;

    /*====================================================================================================================*/
    // PUBLIC PROPERTIES

    public static UpRender instance { get; private set; }

    /*====================================================================================================================*/
    // PUBLIC STATIC FUNCTIONS

    // Convert a position from one viewport coordinates to another.
    public static Vector2 PosConvertPointer(Vector2 posIn)
    {
        // Without an instance, positions pass through unchanged, as if the render size equalled
        // the screen size.
        if (!instance) { return posIn; }
        Vector2 posRender;
        // With a 1920x1080 render and a 1280x720 screen, (640, 360) maps to (960, 540).
        posRender.x = instance.m_wRender * posIn.x / Screen.width;
        posRender.y = instance.m_hRender * posIn.y / Screen.height;
        return posRender;
    }

    // Convert a screen delta from one viewport coordinates to another.
    public static Vector2 DposConvertVector(Vector2 dPosIn)
    {
        if (!instance) { return dPosIn; }
        Vector2 dPosRender;
        dPosRender.x = instance.m_wRender * dPosIn.x / Screen.width;
        dPosRender.y = instance.m_hRender * dPosIn.y / Screen.height;
        return dPosRender;
    }

    /// <summary>
    /// This is the inverse of PosConvertPointer: it maps render coordinates back to screen pixels.
    /// </summary>
    public static Vector2 PosRenderToScreen(Vector2 posIn)
    {
        if (!instance) { return posIn;  }
        Vector2 posRender;
        posRender.x = Screen.width * posIn.x / instance.m_wRender;
        posRender.y = Screen.height * posIn.y / instance.m_hRender;
        return posRender;
    }

    // There is no need to explicitly call this.
    // Anything that needs to create a canvas will automatically call it.
    public static void SetupCanvas(Canvas canvas)
    {
        if (!instance) { return; }
        canvas.worldCamera = instance.uiCamera;
        // This must stay within uiCamera's clip range set in UpdateTexture (near -1, far 1), or
        // canvases are clipped away.
        canvas.planeDistance = 1f;
    }

    public static Camera mainCamera
    {
        get
        {
            if (!instance) { return Camera.main; }
            // Camera.main is fetched once and reused until the cached camera is destroyed.
            if (!instance.m_camMain) { instance.m_camMain = Camera.main; }
            return instance.m_camMain;
        }
    }

    public static Camera worldCamera
    {
        get
        {
            // LateUpdate compares this value frame to frame, so a new camera here is retargeted to
            // the world texture.
            if (!Waa.instance) { return null; }
            return Waa.instance.worldCamera;
        }
    }

    public static Camera camUI
    {
        get
        {
            // This needs an instance, and unlike the helpers above it has no fallback.
            return instance.uiCamera;
        }
    }

    public static int renderWidth { get { return instance.m_wRender; } }
    public static int renderHeight { get { return instance.m_hRender; } }

    /*====================================================================================================================*/
    // PRIVATE MEMBER VARIABLES

    private RenderTexture m_rt;
    private RenderTexture m_rtWorld;
    private bool m_fRenderWorldOnce;

    private Camera m_camWorldPrev;

    private Camera m_camMain;

    private int m_wScreenLast;
    private int m_hScreenLast;
    private int m_wRender;
    private int m_hRender;

    /*====================================================================================================================*/
    // PRIVATE MEMBER FUNCTIONS

    void Awake()
    {
        instance = this;
        // The textures and render size are built here so they exist before the first LateUpdate or
        // OnPreRender.
        UpdateTexture();
    }

    void LateUpdate()
    {
        if (Screen.width != m_wScreenLast || Screen.height != m_hScreenLast)
        {
            UpdateTexture();
        }

        // Compared by reference, so a replaced world camera gets its target texture and culling
        // mask set again.
        Camera camWorldNew = worldCamera;
        if (camWorldNew != m_camWorldPrev)
        {
            m_camWorldPrev = camWorldNew;
            UpdateCamera();
        }

        EventSystem currEventSystem = EventSystem.current;
        if (currEventSystem != null)
        {
            int curr = currEventSystem.pixelDragThreshold;
            // Reapplied every frame, so whichever EventSystem becomes current also gets this
            // threshold.
            int desired = 100;
            if (curr != desired)
            {
                currEventSystem.pixelDragThreshold = desired;

                LogInfo("uprender: Changing drag threshold from " + curr + " to " + desired);
            }
        }
    }

    private void UpdateTexture()
    {
        // Set the render's width/height according to the forced width/height.
        m_wRender = forceWidth;
        m_hRender = forceHeight;

        m_wScreenLast = Screen.width;
        m_hScreenLast = Screen.height;

        RenderTextureFormat rtFormat;

        float wScreenF = m_wScreenLast;
        float hScreenF = m_hScreenLast;

        // Check if the screen is sufficiently tall such that a forced-height render would introduce a downscaling.
        if (hScreenF < forceHeight)
        {
            // Scale the render's width to maintain aspect ratio.
            m_wRender = (int)(wScreenF * forceHeight / hScreenF);
            // With a 1280x720 screen and forceHeight 1080, the width is 1280*1080/720 = 1920, so
            // the render is 1920x1080 and is scaled down to fit the screen.
            m_hRender = forceHeight;
        }
        else
        {
            // Use video mode width/height settings (render will be 1:1).
            m_wRender = (int)wScreenF;
            m_hRender = (int)hScreenF;
        }

        // Check if the render size exceeds texture limits.
        if (m_wRender > SystemInfo.maxTextureSize || m_hRender > SystemInfo.maxTextureSize)
        {
            LogWarning("uprender: desired supersampling size of " + m_wRender + "x" + m_hRender + " exceeds max texture size!");

            // Determine width/height if clipping to more width/height.
            int wClipped = (m_wRender * SystemInfo.maxTextureSize) / m_hRender;
            int hClipped = (m_hRender * SystemInfo.maxTextureSize) / m_wRender;

            // Check if clipping to more width is allowed.
            if (wClipped <= SystemInfo.maxTextureSize)
            {
                m_wRender = wClipped;
                m_hRender = SystemInfo.maxTextureSize;
            }
                // Check if clipping to more height is allowed.
            else if (hClipped <= SystemInfo.maxTextureSize)
            {
                // With an 8000x4000 render and a 4096 limit, wClipped is 8192 (too wide) and
                // hClipped is 2048, giving 4096x2048.
                m_wRender = SystemInfo.maxTextureSize;
                m_hRender = hClipped;
            }
                // Otherwise, clip to the typical dimensions.
            else
            {
                m_wRender = SystemInfo.maxTextureSize;
                m_hRender = SystemInfo.maxTextureSize;
            }
        }

        LogInfo("uprender: forcing size " + m_wRender + "x" + m_hRender + " (screen is " + Screen.width + "x" + Screen.height + ")");

        // Release/recreat render textures.
        cameraImage.texture = null;

        // Order is preference: the first supported format wins.
        RenderTextureFormat[] formats = new[]
        {
            RenderTextureFormat.ARGB32,
            RenderTextureFormat.BGRA32,
            RenderTextureFormat.RGB565,
            RenderTextureFormat.ARGB4444,
            RenderTextureFormat.Default,
        };

        // This is used if the platform reports none of the listed formats as supported.
        rtFormat = RenderTextureFormat.Default; // default format

        foreach (var x in formats) // go through list. choose first format supported.
        {
            if (SystemInfo.SupportsRenderTextureFormat(x))
            {
                rtFormat = x;
                break;
            }
        }

        LogInfo("uprender: format will be [" + rtFormat + "], " + (useMips ? autoGenerateMips ? "auto-generated mips" : "manually-generated mips" : "no mips") + ", AA level " + antiAliasingLevel);

        // Approach taken from http://answers.unity3d.com/questions/780764/rendertexture-too-small-after-changing-screen-reso.html.
        for (int rts = 0; rts < 2; rts++)
        {
            // Index 0 is the output texture and index 1 is the world texture; both share size,
            // format, mip and AA settings.
            RenderTexture rt = (rts == 0 ? m_rt : m_rtWorld);

            // Destroy/discard the current texture before creating its replacement.
            if (rt != null)
            {
                rt.Release();
                Destroy(rt);
                rt = null;
            }

            // Create the render texture with the desired width/height.
            rt = new RenderTexture(m_wRender, m_hRender, 24, rtFormat);
            if (rt == null)
            {
                LogError("uprender: render texture " + rts + " wasn't allocated!");
            }
            rt.name = (rts == 0 ? "uprender - " : "uprender (world) - ") + m_wRender + "x" + m_hRender;
            rt.useMipMap = useMips;
            // Without auto-generation, OnPreRender generates mips after the UI has been drawn.
            rt.autoGenerateMips = useMips && autoGenerateMips;
            // Level 0..3 gives 1, 2, 4 or 8 samples, matching the Range attribute.
            rt.antiAliasing = 1 << antiAliasingLevel;
            if (!rt.Create())
            {
                LogError("uprender: render texture " + rts + " wasn't created!");
            }

            // Save off the new texture (or check if it's already the new texture).
            if (rts == 0)
            {
                m_rt = rt;
            }
            else
            {
                m_rtWorld = rt;
            }
        }

        // Update objects that use the render texture.
        cameraImage.texture = m_rt;

        // Activate the camera object that makes use of the texture.
        cameraImage.gameObject.SetActive(true);

        // Fix the UI camera object so that it only draws colors, we're rendering in a custom resolution, and (0, 0) is on the lower left.
        UpdateCamera();

        if (uiCamera != null)
        {
            LogInfo("uprender: updating UI camera [" + uiCamera.gameObject.name + "]");

            uiCamera.enabled = false; // prevent Update() from performing declared rendering operations
            uiCamera.targetTexture = m_rt;
            // A half-height orthographic size makes one world unit one render pixel.
            uiCamera.orthographicSize = m_hRender / 2; // yes, override this member
            // Centring the camera at half the render size puts (0, 0) at the lower left.
            uiCamera.transform.position = new Vector3(m_wRender / 2, m_hRender / 2, -1);
            uiCamera.nearClipPlane = -1;
            uiCamera.farClipPlane = 1;
            // Only depth is cleared, so the UI draws over the post-processed world already in
            // m_rt.
            uiCamera.clearFlags = CameraClearFlags.Depth;
        }
    }

    void UpdateCamera()
    {
        Camera currWorldCamera = worldCamera;
        if (currWorldCamera == null) { return; }

        LogInfo("uprender: updating camera [" + currWorldCamera.gameObject.name + "]");

        // Once disabled, this camera draws only through the explicit Render() in OnPreRender.
        currWorldCamera.enabled = false; // prevent Update() from performing declared rendering operations
        currWorldCamera.targetTexture = m_rtWorld;

        // Enable a flag so that we render it at least once. This takes care of Unity's random refusal to honor Render()
        // calls when it is time to do so - it's easier to clear a flag when we determine we can render than to force all
        // of the possible systems to always render every frame.
        m_fRenderWorldOnce = true;

        // Exclude the UI layer in culling mask - we'll draw it in another pass.
        int cullingMask = currWorldCamera.cullingMask;
        int layerUI       = LayerMask.NameToLayer("UI");
        int layerUpRender = LayerMask.NameToLayer("uprender");
        // The world pass skips these layers, which the UI camera draws over the post-processed
        // image instead.
        cullingMask &= ~(1 << layerUI | 1 << layerUpRender);
        currWorldCamera.cullingMask = cullingMask;
    }

    /// <summary>
    /// This runs before the camera this component sits on renders, so m_rt is complete before that
    /// camera draws.
    /// </summary>
    void OnPreRender()
    {
        // We need the target texture created by this point.
        if (m_rt != null && !m_rt.IsCreated()) { m_rt.Create(); }

        // Render the world.
        // We need to update the world doing any of the following:
        //  (a) the world render texture needs to be (re)created
        //  (b) we render it once regardless of clock - after that, only if unpaused
        var shouldRender = false;
        // A texture whose contents were lost reports not created, so it is recreated and the world
        // is drawn again.
        if (m_rtWorld != null && !m_rtWorld.IsCreated())
        {
            // A new world texture was created (e.g. unfreezing after sleep). That means we need to re-render the world.
            m_rtWorld.Create();
            shouldRender = true;
        }
        else if (m_fRenderWorldOnce)
        {
            m_fRenderWorldOnce = false;
            shouldRender = true;
        }
        else if (!ClockState.IsPaused(ClockState.Clock.World))
        {
            // While the world clock is paused, m_rtWorld keeps its last frame and is still
            // post-processed every frame.
            shouldRender = true;
        }

        if (shouldRender)
        {
            Camera currWorldCamera = worldCamera;
            if (currWorldCamera != null)
            {
                currWorldCamera.Render();
            }
        }

        // Run it through the choke point to influence the final image.
        PostProcessEffect.PostProcess(m_rtWorld, m_rt);

        // Render the UI directly to the target - it's already set for that.
        if (uiCamera != null) { uiCamera.Render(); }

        // If we're set to manually generate mipmaps, do so on the output target.
        if (m_rt != null && m_rt.useMipMap && !m_rt.autoGenerateMips)
        {
            // This runs after the UI pass so the mip chain includes the UI.
            m_rt.GenerateMips();
        }
    }

    /// <summary>
    /// These are no-ops, but the message strings are still built at every call site.
    /// </summary>
    private static void LogInfo(string str) {}
    private static void LogWarning(string str) {}
    private static void LogError(string str) {}
}
