// The scene that the Unity editor would hold: game objects with their components and the serialized
// fields the editor sets, the UGUI canvases, and the three prefabs (dialog, add-collection form, tab menu).
// The host and the tests load it through Scene.Load.
using System;
using System.Reflection;
using TMPro;
using UnityEditor.Events;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UIElements;
using UnityEngine.Video;
using Button = UnityEngine.UI.Button;

/// <summary>
/// Builds the scene from code. It creates the objects and their components, parents them, then uses
/// reflection to store the references that components expect in their serialized fields.
/// </summary>
public static class Scene
{
    public static void Load()
    {
        // The three prefabs are made first, between the two settings of Engine.makingPrefabs, so
        // they exist before any field that holds them is set below.
        Engine.makingPrefabs = true;
        GameObject dialogPrefab = DialogPrefab();
        GameObject formPrefab = FormPrefab();
        GameObject tabMenuPrefab = TabMenuPrefab();
        Engine.makingPrefabs = false;

        // Karaoke screen: title panel, lyric lines, countdown, next track; dialogs and menus open here
        Transform karaoke = Make("KaraokeCanvas", null, typeof(Canvas)).transform;
        // The title panel carries a CanvasGroup, whose alpha is what the show command prints for
        // it; the title text is a child of the panel.
        GameObject panelTitle = Make("PanelTitle", karaoke, typeof(CanvasGroup));
        TextMeshProUGUI title = Text("TitleKaraoke", panelTitle.transform, "Vocalize Karaoke");
        TextMeshProUGUI line1 = Text("KaraokeLine1", karaoke);
        TextMeshProUGUI line2 = Text("KaraokeLine2", karaoke);
        TextMeshProUGUI countdown = Text("Countdown", karaoke);
        TextMeshProUGUI nextTrack = Text("NextTrackName", karaoke);
        // This one transform is given both to InitUIToolkit as dialogContainer and to
        // PlaylistController as dialogCanvas, so their dialogs, forms and menus share one parent.
        Transform dialogs = Make("DialogContainer", karaoke).transform;

        // Settings canvas, shown by settings-btn
        GameObject settings = Make("SettingsCanvas", null, typeof(Canvas));
        // This dropdown is the one later handed to AudioSourseChoose.
        TMP_Dropdown audioOut = Make("AudioOutDropdown", settings.transform, typeof(TMP_Dropdown)).GetComponent<TMP_Dropdown>();
        // Each TextButton holds its caption in a child object named after the button plus "Text";
        // the button object itself is what the click command finds by name.
        Button audioFolderBtn = TextButton("AudioFolderBtn", settings.transform, "Папка фоновой музыки");
        TextMeshProUGUI audioFolderText = Text("AudioFolderText", settings.transform);
        Button videoFolderBtn = TextButton("VideoFolderBtn", settings.transform, "Папка фонового видео");
        TextMeshProUGUI videoFolderText = Text("VideoFolderText", settings.transform);
        // These three toggles and the two input fields below are handed to ViewPrefController
        // under its own field names.
        Toggle coffeeToggle = Make("CoffeeBreakToggle", settings.transform, typeof(Toggle)).GetComponent<Toggle>();
        Toggle videoAudioToggle = Make("VideoAudioToggle", settings.transform, typeof(Toggle)).GetComponent<Toggle>();
        Toggle nextTitleToggle = Make("NextTrackTitleToggle", settings.transform, typeof(Toggle)).GetComponent<Toggle>();
        TMP_InputField delayInput = Make("PlaylistDelayInput", settings.transform, typeof(TMP_InputField)).GetComponent<TMP_InputField>();
        TMP_InputField scrollInput = Make("ScrollSensInput", settings.transform, typeof(TMP_InputField)).GetComponent<TMP_InputField>();
        Button closeBtn = TextButton("SettingsCloseBtn", settings.transform, "Закрыть");
        // The canvas is deactivated only after its children exist. Until something reactivates it,
        // Shown hides every control under it from the typed commands.
        settings.SetActive(false);

        // Web remote canvas, shown by remote-btn
        GameObject webServer = Make("WebServerCanvas", null, typeof(Canvas));
        // Unlike the settings canvas, this object stays active and only its Canvas component is
        // disabled; InitUIToolkit receives the Canvas rather than the GameObject.
        webServer.GetComponent<Canvas>().enabled = false;
        RawImage qr = Make("QRImage", webServer.transform, typeof(RawImage)).GetComponent<RawImage>();
        TextMeshProUGUI url = Text("UrlText", webServer.transform);

        // The same three 1x1 textures are shared by the background audio player and the video
        // controller.
        Texture2D loop = Blank("loop"), auto = Blank("auto"), random = Blank("random");
        SeconddScreen secondScreen = Make("SeconddScreen", null, typeof(SeconddScreen)).GetComponent<SeconddScreen>();
        // The UIDocument and InitUIToolkit sit on one object, and the document is given the path
        // of its visual tree.
        GameObject ui = Make("UIDocument", null, typeof(UIDocument), typeof(InitUIToolkit));
        ui.GetComponent<UIDocument>().visualTreeAsset = new VisualTreeAsset { path = "UI/Main.uxml" };
        // Field names must match the declared fields exactly, leading underscores included; the
        // spelling of each name follows the component's field, not the object's name.
        Set(ui.GetComponent<InitUIToolkit>(), ("contextMenuButtonTabPrefab", tabMenuPrefab), ("prefabForm", formPrefab),
            ("dialogContainer", dialogs), ("_settingsCanvas", settings), ("_webServerCanvas", webServer.GetComponent<Canvas>()),
            ("_seconddScreen", secondScreen));
        Set(Make("KARAOKECONTROLLER", null, typeof(KARAOKECONTROLLER)).GetComponent<KARAOKECONTROLLER>(), ("panelTitle", panelTitle),
            ("titleKaraoke", title), ("tmp1KaraokeLine", line1), ("tmp2KaraokeLine", line2), ("textCountdown", countdown));
        // The collection controller receives no fields here; the only thing done with it is
        // handing it to FileServer below.
        CollectionController collections = Make("CollectionController", null, typeof(CollectionController)).GetComponent<CollectionController>();
        Set(Make("PlaylistController", null, typeof(PlaylistController)).GetComponent<PlaylistController>(),
            ("dialogCanvas", dialogs), ("dialogPrefab", dialogPrefab), ("nextTrackNameTXT", nextTrack));
        Set(Make("AudioPlayerBackground", null, typeof(AudioPlayerBackground)).GetComponent<AudioPlayerBackground>(),
            ("loopImage", loop), ("autoImage", auto), ("randImage", random));
        // The VideoPlayer and its controller live on one object, and the controller is given that
        // player.
        GameObject video = Make("VideoPlayerController", null, typeof(VideoPlayer), typeof(VideoPlayerController));
        Set(video.GetComponent<VideoPlayerController>(), ("videoPlayer", video.GetComponent<VideoPlayer>()),
            ("loopImage", loop), ("autoImage", auto), ("randImage", random));
        Set(Make("ViewPrefController", null, typeof(ViewPrefController)).GetComponent<ViewPrefController>(),
            ("audioPhoneToggleCoffee", coffeeToggle), ("videoCoffeeToggleAudio", videoAudioToggle), ("showNextTrackTittleToggle", nextTitleToggle),
            ("playlistDelayInput", delayInput), ("scrollSensInput", scrollInput), ("audioFolderText", audioFolderText),
            ("videoFolderText", videoFolderText), ("audioFolderBtn", audioFolderBtn), ("videoFolderBtn", videoFolderBtn),
            ("closeBtn", closeBtn), ("settingsCanvas", settings));
        Set(Make("FileServer", null, typeof(FileServer)).GetComponent<FileServer>(),
            ("collectionController", collections), ("rawImageQR", qr), ("textUtl", url));
        // The FMOD object carries two components, and only AudioSourseChoose receives a field.
        GameObject audio = Make("FMOD", null, typeof(FMODAutoBufferTuner), typeof(AudioSourseChoose));
        Set(audio.GetComponent<AudioSourseChoose>(), ("dropdown", audioOut));

        // Called last, once every object exists and every field above has been set.
        Engine.Play();
    }

