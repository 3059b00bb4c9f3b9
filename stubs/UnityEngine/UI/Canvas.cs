// Stand-in for UnityEngine.Canvas, CanvasGroup, RenderMode and RectTransformUtility: settings holders; nothing is rendered.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    [RequireComponent(typeof(RectTransform))]
    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;
        public float planeDistance = 100f;
        public int sortingLayerID, sortingOrder, targetDisplay;

        Canvas parentCanvas => transform.parent != null ? transform.parent.GetComponentInParent<Canvas>() : null;
        public bool isRootCanvas => parentCanvas == null;
        public Canvas rootCanvas
        {
            get
            {
                var c = this;
                for (var p = c.parentCanvas; p != null; p = p.parentCanvas) c = p;
                return c;
            }
        }

        // There is no layout pass to force.
        public static void ForceUpdateCanvases() { }
    }

    public class CanvasGroup : Behaviour
    {
        /// <summary>
        /// Dims nothing here; in Unity it multiplies the alpha of every graphic under the group.
        /// </summary>
        public float alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            return cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);
        }
    }
}
