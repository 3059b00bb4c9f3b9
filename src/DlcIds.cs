/*
 * Defines a fixed table of downloadable content items, pairing each internal name with an
 * identifier string for each of five storefronts.
 */
using UnityEngine;

public static class DlcIds {
	/// <summary>
	/// One record per item, with one identifier field per storefront; several entries leave some of
	/// these fields empty.
	/// </summary>
	public struct Dlc {
		public string	name;
		public string	steam;
		public string	gog;
		public string	nintendo;
		public string	kartridge;
		public string	stadia;
	};

	public static Dlc[] dlc =
		new Dlc[]
			{
				new Dlc{name="horsearmor",
						steam="STEAM_DLC_ID_HORSEARMOR",
						gog="",
						nintendo="",
						kartridge="",
						stadia=""},
				new Dlc{name="house",
						steam="STEAM_DLC_ID_HOUSE",
						gog="GOG_DLC_ID_HOUSE",
						nintendo="NINTENDO_DLC_ID_HOUSE",
						kartridge="KARTRIDGE_DLC_ID_HOUSE",
						stadia="STADIA_DLC_ID_HOUSE"},
				new Dlc{name="ost",
						steam="STEAM_DLC_ID_OST",
						gog="",
						nintendo="",
						kartridge="",
						stadia=""},
				new Dlc{name="hell",
						steam="",
						gog="",
						nintendo="",
						kartridge="",
						stadia=""}
			}
	;
}