    /// <summary>
    /// Dialog's fields are assigned directly, without reflection. Its single button, captioned Ok,
    /// is stored as cancelButton.
    /// </summary>
    static GameObject DialogPrefab()
    {
        GameObject root = Make("Dialog", null, typeof(RectTransform), typeof(Dialog));
        Dialog dialog = root.GetComponent<Dialog>();
        dialog.movingPanel = Make("DialogMovingPanel", root.transform);
        dialog.titleText = Text("DialogTitle", dialog.movingPanel.transform);
        dialog.messageText = Text("DialogMessage", root.transform);
        dialog.cancelButton = TextButton("DialogOkBtn", root.transform, "Ok");
        return root;
    }

    static GameObject FormPrefab()
    {
        // The buttons are wired with persistent listeners that call methods on this form instance.
        GameObject root = Make("AddCollectionForm", null, typeof(RectTransform), typeof(AddExtCollectionFromPrefab));
        AddExtCollectionFromPrefab form = root.GetComponent<AddExtCollectionFromPrefab>();
        // The name caption is created but stored in no field.
        Text("NameTitle", root.transform, "Название:");
        Button folderBtn = TextButton("FolderBtn", root.transform, "Обзор");
        UnityEventTools.AddVoidPersistentListener(folderBtn.onClick, form.OpenFolder);
        UnityEventTools.AddVoidPersistentListener(TextButton("HTTP", root.transform, "HTTP").onClick, form.SetupForHTTP);
        UnityEventTools.AddVoidPersistentListener(TextButton("SFTP", root.transform, "SFTP").onClick, form.SetupForFTP);
        UnityEventTools.AddVoidPersistentListener(TextButton("AddBtn", root.transform, "Добавить").onClick, form.SendRequest);
        UnityEventTools.AddVoidPersistentListener(TextButton("FormCloseBtn", root.transform, "Закрыть").onClick, form.Destroy);
        // Each caption and input field is created inline and stored straight into the matching
        // form field; the folder button is stored as well as wired.
        Set(form, ("urlTMProTextTittle", Text("UrlTitle", root.transform, "URL:")), ("urlTmpro", Input("UrlInput", root.transform)),
            ("nameTmpro", Input("NameInput", root.transform)),
            ("loginTMProTextTittle", Text("LoginTitle", root.transform, "Логин:")), ("loginTmpro", Input("LoginInput", root.transform)),
            ("passwordTMProTextTittle", Text("PasswordTitle", root.transform, "Пароль:")), ("passwordTmpro", Input("PasswordInput", root.transform)),
            ("sftpToggle", Make("SftpToggle", root.transform, typeof(Toggle)).GetComponent<Toggle>()), ("folderBtn", folderBtn));
        return root;
    }

