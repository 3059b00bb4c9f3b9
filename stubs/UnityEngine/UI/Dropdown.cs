// Stand-in for UnityEngine.UI.Dropdown: options and value (onValueChanged on change); Show builds a plain open list (a Canvas with a toggle per option) and a blocker, Hide removes them.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Dropdown : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable] public class OptionData
        {
            public string text;
            public OptionData(string text) { this.text = text; }
        }
        [Serializable] public class DropdownEvent : UnityEvent<int> { }

        [SerializeField] int m_Value;
        public List<OptionData> options = new List<OptionData>();
        public DropdownEvent onValueChanged = new DropdownEvent();
        [NonSerialized] GameObject m_Dropdown, m_Blocker;

        public int value
        {
            get { return m_Value; }
            set
            {
                if (value == m_Value || options.Count == 0) return;
                m_Value = Mathf.Clamp(value, 0, options.Count - 1);
                onValueChanged.Invoke(m_Value);
            }
        }

        public void AddOptions(List<string> options) { foreach (var s in options) this.options.Add(new OptionData(s)); }
        public void ClearOptions() { options.Clear(); m_Value = 0; }

        public virtual void OnPointerClick(PointerEventData eventData) { Show(); }
        public virtual void OnSubmit(BaseEventData eventData) { Show(); }

        static GameObject NewChild(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go;
        }

        // The list is a child "Dropdown List" with its own Canvas and CanvasGroup; under its
        // "Content" the first child is the inactive item template, then one item per option, top down,
        // each as high as the step between them.
        public void Show()
        {
            if (!IsActive() || !IsInteractable() || m_Dropdown != null) return;
            var canvas = GetComponentInParent<Canvas>();
            if (canvas == null) return;
            m_Dropdown = NewChild("Dropdown List", transform);
            m_Dropdown.AddComponent<Canvas>();
            m_Dropdown.AddComponent<CanvasGroup>();
            var content = NewChild("Content", m_Dropdown.transform).transform;
            var template = NewChild("Item", content);
            template.AddComponent<Toggle>();
            template.SetActive(false);
            for (int i = 0; i < options.Count; i++)
            {
                var item = NewChild("Item " + i + ": " + options[i].text, content);
                item.transform.localPosition = new Vector3(0f, -20f * i, 0f);
                ((RectTransform)item.transform).sizeDelta = new Vector2(100f, 20f);
                item.AddComponent<Text>().text = options[i].text;
                var toggle = item.AddComponent<Toggle>();
                toggle.isOn = i == m_Value;
                toggle.onValueChanged.AddListener(f => OnSelectItem(toggle));
            }
            m_Blocker = CreateBlocker(canvas.rootCanvas);
        }

        // A full-screen button under the root canvas that closes the list when clicked.
        protected virtual GameObject CreateBlocker(Canvas rootCanvas)
        {
            var blocker = NewChild("Blocker", rootCanvas.transform);
            blocker.AddComponent<Canvas>();
            blocker.AddComponent<Image>();
            blocker.AddComponent<Button>().onClick.AddListener(Hide);
            return blocker;
        }

        void OnSelectItem(Toggle toggle)
        {
            if (!toggle.isOn) toggle.isOn = true;
            value = toggle.transform.GetSiblingIndex() - 1;
            Hide();
        }

        // The list fades out at once (alpha 0) and is destroyed.
        public void Hide()
        {
            if (m_Dropdown != null)
            {
                m_Dropdown.GetComponent<CanvasGroup>().alpha = 0f;
                Destroy(m_Dropdown);
            }
            if (m_Blocker != null) Destroy(m_Blocker);
            m_Dropdown = m_Blocker = null;
        }
    }
}
