/*
 * Spins root (its own transform if unset) about local z while rotating is true, at speed degrees
 * per unit of the Dialog clock; for example, a speed of 90 and a 0.5 step add 45 degrees.
 */
using UnityEngine;

public class Rotator : MonoBehaviour
{
    public Transform root = null;
    public float speed = 90.0f;

    public bool initiallyRotating;
    public bool rotating { get; set; }

    private void Awake()
    {
        if (root == null)
        {
            root = transform;
        }
        rotating = initiallyRotating;
    }

    private void Update()
    {
        if (root == null || !rotating)
        {
            return;
        }

        var dt = (float)ClockState.Dt(ClockState.Clock.Dialog) * speed;
        var ea = root.localEulerAngles;
        ea.z += dt;
        root.localEulerAngles = ea;
    }
}
