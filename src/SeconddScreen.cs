/*
 * Shows or hides the second display window on alternate calls, keeping a flag and the button's
 * "active" class in step. Showing goes through NativeDisplayController after display 1 is
 * activated, and the flag flips even when there is only one display.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class SeconddScreen : MonoBehaviour
{
    bool secondDisplayShown = false;

    void Awake()
    {
        ApplicationData.secondScreen = this;
    }

    public void ToggleSecondDisplay(Button button)
    {
        if (secondDisplayShown)
        {
            NativeDisplayController.HideSecondDisplayUnity();
            button.RemoveFromClassList("active");
        }
        else
        {
            // Второй дисплей включается один раз, дальше окно только показывается
            if (Display.displays.Length > 1 && !Display.displays[1].active)
            {
                Display.displays[1].Activate();
            }
            NativeDisplayController.ShowAllDisplaysUnity();
            button.AddToClassList("active");
        }
        secondDisplayShown = !secondDisplayShown;
    }
}
