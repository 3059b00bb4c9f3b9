// Stand-in for UnityEngine.Ray: an origin and a unit direction.
namespace UnityEngine
{
    public struct Ray
    {
        Vector3 m_origin, m_direction;
        public Ray(Vector3 origin, Vector3 direction) { m_origin = origin; m_direction = direction.normalized; }
        public Vector3 direction => m_direction;
        public Vector3 GetPoint(float distance) => m_origin + m_direction * distance;
    }
}
