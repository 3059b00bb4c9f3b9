// Stand-in for UnityEngine.Rigidbody and the trigger part of the physics step: a body's collider that comes to overlap a trigger sends OnTriggerEnter to both sides (Unity needs a Rigidbody on one of them).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Rigidbody : Component
    {
        static HashSet<(Collider, Collider)> s_Touching = new HashSet<(Collider, Collider)>();

        // Each frame before Update: the (body collider, trigger) pairs that overlap now and did not the frame before.
        internal static void Step()
        {
            var live = new List<Collider>(Collider.Live());
            var now = new HashSet<(Collider, Collider)>();
            foreach (var body in live)
            {
                if (body.isTrigger || body.GetComponentInParent<Rigidbody>() == null) continue;
                foreach (var trigger in live)
                {
                    if (!trigger.isTrigger || !body.bounds.Intersects(trigger.bounds)) continue;
                    now.Add((body, trigger));
                    if (s_Touching.Contains((body, trigger))) continue;
                    Send(body.GetComponentInParent<Rigidbody>().gameObject, trigger);
                    Send(trigger.gameObject, body);
                }
            }
            s_Touching = now;
        }

        static void Send(GameObject go, Collider other)
        {
            foreach (var c in go.GetComponents<Component>())
                if (c is Behaviour b && b.m_Live) Engine.Send(b, "OnTriggerEnter", other);
        }
    }
}
