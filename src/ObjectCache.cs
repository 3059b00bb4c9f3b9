/*
 * Caches objects under string keys and evicts those not used for too many checkpoints. A lookup
 * hit or an add stamps the key with the current checkpoint number. Checkpoint removes keys whose
 * stamp lags by more than the keep count, then advances the number.
 */
using System.Collections.Generic;
using UnityEngine;

public class ObjectCache<T> where T : class
{
	public ObjectCache()
	{
		m_cCheckpointKeepObjects = WestOfLoathing.RESOURCE_CACHE_CHECKPOINT_COUNT;
	}

	// Returns true and outs an object from the cache, or returns false
	public bool FTryGetFromCache(string str, out T tOut)
	{
		if (!m_mpStrT.TryGetValue(str, out tOut))
			return false;

		TagInCache(str);
		return true;
	}

	public void AddToCache(string str, T tIn)
	{
		m_mpStrT[str] = tIn;
		TagInCache(str);
	}

	protected void TagInCache(string str)
	{
		m_mpStrCheckpointLastUsed[str] = m_nCheckpointCur;
	}

	public void Checkpoint()
	{
		// First clear out old objects
		List<string> llLeaveBehind = null;
		foreach (KeyValuePair<string, int> kvp in m_mpStrCheckpointLastUsed)
		{
			// With a keep count of 10, a key last used at checkpoint 3 survives at 13 (13-3=10)
			// and is removed at 14 (14-3=11).
			if (m_nCheckpointCur - kvp.Value > m_cCheckpointKeepObjects)
			{
				if (llLeaveBehind == null)
					llLeaveBehind = new List<string>();

				llLeaveBehind.Add(kvp.Key);
			}
		}

		if (llLeaveBehind != null)
		{
			foreach (string strKey in llLeaveBehind)
			{
				m_mpStrT.Remove(strKey);
				m_mpStrCheckpointLastUsed.Remove(strKey);
			}
		}

		++m_nCheckpointCur;
	}

	public void LogToFile(string strFile)
	{
	}

	public void Clear()
	{
		m_mpStrT.Clear();
		m_mpStrCheckpointLastUsed.Clear();
	}

	private int m_nCheckpointCur = 0;
	private Dictionary<string, T> m_mpStrT = new Dictionary<string, T>();
	private Dictionary<string, int> m_mpStrCheckpointLastUsed = new Dictionary<string, int>();
	private int m_cCheckpointKeepObjects = 10;
}
