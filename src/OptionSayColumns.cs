/*
 * Splits one line of text into two columns at the first '/' and toggles addFirst or addNotFirst
 * depending on whether the line comes first.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class OptionSayColumns : MonoBehaviour
{
    public Text textLeft;

    public Text textRight;

    public GameObject addFirst;

    public GameObject addNotFirst;

    public bool isFirst
    {
        set
        {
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

    public void SetText(string strText)
    {
        string left;
        string right;
        // Null or empty input clears both columns.
        if (string.IsNullOrEmpty(strText))
        {
            left = null;
            right = null;
        }
        else
        {
            // Only the first '/' splits the text. "Buy/10" gives "Buy" and "10", "a/b/c" gives "a"
            // and "b/c", and text with no slash fills the left column and leaves the right one
            // null.
            int slash = strText.IndexOf('/');
            left = ((slash < 0) ? strText : strText.Substring(0, slash));
            right = ((slash < 0) ? null : strText.Substring(slash + 1));
        }
        if (this.textLeft != null)
        {
            this.textLeft.text = left;
        }
        if (this.textRight != null)
        {
            this.textRight.text = right;
        }
    }
}
