/*
 * Checks two window features. The audio output chosen in settings reaches FMOD and is chosen again
 * by a new game on the same data folder. Resizer drags set panel sizes as percentages.
 */
using FMODUnity;
using TMPro;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

public class WindowTests
{
    /// <summary>
    /// Returns the index of FMOD's current output driver.
    /// </summary>
    static int Driver()
    {
        RuntimeManager.CoreSystem.getDriver(out int driver);
        return driver;
    }

    [Fact]
    public void ChosenAudioOutputIsKeptAndChosenAgainAtStart()
    {
        string data;
        using (var game = new Game())
        {
            // The data folder is kept so the second game starts from the saved settings.
            data = game.data;
            game.Do("click settings-btn");
            game.Do("set AudioOutDropdown Headphones (stand-in)");
            Assert.Equal(1, Driver());
        }
        using (new Game(data))
        {
            Assert.Equal(1, Driver());
            // The first dropdown found must also show the restored choice.
            Assert.Equal(1, Object.FindObjectsByType<TMP_Dropdown>(FindObjectsInactive.Include, FindObjectsSortMode.None)[0].value);
        }
    }

    [Fact]
    public void ResizersSetThePanelsSizesInPercent()
    {
        using var game = new Game();
        VisualElement root = InitUIToolkit.Instance.root;
        game.Do("drag ResizerBtwPanels 192 0");
        game.Do("drag ResizerBtwPreview 0 108");
        game.Do("drag ResizerBtwLists 0 -108");
        Assert.Equal("30%", root.Q<VisualElement>("RightPanel").style.width.value.ToString());
        Assert.Equal("60%", root.Q<VisualElement>("Preview").style.minHeight.value.ToString());
        Assert.Equal("50%", root.Q<VisualElement>("PlaylistPanel").style.height.value.ToString());
        // A drag far past the edge leaves the right panel at 10%, not below it.
        game.Do("drag ResizerBtwPanels 2000 0");
        Assert.Equal("10%", root.Q<VisualElement>("RightPanel").style.width.value.ToString());
    }
}
