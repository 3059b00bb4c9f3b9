/*
 * Has no behaviour of its own. It only makes Unity add a CanvasGroup to its object.
 */
using UnityEngine ;

[RequireComponent(typeof(CanvasGroup))]
public class HideUI : MonoBehaviour
    {
    }
