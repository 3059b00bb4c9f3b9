/*
 * Holds a named group of elements read from a JSON "elements" object, with each element tagged
 * with the group's id. Lookups find an element by exact id or, in the cold-storage group, take the
 * first element in list order whose id starts with a prefix and whose condition passes.
 */
using System;
using System.Collections.Generic;

public class MWaa : MData {
	public class MElement : MData {
		public int version { get; private set; }
		public string waaid { get; private set; }
		public MElement(string i, Dictionary<string,string> d, string strWaaid) : base(Category.WAA_ELEMENT, i, d) {
			removeZeroes = false;
			waaid = strWaaid;
		}
		public MElement Clone() {
			return new MElement(id, data.Clone(), waaid);
		}
		/// <summary>
		/// version counts Touch calls; a clone starts again at 0.
		/// </summary>
		public void Touch() {
			++version;
		}
	}

	public List<MElement>	elements = new List<MElement>();

	public MWaa(string i, JSONObject js) : base(Category.WAA, i, js.ToDictionary()) {
		JSONObject jsonElements = js.GetField("elements");

		if ((jsonElements != null) && (jsonElements.keys != null)) {
			foreach (string strId in jsonElements.keys) {
				JSONObject j = jsonElements[strId];
				elements.Add(new MElement(strId, j.ToDictionary(), i));
			}
		}
	}

	private MWaa(string id, Dictionary<string,string> d) : base(Category.WAA, id, d) {
	}

	public MWaa Clone() {
		// The private constructor skips JSON parsing, so Clone fills the elements itself from each
		// element's Clone.
		MWaa nuWaa = new MWaa(this.id, this.data.Clone());
		foreach (MElement el in this.elements) {
			nuWaa.elements.Add(el.Clone());
		}
		return nuWaa;
	}

	public MElement ElementForId(string strId) {
		return elements.Find(e => e.id == strId);
	}

	private MElement ElementConditionedInStartingWithId(string strId) {
		foreach (MElement el in elements) {
			if (el.id.StartsWith(strId)) {
				string strCondition = el.GetString("condition", null, false);
				// An element with no condition matches; otherwise MExpression.Evaluate must return
				// nonzero.
				if (string.IsNullOrEmpty(strCondition)) {
					return el;
				}
				if (MExpression.Evaluate(strCondition) != 0) {
					return el;
				}
			}
		}
		return null;
	}

	public static MElement ElementFromColdStorage(string strId) {
		MWaa waa = ModelManager.GetWaa("aaa_coldstorage");
		if (waa == null) {
			return null;
		}
		return waa.ElementConditionedInStartingWithId(strId);
	}

}
