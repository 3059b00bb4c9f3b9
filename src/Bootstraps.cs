using UnityEngine;

/// <summary>
/// Runs the startup state machine each frame until startup completes, then copies these inspector
/// settings to the game singleton and destroys itself.
/// </summary>
public class Bootstraps : MonoBehaviour
{
    public int autoSaveIntervalSeconds = 300;
    public bool indiecadeDemo = false;
    public float demoTimeout = -1.0f;
    private GameStateMachine m_statemachine;

    void Awake()
    {
        m_statemachine = new GameStateMachine();

        // set up the startup state and have it send us a function when it's done
        m_statemachine.Push(new StartupState(OnStartupComplete));
    }

    void Update()
    {
        m_statemachine.OnUpdate();
    }

    private void OnStartupComplete()
    {
        // we trigger the singleton to instantiate itself by asking for its instance
        if (WestOfLoathing.instance == null)
        {
            Debug.LogError("Bootstrap failed: no instance of WestOfLoathing was found.");
            Application.Quit();
        }

        WestOfLoathing.instance.autoSaveInterval = autoSaveIntervalSeconds;
        WestOfLoathing.instance.indiecadeDemo = indiecadeDemo;
        WestOfLoathing.instance.demoTimeout = demoTimeout;
        // The settings are assigned before this call so they are already in place when it runs.
        WestOfLoathing.instance.OnStartupComplete();

        // the startup scene is no longer needed
        GameObject.Destroy(gameObject);
    }
}
