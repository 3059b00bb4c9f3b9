using UnityEngine;

/// <summary>
/// Instantiate an object if we match the new game/continue criteria.
/// </summary>
public class ConditionalPrefabNewOrContinue : MonoBehaviour
{
    // Normally we show nothing here, because we are new game.
    // If there are saves and we don't instantly continue, then show load or continue.
    // If there are saves and we do instantly continue, then just show continue.
    public GameObject newGamePrefab;
    public GameObject continueGamePrefab;
    public GameObject loadOrContinueGamePrefab;

    // Identical to the above prefabs, but with the continue part disabled. This lets
    // players know that the save button is special.
    public GameObject newGamePrefabSwitch;
    public GameObject continueGamePrefabSwitch;
    public GameObject loadOrContinueGamePrefabSwitch;

    public GameObject demoPrefab;

    private GameObject gobjNewGame
    {
        get { return this.newGamePrefab; }
    }

    private GameObject gobjContinueGame
    {
        get { return this.continueGamePrefab; }
    }

    private GameObject gobjLoadOrContinueGame
    {
        get { return this.loadOrContinueGamePrefab; }
    }

    /// <summary>
    /// Takes the first of: demo prefab; new game if title-screen continue is off or there are no
    /// saves; continue for exactly one save; load-or-continue for two or more.
    /// </summary>
    private void Awake()
    {
        // Demo mode has major priority.
        GameObject gobj = null;
        int cSaves = SavedGame.saveCount;
        if (WestOfLoathing.instance.indiecadeDemo)
        {
            gobj = this.demoPrefab;
        }

        // Start a new game if we don't allow continuing on title screen or we have no saves.
        if (gobj == null)
        {
            if (!WestOfLoathing.instance.allowContinueOnTitleScreen ||
                cSaves < 1)
            {
                // A null newGamePrefab leaves gobj null, so a lower branch can still pick a
                // prefab.
                gobj = this.gobjNewGame;
            }
        }

        // Continue game is used for only having one save (just one, no more, and no less).
        if (gobj == null && cSaves < 2)
        {
            gobj = this.gobjContinueGame;
        }

        // Load or continue game is for when you have two or more saves.
        if (gobj == null)
        {
            gobj = this.gobjLoadOrContinueGame;
        }

        // Create the selected prefab.
        if (gobj != null)
        {
            Transform tfParent = transform;
            GameObject gobjNew = Instantiate(gobj);
            Transform tfNew = gobjNew.transform;
            tfNew.SetParent(tfParent, false);
        }
    }
}
