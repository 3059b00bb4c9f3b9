using UnityEngine;
using UnityEngine.UI;

public static partial class Views {
	/// <summary>
	/// The journal screen JournalState loads: a line per entry the journal script says, and a
	/// "close_journal" button; and the line a dialog shows when a script adds an entry.
	/// </summary>
	static void RegisterJournal() {
		Prefab( "views/journal_line", () => Text( "line", null ).gameObject );
		Prefab( "prefabs/ui/journal", JournalView );
		Prefab( "views/dialog/add_journal", () => {
			var gobj = IconAndSay( "add_journal", "{0}", null );
			gobj.GetComponent<OptionsIconAndSay>().insertText.text = "Your journal has a new entry.";
			return gobj;
		} );
	}

	static void JournalParts( Component dialog ) {
		Set( dialog, "addJournalPrefab", Resources.Load<OptionsIconAndSay>( "views/dialog/add_journal" ) );
	}

	static GameObject JournalView() {
		var journal = Go( "journal", null, typeof( RectTransform ), typeof( Journal ) ).GetComponent<Journal>();
		journal.contentParent = Go( "content", journal.transform, typeof( RectTransform ) ).transform;
		journal.sayPrefab = Resources.Load<Text>( "views/journal_line" );
		var call = Go( "close_journal", journal.transform, typeof( RectTransform ), typeof( Button ), typeof( PersistentCall ) ).GetComponent<PersistentCall>();
		call.target = journal;
		call.method = "CloseButton";
		return journal.gameObject;
	}
}
