/*
 * Starts the scene for one second and checks that no errors were logged and the tuner warning was.
 * Every public VisualElement field of InitUIToolkit must be bound, and the show output must list
 * the open-file button.
 */
using System.Linq;
using System.Reflection;
using UnityEngine.UIElements;
using Xunit;

public class StartTests
{
    [Fact]
    public void SceneStartsWithoutErrorsAndBindsEveryElement()
    {
        using var game = new Game();
        game.Run(1f);

        Assert.Empty(game.errors);
        Assert.Contains("[FMOD Tuner] ❗ Не удалось найти оптимальные параметры — оставлены последние", game.warnings);
        var elements = typeof(InitUIToolkit).GetFields().Where(f => typeof(VisualElement).IsAssignableFrom(f.FieldType));
        Assert.All(elements, f => Assert.True(f.GetValue(InitUIToolkit.Instance) != null, f.Name + " not found"));
        Assert.Contains("Button#karaoke-openfile-btn", game.Do("show"));
    }
}
