using UnityEngine;
using Xunit;

public class EngineTests
{
    [Fact]
    public void MostDerivedAwakeRunsAndDestroyedObjectsCompareNull()
    {
        StandIn.Reset();
        var go = new GameObject("popup", typeof(Popup));
        // Popup declares its own private Awake, which hides Dialog's.
        Assert.Same(go.GetComponent<Popup>(), Popup.instance);
        Assert.NotSame(go.GetComponent<Popup>(), Dialog.instance);

        Object.Destroy(go);
        Assert.True(go != null);
        StandIn.Frame();
        Assert.True(go == null);
        Assert.Null(Popup.instance);
    }
}
