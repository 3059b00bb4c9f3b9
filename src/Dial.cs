/*
 * Holds an integer and shows it on a Text label. ChangeValue lets onValueChange compute the next
 * value and text, or else adds the step and prints the number. Start and SetIndex refresh the
 * label with a zero step.
 */
using UnityEngine;
using UnityEngine.UI;

// Dials are numbers that can be incremented with buttons
public class Dial : MonoBehaviour
{
    public delegate void del_valueCallback(int current, int delta, out int next, out string text);

    public Text label;
    public del_valueCallback onValueChange;

    int m_indexCur = 0;

    public int value { get { return m_indexCur; } }

    void Start()
    {
        ChangeValue(0);
    }

    public void SetIndex(int n)
    {
        m_indexCur = n;
        ChangeValue(0);
    }

    public void ChangeValue(int dN)
    {
        if(onValueChange != null)
        {
            string text = this.label.text;
            // The callback gets the old index by value and must assign both outs, so it alone
            // decides the new index and label.
            onValueChange.Invoke(this.m_indexCur, dN, out m_indexCur, out text);
            this.label.text = text;
        }
        else
        {
            this.m_indexCur += dN;
            this.label.text = m_indexCur.ToString();
        }
    }
}
