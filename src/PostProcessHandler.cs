/*
 * Keeps the effect instances under this object in step with a static list of effect keys. On each
 * OnPreRender it destroys instances whose key is gone and instantiates "prefabs/" plus the key as
 * a child for each new key. It enables the PostProcessShim on the same object only while any
 * effect is registered. Keys are added and cleared statically, so every handler follows the same
 * list.
 */
using System.Collections.Generic;
using UnityEngine;

public class PostProcessHandler : MonoBehaviour
{
    private PostProcessShim m_pps;
    /// <summary>
    /// One instantiated effect per key.
    /// </summary>
    private Dictionary<string, PostProcessEffect> m_mpKeyPpe = new Dictionary<string, PostProcessEffect>();

    private static List<string> s_aryStrEffect = new List<string>();


    public static void ClearEffects()
    {
        s_aryStrEffect.Clear();
    }

    public static void AddEffect(string strKey)
    {
        s_aryStrEffect.Add(strKey);
    }

    void Awake()
    {
        m_pps = GetComponent<PostProcessShim>();
        if (m_pps == null)
            m_pps = gameObject.AddComponent<PostProcessShim>();
    }

    void OnPreRender()
    {
        // Keys are collected first because the dictionary cannot change while it is being
        // enumerated.
        List<string> aryStrRemove = new List<string>();
        foreach (string strKey in m_mpKeyPpe.Keys)
        {
            if (!s_aryStrEffect.Contains(strKey))
                aryStrRemove.Add(strKey);
        }
        foreach (string strKey in aryStrRemove)
        {
            PostProcessEffect ppe = m_mpKeyPpe[strKey];
            m_mpKeyPpe.Remove(strKey);
            Destroy(ppe.gameObject);
        }

        foreach (string strKey in s_aryStrEffect)
        {
            // A key listed twice still yields one instance.
            if (!m_mpKeyPpe.ContainsKey(strKey))
            {
                PostProcessEffect prefab = PrefabLoader.Load<PostProcessEffect>("prefabs/" +  strKey);
                // A prefab that fails to load is skipped and tried again on the next render.
                if (prefab == null)
                    continue;
                PostProcessEffect ppe = Instantiate(prefab);
                ppe.transform.SetParent(transform, false);
                m_mpKeyPpe[strKey] = ppe;
            }
        }
        m_pps.enabled = PostProcessEffect.hasEffects;
    }
}