    // The buttons in this order: close, clear, delete, update
    static GameObject TabMenuPrefab()
    {
        // Only the four buttons are created here; no listener is added to any of them.
        GameObject root = Make("TabMenu", null, typeof(RectTransform), typeof(PrefabContextMenu));
        TextButton("MenuCloseBtn", root.transform, "Закрыть");
        TextButton("MenuClearBtn", root.transform, "Очистить");
        TextButton("MenuDeleteBtn", root.transform, "Удалить");
        TextButton("MenuUpdateBtn", root.transform, "Обновить");
        return root;
    }

    /// <summary>
    /// The components are added by the GameObject constructor, and a null parent leaves the object
    /// at the root.
    /// </summary>
    static GameObject Make(string name, Transform parent, params Type[] components)
    {
        GameObject gameObject = new GameObject(name, components);
        gameObject.transform.SetParent(parent);
        return gameObject;
    }

    /// <summary>
    /// Without a text argument the label starts empty, as the lyric and countdown fields do.
    /// </summary>
    static TextMeshProUGUI Text(string name, Transform parent, string text = "")
    {
        TextMeshProUGUI tmp = Make(name, parent, typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        tmp.text = text;
        return tmp;
    }

    /// <summary>
    /// Returns the Button itself; its caption lives on a child created through Text.
    /// </summary>
    static Button TextButton(string name, Transform parent, string text)
    {
        Button button = Make(name, parent, typeof(Button)).GetComponent<Button>();
        Text(name + "Text", button.transform, text);
        return button;
    }

    /// <summary>
    /// Creates a TMP input field on a new object of the given name.
    /// </summary>
    static TMP_InputField Input(string name, Transform parent) => Make(name, parent, typeof(TMP_InputField)).GetComponent<TMP_InputField>();

    /// <summary>
    /// A 1x1 texture whose only role is to carry a name, which the show command prints for
    /// background images.
    /// </summary>
    static Texture2D Blank(string name) => new Texture2D(1, 1) { name = name };

    // The editor's serialized fields, private ones included
    static void Set(Component component, params (string field, object value)[] fields)
    {
        // Private fields are reached through NonPublic. A name with no matching field makes
        // GetField return null, and SetValue then throws NullReferenceException.
        foreach (var (field, value) in fields)
            component.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(component, value);
    }
}
