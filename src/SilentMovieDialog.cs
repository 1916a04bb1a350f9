/*
 * A Dialog variant that recolors its content after each script run. Pure black text becomes white,
 * pure white non-text graphics inside option rows are darkened to 0.25 gray, and option button
 * images get a fade material. instance is set in Awake.
 */
using UnityEngine;

/// <summary>
/// This dialog form takes a script and displays it in black and white, like a silent movie
/// </summary>
public class SilentMovieDialog : Dialog
{
    public static SilentMovieDialog instance { get; private set; }

    void Awake()
    {
        instance = this;
    }

    protected override void OnTrigger()
    {
        base.OnTrigger();

        // Set after base.OnTrigger so the base call cannot overwrite it.
        m_fNoGutters = true;
    }

    protected override void OnPostRunScript()
    {
        base.OnPostRunScript();

        // Recoloring is skipped when the dialog is no longer triggered.
        if (isTriggered)
        {
            // Passing true includes inactive children, so hidden content is recolored too.
            WolText[] aTextCull = GetComponentsInChildren<WolText>(true);
            foreach (WolText text in aTextCull)
            {
                //Set text to white -- assume if it's still black, it was inherited and needs to be fixed
                if (text.color == Color.black)
                    text.color = Color.white;
            }

            OptionSay[] aOptSayCull = GetComponentsInChildren<OptionSay>(true);
            foreach (OptionSay optSay in aOptSayCull)
            {
                UnityEngine.UI.MaskableGraphic[] aImageText = optSay.GetComponentsInChildren<UnityEngine.UI.MaskableGraphic>(true);
                foreach (UnityEngine.UI.MaskableGraphic icmp in aImageText)
                {
                    // Text is excluded here because the first pass already handled it.
                    WolText text = icmp as WolText;
                    if (text == null)
                    {
                        Color color = icmp.color;
                        if (color == Color.white)
                        {
                            // Only the RGB channels change, so alpha is kept. Only an exactly
                            // white graphic matches.
                            color.r = color.g = color.b = 0.25f;
                            icmp.color = color;
                        }
                    }
                }
            }

            OptionsIconAndSay[] aOptIconSayCull = GetComponentsInChildren<OptionsIconAndSay>(true);
            foreach (OptionsIconAndSay optIconSayCull in aOptIconSayCull)
            {
                UnityEngine.UI.MaskableGraphic[] aImageText = optIconSayCull.GetComponentsInChildren<UnityEngine.UI.MaskableGraphic>(true);
                foreach (UnityEngine.UI.MaskableGraphic icmp in aImageText)
                {
                    WolText text = icmp as WolText;
                    if (text == null)
                    {
                        Color color = icmp.color;
                        if (color == Color.white)
                        {
                            color.r = color.g = color.b = 0.25f;
                            icmp.color = color;
                        }
                    }
                }
            }

            OptionButton[] aOptBtnCull = GetComponentsInChildren<OptionButton>(true);
            foreach (OptionButton optBtnCull in aOptBtnCull) //Make OptionButtons shoot into the void
            {
                // Buttons without an image are skipped.
                UnityEngine.UI.Image img = optBtnCull.image;
                if (img != null)
                    img.material = WestOfLoathing.instance.fadeToWhiteMaterial;
            }

        }
    }
}
