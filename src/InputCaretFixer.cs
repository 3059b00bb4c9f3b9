/*
 * The first time the object is selected, it moves the input field's caret child by offset, only
 * once.
 */
using UnityEngine ;
using UnityEngine.EventSystems;

public class InputCaretFixer : MonoBehaviour, ISelectHandler
    {
    public Vector2 offset ;

    private bool   m_fAlreadyFixed ;
    
public void
OnSelect(BaseEventData eventData)
    {
    if ( m_fAlreadyFixed )
        return ;

    // Looks for a direct child named after this object plus " Input Caret". If there is none, the
    // next selection tries again.
    var trans = transform.Find(gameObject.name + " Input Caret") as RectTransform ;
    if ( trans == null )
        return ;

    m_fAlreadyFixed = true ;

    trans.Translate(offset);
    }
}
