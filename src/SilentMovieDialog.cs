using UnityEngine;
using UnityEngine.UI;

public class SilentMovieDialog : Dialog
{
    public static SilentMovieDialog instance { get; private set; }

    private void Awake()
    {
        // The last instance to wake is the one kept.
        instance = this;
    }

    protected override void OnTrigger()
    {
        base.OnTrigger();

        // Set after base.OnTrigger so this value is the one left in place.
        m_fNoGutters = true;
    }

    protected override void OnPostRunScript()
    {
        base.OnPostRunScript();

        // Some typically black things need to be converted to white when the scene
        // is rendered to a dark background.
        if (isTriggered)
        {
            // Includes inactive children, so options shown later are already restyled.
            foreach (var text in GetComponentsInChildren<WolText>(true))
            {
                // Only exact black changes. Swapped text no longer matches, so rerunning the
                // script leaves it alone.
                if (text.color == Color.black)
                {
                    text.color = Color.white;
                }
            }
            foreach (var t in GetComponentsInChildren<OptionSay>(true))
            {
                foreach (var g in t.GetComponentsInChildren<MaskableGraphic>(true))
                {
                    // This checks every graphic that isn't a WolText
                    if (g as WolText == null)
                    {
                        // This checks if it's the default color, but it's got to be specialized for
                        // the specific UI in the night skybox:
                        var color = g.color;
                        // White graphics become 0.25 grey with alpha kept. Grey no longer matches
                        // white, so repeat runs don't darken further. WolText is skipped so text
                        // made white above isn't greyed.
                        if (color == Color.white)
                        {
                            color.r = color.g = color.b = 0.25f;
                            g.color = color;
                        }
                    }
                }
            }
            foreach (var t in GetComponentsInChildren<OptionsIconAndSay>(true))
            {
                foreach (var g in t.GetComponentsInChildren<MaskableGraphic>(true))
                {
                    // This checks every graphic that isn't a WolText
                    if (g as WolText == null)
                    {
                        // This checks if it's the default color, but it's got to be specialized for
                        // the specific UI in the night skybox:
                        var color = g.color;
                        // Same rule as for OptionSay.
                        if (color == Color.white)
                        {
                            color.r = color.g = color.b = 0.25f;
                            g.color = color;
                        }
                    }
                }
            }
            foreach (var ob in GetComponentsInChildren<OptionButton>(true))
            {
                var img = ob.image;
                if (img != null)
                {
                    // Option button images get the shared fade-to-white material.
                    img.material = WestOfLoathing.instance.fadeToWhiteMaterial;
                }
            }
        }
    }
}
