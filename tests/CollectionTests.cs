/*
 * Adds song folders as collections through the add form, then checks the tabs, browsing, search,
 * favourites, the tab menu and the form's error messages. Two of the tests reopen the same data
 * folder to see what was kept. Folder writes empty .kfn files and a cover.jpg, so rows come from
 * file names alone and the jpg must not show as a song. AddFolder opens the form with the plus
 * button, picks the folder by typing its path into the dialog, and confirms with the add button.
 */
using System.IO;
using System.Linq;
using SQL;
using UnityEngine;
using Xunit;

public class CollectionTests
{
    public static string Folder(Game game, string name, params string[] songs)
    {
        string folder = Path.Combine(game.data, name);
        Directory.CreateDirectory(folder);
        foreach (string song in songs) File.WriteAllText(Path.Combine(folder, song + ".kfn"), "");
        File.WriteAllText(Path.Combine(folder, "cover.jpg"), "");
        return folder;
    }

    public static void AddFolder(Game game, string folder)
    {
        game.Do("click collection-plus-btn");
        game.Do("click FolderBtn");
        game.Do(folder);
        game.Do("click AddBtn");
    }

    /// <summary>
    /// Reads the tab buttons in order: the two fixed tabs, then added collections in the order they
    /// were added, then the plus tab.
    /// </summary>
    static string[] Tabs() => InitUIToolkit.Instance.buttonsCollections.Children().Select(b => ((UnityEngine.UIElements.Button)b).text).ToArray();

    [Fact]
    public void FoldersAddedAreBrowsedSearchedAndKeptWithFavouritesAfterRestart()
    {
        string data;
        using (var game = new Game())
        {
            data = game.data;
            AddFolder(game, Folder(game, "Rock", "Café Été", "Highway"));
            Assert.Equal("Загрузка коллекции завершена!", ApplicationData.StringInfo.text);
            AddFolder(game, Folder(game, "Pop", "Hit"));
            Assert.Equal(new[] { "Коллекция", "Избранное", "Rock", "Pop", "+" }, Tabs());

            game.Do("click Rock");
            Assert.Equal(new[] { "Café Été", "Highway" }, Game.Rows("collection-list"));
            game.Do("click collection-collection-btn");
            Assert.Equal(new[] { "Café Été", "Highway", "Hit" }, Game.Rows("collection-list"));
            // "cafe  ETE" still finds "Café Été", so the search ignores case, accents and the
            // doubled space; "cafe hit" finds nothing, so every word has to match within the same
            // title.
            game.Do("set searchField cafe  ETE");
            Assert.Equal(new[] { "Café Été" }, Game.Rows("collection-list"));
            game.Do("set searchField cafe hit");
            Assert.Empty(Game.Rows("collection-list"));
            game.Do("click ClearSearchFieldBtn");
            Assert.Equal(3, Game.Rows("collection-list").Count);

            // Right-clicking Hit (row 2) and then Café Été (row 0) adds both to favourites, and
            // the message names the last one; in the favourites tab Hit comes first, in the order
            // they were added, so row 0 is Hit and is removed.
            game.Do("right-click collection-list 2");
            game.Do("right-click collection-list 0");
            Assert.Equal("Добавлено в избранное: Café Été", ApplicationData.StringInfo.text);
            game.Do("click collection-favoutite-btn");
            game.Do("right-click collection-list 0");
            Assert.Equal("Удалено из избранного: Hit", ApplicationData.StringInfo.text);
            Assert.Equal(new[] { "Café Été" }, Game.Rows("collection-list"));
        }
        // After the restart the favourites still hold only Café Été.
        using (var game = new Game(data))
        {
            Assert.Equal(new[] { "Коллекция", "Избранное", "Rock", "Pop", "+" }, Tabs());
            Assert.Equal(3, Game.Rows("collection-list").Count);
            game.Do("click collection-favoutite-btn");
            Assert.Equal(new[] { "Café Été" }, Game.Rows("collection-list"));
        }
    }

    [Fact]
    public void TabMenuClearsAndDeletesAndClosesOnEscape()
    {
        string data;
        using (var game = new Game())
        {
            data = game.data;
            AddFolder(game, Folder(game, "Rock", "Highway"));
            AddFolder(game, Folder(game, "Pop", "Hit"));

            game.Do("right-click Rock");
            game.Do("right-click Pop");
            // FindObjectsInactive.Include counts hidden menus too, so the second right-click must
            // replace the first menu, not add a second one.
            Assert.Single(Object.FindObjectsByType<PrefabContextMenu>(FindObjectsInactive.Include, FindObjectsSortMode.None));
            game.Do("press Escape");
            game.Do("show");
            // After Escape no menu object is left, hidden or shown.
            Assert.Empty(Object.FindObjectsByType<PrefabContextMenu>(FindObjectsInactive.Include, FindObjectsSortMode.None));

            game.Do("right-click Rock");
            // Clear empties Rock but keeps its tab; Delete removes the Pop tab.
            game.Do("click MenuClearBtn");
            game.Do("click Rock");
            Assert.Empty(Game.Rows("collection-list"));
            game.Do("right-click Pop");
            game.Do("click MenuDeleteBtn");
            Assert.Equal(new[] { "Коллекция", "Избранное", "Rock", "+" }, Tabs());
        }
        using (var game = new Game(data))
        {
            Assert.Equal(new[] { "Коллекция", "Избранное", "Rock", "+" }, Tabs());
            // After the restart the database holds no tracks for Rock and no entry for Pop.
            Assert.Empty(PlaylistStatic.GetTracksAsync("Rock").Result);
            Assert.Empty(PlaylistsInfo.GetPlaylistsInfo("Pop").Result);
        }
    }

    [Fact]
    public void FormSaysWhenACollectionCannotBeAdded()
    {
        using var game = new Game();
        game.Do("click collection-plus-btn");
        // A name with no folder and a path that does not exist get the same failure message.
        game.Do("set NameInput Unknown");
        game.Do("click AddBtn");
        Assert.Equal("Не удалось добавить коллекцию", ApplicationData.StringInfo.text);
        game.Do("set UrlInput " + Path.Combine(game.data, "missing"));
        game.Do("click AddBtn");
        Assert.Equal("Не удалось добавить коллекцию", ApplicationData.StringInfo.text);

        string rock = Folder(game, "Rock", "Highway");
        AddFolder(game, rock);
        // The folder's last part is also named Rock, so it is refused with a message, and the Rock
        // tab keeps only Highway.
        AddFolder(game, Folder(game, "Other/Rock", "Other"));
        Assert.Equal("База с названием Rock уже существует", ApplicationData.StringInfo.text);
        game.Do("click Rock");
        Assert.Equal(new[] { "Highway" }, Game.Rows("collection-list"));
    }
}
