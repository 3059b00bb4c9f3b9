// Stand-in for UnityEngine.Physics and RaycastHit: ray and sphere queries against the live colliders (triggers included, as Unity's default).
namespace UnityEngine
{
    public struct RaycastHit
    {
        public Collider collider;
        public float distance;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        /// <summary>The nearest collider on the layers in layerMask that the ray meets within maxDistance.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized, end = origin + dir * maxDistance;
            foreach (Collider c in Collider.Live())
                if ((layerMask & (1 << c.gameObject.layer)) != 0 && c.Segment(origin, end, out float t)
                    && (hitInfo.collider == null || t * maxDistance < hitInfo.distance))
                    hitInfo = new RaycastHit { collider = c, distance = t * maxDistance };
            return hitInfo.collider != null;
        }

        /// <summary>Whether any collider (outside the "Ignore Raycast" layer) touches the sphere.</summary>
        public static bool CheckSphere(Vector3 position, float radius)
        {
            foreach (Collider c in Collider.Live())
                if ((DefaultRaycastLayers & (1 << c.gameObject.layer)) != 0 && c.Distance(position) <= radius)
                    return true;
            return false;
        }
    }
}
