/*
 * Unity component holding poll layout references and offsets; it deactivates its own GameObject
 * during Awake.
 */
using UnityEngine;
using UnityEngine.UI;

public class OptionsPoll : MonoBehaviour {
    public GameObject visibleRoot;
    public OptionsPollLine lineTemplate;

    public float minX;
    public float offsetFromButtons;

    public static OptionsPoll instance { get; private set; }

    /// <summary>
    /// Hides the whole object, regardless of its state in the scene.
    /// </summary>
    void Awake() {
        gameObject.SetActive(false);
    }
}
