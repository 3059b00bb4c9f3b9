/*
 * Requires an Image, and on Awake destroys the game object that holds fadeGroup.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Image))]
public class ReloadingSpinner : MonoBehaviour
{
    public CanvasGroup fadeGroup;
    public Text statusText;
    public float spinSpeed = 1f;
    public float fadeRate = 4f;

    void Awake()
    {
        Destroy(fadeGroup.gameObject);
    }
}
