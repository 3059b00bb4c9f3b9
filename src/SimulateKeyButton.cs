/*
 * Makes a click on the Button on the same object act like pressing hotkey, by passing it to
 * WestOfLoathing.instance.HandleKey.
 */
using UnityEngine;
using UnityEngine.UI;

public class SimulateKeyButton : MonoBehaviour
{
    public Key hotkey = Key.None;

    private void Start()
    {
        var btn = GetComponent<Button>();
        btn.onClick.AddListener(OnButtonClick);
    }

    private void OnButtonClick()
    {
        WestOfLoathing.instance.HandleKey(hotkey, false);
    }
}
