/*
 * Extends Button with a numbered keyboard hotkey, a gamepad glyph and an optional "why" line, and
 * reports when the option's key was pressed. The popup and isOnlyOption flags are static, so every
 * OptionButton shares them, yet their setters refresh only the text and glyph of the instance they
 * are set through. In popup mode with a single option, both the hotkey label and wasHotkeyPressed
 * switch to the Interact key in place of the numbered digit. The hotkey and gamepad indexes each
 * refresh their own display when set.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class OptionButton : Button
{
    public Text labelText;

    public Text hotkeyText;

    public Text whyText;

    public GamepadGlyph hotkeyImage;

    /// <summary>
    /// Static: setting popup on one button changes it for all of them.
    /// </summary>
    private static bool m_fPopup;

    private static bool m_fIsOnlyOption;

    private int m_iHotkey;

    private int m_iGamepad;

    private KeyCode hotkeyCode
    {
        get
        {
            // Unity's KeyCode.Alpha1 is 49, so index 0 maps to the 1 key and index 8 to the 9 key.
            return (KeyCode)(49 + this.m_iHotkey);
        }
    }

    private KeyCode hotkeyAltCode
    {
        get
        {
            // Unity's KeyCode.Keypad1 is 257, so this is the keypad twin of hotkeyCode.
            return (KeyCode)(257 + this.m_iHotkey);
        }
    }

    public bool popup
    {
        get
        {
            return OptionButton.m_fPopup;
        }
        set
        {
            OptionButton.m_fPopup = value;
            this.UpdateHotkeyText();
            this.UpdateGamepadGlyph();
        }
    }

    public bool isOnlyOption
    {
        get
        {
            return OptionButton.m_fIsOnlyOption;
        }
        set
        {
            OptionButton.m_fIsOnlyOption = value;
            this.UpdateHotkeyText();
            this.UpdateGamepadGlyph();
        }
    }

    public bool anyKey { get; set; }

    protected override void Awake()
    {
        base.Awake();
        if (this.whyText != null)
        {
            // The "why" text starts hidden; the why setter shows it again when given a non-empty
            // string.
            this.whyText.gameObject.SetActive(false);
        }
    }

    public void Click()
    {
        base.onClick.Invoke();
    }

    public string label
    {
        get
        {
            return this.labelText.text;
        }
        set
        {
            this.labelText.text = value;
        }
    }

    public string why
    {
        set
        {
            if (this.whyText != null)
            {
                this.whyText.text = value;
                // A null or empty string hides the line instead of showing blank text.
                this.whyText.gameObject.SetActive(!string.IsNullOrEmpty(value));
            }
        }
    }

    public int hotkeyIndex
    {
        get
        {
            return this.m_iHotkey;
        }
        set
        {
            this.m_iHotkey = value;
            this.UpdateHotkeyText();
        }
    }

    public int gamepadIndex
    {
        get
        {
            return this.m_iGamepad;
        }
        set
        {
            this.m_iGamepad = value;
            this.UpdateGamepadGlyph();
        }
    }

    private void UpdateHotkeyText()
    {
        if (this.hotkeyText != null)
        {
            // A negative index hides the label entirely.
            if (this.m_iHotkey < 0)
            {
                this.hotkeyText.gameObject.SetActive(false);
            }
            else
            {
                this.hotkeyText.gameObject.SetActive(true);
                // For example, index 2 gives KeyCode.Alpha3 and shows "[3]".
                this.hotkeyText.text = $"[{this.hotkeyString}]";
            }
        }
    }

    private void UpdateGamepadGlyph()
    {
        if (this.hotkeyImage != null)
        {
            Sprite sprite = HotkeySprites.SpriteForIndex(this.m_iGamepad, OptionButton.m_fPopup);
            this.hotkeyImage.sprite = sprite;
        }
    }

    private string hotkeyString
    {
        get
        {
            KeyCode keyCode;
            if (this.popup && this.isOnlyOption)
            {
                // Shows whatever key is bound to Interact, so the label matches the key that
                // wasHotkeyPressed tests in this mode.
                keyCode = KeyMapping.Keycode(Key.Interact, 0);
            }
            else
            {
                keyCode = this.hotkeyCode;
            }
            switch (keyCode)
            {
                case KeyCode.Period:
                    return ".";
                case KeyCode.Alpha0:
                    return "0";
                case KeyCode.Alpha1:
                    return "1";
                case KeyCode.Alpha2:
                    return "2";
                case KeyCode.Alpha3:
                    return "3";
                case KeyCode.Alpha4:
                    return "4";
                case KeyCode.Alpha5:
                    return "5";
                case KeyCode.Alpha6:
                    return "6";
                case KeyCode.Alpha7:
                    return "7";
                case KeyCode.Alpha8:
                    return "8";
                case KeyCode.Alpha9:
                    return "9";
                case KeyCode.Keypad0:
                    return "0";
                case KeyCode.Keypad1:
                    return "1";
                case KeyCode.Keypad2:
                    return "2";
                case KeyCode.Keypad3:
                    return "3";
                case KeyCode.Keypad4:
                    return "4";
                case KeyCode.Keypad5:
                    return "5";
                case KeyCode.Keypad6:
                    return "6";
                case KeyCode.Keypad7:
                    return "7";
                case KeyCode.Keypad8:
                    return "8";
                case KeyCode.Keypad9:
                    return "9";
                // A numbered hotkey outside the digit cases shows "?". For example, index 9 gives
                // code 58, which is not among them. Only the Interact binding falls back to Str().
                default:
                    if (this.popup && this.isOnlyOption)
                    {
                        return keyCode.Str();
                    }
                    return "?";
            }
        }
    }

    public bool wasHotkeyPressed
    {
        get
        {
            KeyCode keyCode;
            // Gamepad index 0 answers to Dialog_Button_1 in any mode. Index 1 answers to
            // Dialog_Button_2, but only in popup mode. A hit records whether it came from a
            // gamepad.
            if (this.m_iGamepad == 0)
            {
                bool fromGamepad;
                if (Controls.dialog.GetKeyDownExtra(Key.Dialog_Button_1, out fromGamepad))
                {
                    WestOfLoathing.lastMenuKeyWasFromGamepad = fromGamepad;
                    return true;
                }
            }
            else if (this.popup && this.m_iGamepad == 1)
            {
                bool fromGamepad;
                if (Controls.dialog.GetKeyDownExtra(Key.Dialog_Button_2, out fromGamepad))
                {
                    WestOfLoathing.lastMenuKeyWasFromGamepad = fromGamepad;
                    return true;
                }
            }
            // In single-option popup mode only Interact counts, and the numbered keys are not
            // checked at all.
            if (this.popup && this.isOnlyOption)
            {
                bool fromGamepad;
                if (Controls.dialog.GetKeyDownExtra(Key.Interact, out fromGamepad))
                {
                    WestOfLoathing.lastMenuKeyWasFromGamepad = fromGamepad;
                    return true;
                }
                return false;
            }
            keyCode = this.hotkeyCode;
            // Skips codes that KeyCode does not define; the top-row digit is tested before the
            // keypad digit.
            if (!Enum.IsDefined(typeof(KeyCode), this.hotkeyCode))
            {
                return false;
            }
            if (Controls.dialog.GetKeycodeDown(keyCode))
            {
                return true;
            }
            keyCode = this.hotkeyAltCode;
            if (Controls.dialog.GetKeycodeDown(keyCode))
            {
                return true;
            }
            return false;
        }
    }
}
