/*
 * Empty component that PostProcessHandler adds and switches on only while effects are registered.
 */
using UnityEngine;

public class PostProcessShim : MonoBehaviour
{
}
