/*
 * Parses map descriptions from the model's text buckets and caches them until the model is
 * reloaded. MapFind returns a cached map by id or builds one from the bucket of that id. The
 * constructor reads background, travel, replacement and obstacle lines and treats every other key
 * as a node. StrBackground then resolves sprite names through the replacement rules.
 */
using System;
using System.Collections.Generic;
using UnityEngine;


public class MMap {
	private struct BackgroundReplacement {
		public string spriteOrig;
		public string expr;
		public string spriteReplace;
	}

	public struct Node {
		public string id;
		public int x;
		public int y;
		public string waaid;
		public string icon;
        public string text;
        public string region;
		public bool isMovable;

		/// <summary>
		/// Returned by NodeForLocation when no node matches; test its null id.
		/// </summary>
		public static Node Nil;
		static Node() {
			Nil.id = null;
			Nil.x = 0;
			Nil.y = 0;
			Nil.waaid = null;
			Nil.icon = null;
		    Nil.text = null;
            Nil.region = null;
			Nil.isMovable = false;
		}
	}
	
	public struct Obstacle {
		public int xMin;
		public int yMin;
		public int xMax;	
		public int yMax;
	}
	
	List<BackgroundReplacement> m_aryBgrep = new List<BackgroundReplacement>();
	
	static int s_loadCountLast = -1;
	static List<MMap> s_aryMap;
	/// <summary>
	/// The cache is tied to one ModelManager loadCount; a different count empties it before the
	/// search. Ids with no bucket are never cached, so each lookup of one asks ModelManager again.
	/// </summary>
	public static MMap MapFind (string strId) {
		if (s_loadCountLast != ModelManager.Instance.loadCount) {
			s_aryMap = null;		// new load, invalidate the cache
		} else if (s_aryMap != null) {
			for (int i = 0; i < s_aryMap.Count; i++) {
				var map = s_aryMap [i];
				if (map.id == strId) {
					return map;
				}
			}
		}

		var bucket = ModelManager.GetBucket(strId);
		if (bucket == null) {
			return null;
		}
		var mapNew = new MMap (bucket);
		if (s_aryMap == null) {
			s_aryMap = new List<MMap> ();
		}
		s_aryMap.Add (mapNew);
		s_loadCountLast = ModelManager.Instance.loadCount;
		return mapNew;
	}
	
	public string id { get; private set; }
	public string background { get; private set; }
	/// <summary>
	/// Sprites are numbered from 1, so background "forest" with iStr 0 gives "forest1". Every rule
	/// for that name whose expression is nonzero replaces it, with the last such rule winning;
	/// rules always match against the unreplaced name.
	/// </summary>
	public string StrBackground (int iStr) {
		var strBg = background + (1 + iStr);
		string strBgNew = null;
		for (int i = 0; i < m_aryBgrep.Count; i++) {
			var bgrep = m_aryBgrep [i];
			if (bgrep.spriteOrig != strBg) {
				continue;
			}
			if (MExpression.Evaluate (bgrep.expr) != 0) {
				strBgNew = bgrep.spriteReplace;
			}
		}
		return strBgNew == null ? strBg : strBgNew;
	}
	public List<Node> nodes { get; private set; }
	public bool isScrolling { get; private set; }
	public int width { get; private set; }
	public int height { get; private set; }
	
	public string waaidTravel { get; private set; }
	
	public List<Obstacle> obstacles { get; private set; }
	
	MMap(MBucket bucket) {
		id = bucket.id;
		nodes = new List<Node> ();
		obstacles = new List<Obstacle> ();

		for (int i = 0; i < bucket.lines.Count; i++) {
			var line = bucket.lines[i];
			
			var iColon = line.IndexOf(':');
			// A line needs a key before its colon; others are skipped.
			if (iColon <= 0) {
				continue;
			}
			
			var strKey = line.Substring(0, iColon);
			var strArgs = MCommand.SplitArgs(line.Substring(iColon + 1));
				
			if (strKey == "background") {
				background = strArgs[0].Trim();
				// One argument gives a fixed 1x1 background and three give a scrolling one sized
				// by int.Parse, which throws on non-numeric text; other counts fall back to fixed.
				if (strArgs.Length == 1) {
					isScrolling = false;
					width = 1;
					height = 1;
				}
				else if (strArgs.Length == 3) {
					isScrolling = true;
					width = int.Parse(strArgs[1]);
					height = int.Parse(strArgs[2]);
				}
				else {
					isScrolling = false;
					width = 1;
					height = 1;
				}
			} else if (strKey == "travelwaa") {
				waaidTravel = strArgs[0].Trim();
			} else if (strKey == "replace") {
				if (strArgs.Length == 3 || strArgs.Length >= 3) {

					BackgroundReplacement bg;
					bg.spriteOrig = strArgs[0].Trim();
					bg.expr = strArgs[1];
					bg.spriteReplace = strArgs[2].Trim();

					m_aryBgrep.Add (bg);
				}
			} else if (strKey == "obstacle") {
				if (strArgs.Length == 4 || strArgs.Length >= 4) {
					Obstacle obstNew;

					// All four bounds must parse or the obstacle is dropped; reversed bounds are
					// swapped, so 10, 5, 2, 8 gives x 2..10 and y 5..8.
					if (int.TryParse (strArgs [0], out obstNew.xMin)
					&& int.TryParse (strArgs [1], out obstNew.yMin)
					&& int.TryParse (strArgs [2], out obstNew.xMax)
					&& int.TryParse (strArgs [3], out obstNew.yMax)) {

                        if (obstNew.xMin > obstNew.xMax) {
                            var i1 = obstNew.xMin;
                            obstNew.xMin = obstNew.xMax;
                            obstNew.xMax = i1;
                        }

                        if (obstNew.yMin > obstNew.yMax) {
                            var i1 = obstNew.yMin;
                            obstNew.yMin = obstNew.yMax;
                            obstNew.yMax = i1;
                        }

                        obstacles.Add (obstNew);
					}
				}
			} else {
				// Any other key is a node id: x and y become 0 when missing or unparseable, and
				// further arguments fill waaid, icon, text and region in order.
				int cA = strArgs.Length;
				Node nodeNew;
				nodeNew.id = strKey;
				if (cA < 1) {
					nodeNew.x = 0;
				} else if (!int.TryParse(strArgs[0], out nodeNew.x)) {
					nodeNew.x = 0;
				}
				if (cA < 2) {
					nodeNew.y = 0;
				} else if (!int.TryParse(strArgs[1], out nodeNew.y)) {
					nodeNew.y = 0;
				}
				nodeNew.waaid = cA > 2 ? strArgs[2] : null;
				nodeNew.icon = cA > 3 ? strArgs[3] : null;
                nodeNew.text = cA > 4 ? strArgs[4] : null;
                nodeNew.region = cA > 5 ? strArgs[5] : null;
                // Movable only when both coordinates are negative: (-1, -1) is, (-1, 5) is not.
                nodeNew.isMovable = nodeNew.x < 0  &&  nodeNew.y < 0;
				nodes.Add(nodeNew);
			}
		}
	}

	/// <summary>
	/// A null argument matches the first node whose waaid is null.
	/// </summary>
	public string NodeIdFromWaaid (string waaid) {
		foreach (var node in nodes) {
			if (node.waaid == waaid) {
				return node.id;
			}
		}
		return null;
	}
	
	public Node NodeForLocation (string strLocation) {
		foreach (var node in nodes) {
			if (node.id == strLocation) {
				return node;
			}
		}
		return Node.Nil;
	}
}
