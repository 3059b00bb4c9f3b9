/*
 * Holds one line of text and shows addFirst or addNotFirst depending on whether the line comes
 * first.
 */
using UnityEngine;
using UnityEngine.UI;

public class OptionSay : MonoBehaviour
{
    public Text text;

    public GameObject addFirst;

    public GameObject addNotFirst;

    public bool isFirst
    {
        set
        {
            // Each object is checked for null separately, so either one can be left unassigned.
            if (this.addFirst != null)
            {
                this.addFirst.SetActive(value);
            }
            if (this.addNotFirst != null)
            {
                this.addNotFirst.SetActive(!value);
            }
        }
    }
}
