using UnityEngine;

/// <summary>
/// Add this component to a UI button where you want to play sounds when it's pressed.
/// All you have to do is bind the UnityEvent onClick to the UISoundTrigger.PlayUISound method.
/// </summary>
public class UISoundTrigger : MonoBehaviour {
    public UISound sound;

    public void PlayUISound() {
        // Bind this to the button's onClick; it plays the assigned sound each press.
        SoundPlayer.instance.PlayUISound(this.sound);
    }
}
