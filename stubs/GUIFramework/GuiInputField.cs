// Stand-in for the game's GUIFramework.GuiInputField: a TextMeshPro input field with the game's
// virtual keyboard and gamepad caret switches (data only).
using TMPro;

namespace GUIFramework
{
    public class GuiInputField : TMP_InputField
    {
        public bool VirtualKeyboardOnActivate;
        public bool CaretOnGamepadUsage;
        public string VirtualKeyboardTitle;
    }
}
