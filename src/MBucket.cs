/*
 * Holds a named list of strings loaded from a JSON array and hands them out by index, at random,
 * or in a non-repeating shuffled order. StrUnique keeps a shuffled index permutation and a
 * countdown that persist between calls.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;
using Newtonsoft.Json;

public class MBucket : MData {
	public List<string>	lines = new List<string>();


	public MBucket(string i, JSONObject js)
		: base(MData.Category.BUCKET, i) {
		// Input that is not an array leaves the list empty, and every draw then returns the empty
		// marker text.
		if (js.IsArray) {
			foreach (JSONObject jsonObject in js.list) {
				if (jsonObject.IsString) {
					lines.Add(jsonObject.str);
				}
				else if (jsonObject.IsNumber) {
					// Numbers are rounded to whole numbers, so 2.6 is stored as "3".
					lines.Add(Mathf.RoundToInt(jsonObject.n).ToString());
				}
				else if (jsonObject.IsBool) {
					lines.Add(jsonObject.b.ToString());
				}
				else {
					lines.Add(jsonObject.ToString());
				}
			}
		}
	}


	public string	StrRandom() {
		if (lines.Count < 1) {
			return	"[BUCKET " + id + " IS EMPTY]";
		}
		
		return	lines[Random.Range(0, lines.Count)];
	}

	public string	StrIndex(int iStr) {
		if (iStr < 0 || lines.Count <= iStr) {
			return	"[BUCKET " + id + " index out of range: " + iStr + "]";
		}

		return	lines[iStr];
	}

	/// <summary>
	/// Indices are drawn from the end of the active region toward slot 0, so the most recent draws
	/// sit at the front. When the region runs out, the first quarter is swapped to the back and
	/// left out of the next shuffle, which stops recent entries from repeating right away. With 8
	/// lines, the last 2 drawn move to slots 6 and 7, and only 6 indices are drawn in the next
	/// cycle. The first call also runs this step, so a quarter of the lines is held back from the
	/// start.
	/// </summary>
	public string	StrUnique() {
		if (lines.Count < 1) {
			return	"[BUCKET " + id + " IS EMPTY]";
		}

		if (m_aNUnique == null) {
			m_aNUnique = new int[lines.Count];
			for (int i = 0 ; i < m_aNUnique.Length ; ++i) {
				m_aNUnique[i] = i;
			}

			Shuffle(m_aNUnique, m_aNUnique.Length);

			m_cNUnique = 0;
		}

		if (m_cNUnique < 1) {
			int		cNReserve = lines.Count / 4;
			for (int i = 0 ; i < cNReserve ; ++i) {
				int	nSwap = m_aNUnique[i];
				m_aNUnique[i] = m_aNUnique[m_aNUnique.Length-1-i];
				m_aNUnique[m_aNUnique.Length-1-i] = nSwap;
			}

			m_cNUnique = m_aNUnique.Length - cNReserve;
			Shuffle(m_aNUnique, m_cNUnique);
		}

		--m_cNUnique;
		int	iStr = m_aNUnique[m_cNUnique];
		return	StrIndex(iStr);
	}

	private void	Shuffle(int[] aN, int cN) {
		// Swaps each of the first cN slots with a random slot in [0, cN); Random.Range with int
		// bounds never returns cN.
		for (int i = 0 ; i < cN ; ++i) {
			int	n = Random.Range(0, cN);
			int	nSwap = aN[i];
			aN[i] = aN[n];
			aN[n] = nSwap;
		}
	}

	private int[]	m_aNUnique;
	private int		m_cNUnique;
}
