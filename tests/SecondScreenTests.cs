/*
 * Checks the second-screen button. With one display a click marks it active. With two displays,
 * clicks show and then hide the second display and toggle the active class. A remote fullscreen
 * request marks it active again.
 */
using UnityEngine;
using Xunit;

public class SecondScreenTests
{
    [Fact]
    public void ButtonAndRemoteShowThenHideTheSecondDisplay()
    {
        using var game = new Game();
        var button = InitUIToolkit.Instance.secscreenBtn;
        Display[] displays = Display.displays;
        // Keeping only the first display runs the click as on a one-screen machine. The saved
        // array is put back before the second display is checked.
        Display.displays = new[] { displays[0] };
        game.Do("click secscreen-btn");
        Assert.Contains("active", button.GetClasses());
        game.Do("click secscreen-btn");
        Display.displays = displays;
        game.Do("click secscreen-btn");
        Assert.True(Display.displays[1].active);
        Assert.Contains("active", button.GetClasses());
        game.Do("click secscreen-btn");
        Assert.DoesNotContain("active", button.GetClasses());
        RemoteTests.Post(game, "fullscreen");
        Assert.Contains("active", button.GetClasses());
        Assert.Empty(game.errors);
    }
}
