/*
 * Binds a UI Toolkit document to the karaoke app's controllers. Awake looks up each named element
 * once and stores it in a public field, and Start wires click and value-change callbacks that
 * forward to singletons held in ApplicationData. The component is exposed through the static
 * Instance, so other scripts can reach these elements, rebuild the collection tab strip with
 * UpdateViewFromExternalCollections, or set list scroll speed with SetScrollSens. Each generated
 * tab can open a prefab context menu that clears, deletes or reloads the playlist table behind it
 * and then asks the collection controller to redraw. Three drag handles resize panels by writing
 * percentage sizes, and they share one start-position field and one end handler.
 */
using System.Collections.Generic;
using System.Linq;
using SQL;
using UnityEngine;
using UnityEngine.UIElements;

public class InitUIToolkit : MonoBehaviour
{
    /// <summary>
    /// Set in Awake to the first instance; a later duplicate destroys its own GameObject and leaves
    /// this value unchanged.
    /// </summary>
    public static InitUIToolkit Instance { get; private set; }

    /// <summary>
    /// Root of the UIDocument on this GameObject; every element field below is found under it by
    /// name in Awake, and a field stays null if its name is absent from the layout.
    /// </summary>
    public VisualElement root;
    public TextField searchField;
    public ListView collectionList;
    public VisualElement buttonsCollections;
    public Button collectionCollectionBtn;
    public Button collectionPlusBtn;
    public Button collectionFavouriteBtn;
    public Label TabLabel;

    public ListView playlistList;

    public Button playlistPlaylistBtn;
    public Button playlistVideophoneBtn;
    public Button playlistAudiocoffeeBtn;
    public Button playlistVideocoffeeBtn;

    public VisualElement videoPreview;
    public ProgressBar progressBar;
    public Label currentTime;
    public Label totalTime;

    public Button karaokeStopBtn;
    public Button karaokePlaypauseBtn;
    public Button karaokeReplayBtn;
    public Button settingsBtn;
    public Button karaokeOpenfileBtn;
    public Button remoteBtn;
    public Button secscreenBtn;

    public Button playlistStopBtn;
    public Button playlistToggleBtn;
    public Button playlistStartBtn;
    public Button playlistNextBtn;
    public Button playlistClearBtn;

    public Button videophoneStopBtn;
    public Button videophoneLoopBtn;
    public Button videophoneNextBtn;
    public Button videophoneMuteBtn;

    public Button audiophoneStopBtn;
    public Button audiophoneLoopBtn;
    public Button audiophoneNextBtn;
    public Button audiophoneMuteBtn;
    public Slider audioPhoneSliderVolume;

    public Button tempoMinusBtn;
    public Label tempoValue;
    public Button tempoPlusBtn;
    public VisualElement tempoShow;

    public Button toneMinusBtn;
    public Label toneValue;
    public Button tonePlusBtn;
    public VisualElement toneShow;

    public Slider track1VolumeSlider;
    public Slider track2VolumeSlider;
    public Slider track3VolumeSlider;

    //master
    public Slider MainVolume;

    public Button track1VolumePic;
    public Button track2VolumePic;
    public Button track3VolumePic;

    /// <summary>
    /// Despite its name this is a Label; Awake also hands it to ApplicationData.StringInfo so other
    /// code can write status text into it.
    /// </summary>
    public Label statusbarBtn;

    [SerializeField] GameObject contextMenuButtonTabPrefab;
    /// <summary>
    /// Time of the last unmatched click on the tempo or tone display, in unscaled seconds; reset to
    /// 0 after a double click so the next click starts a new pair.
    /// </summary>
    float lastClickTime = 0f;
    /// <summary>
    /// Maximum gap in seconds between two clicks that still counts as a double click.
    /// </summary>
    const float doubleClickDelay = 0.3f;

    /// <summary>
    /// Parent transform shared by the add-collection form instances and the tab context menus
    /// created from contextMenuButtonTabPrefab.
    /// </summary>
    [SerializeField] GameObject prefabForm;
    [SerializeField] Transform dialogContainer;

    [SerializeField] GameObject _settingsCanvas;
    [SerializeField] Canvas _webServerCanvas;
    [SerializeField] SeconddScreen _seconddScreen;

    public VisualElement resizerBtwPanels;
    public VisualElement resizerBtwPreview;
    public VisualElement resizerBtwLists;

    public VisualElement rightPanel;
    public VisualElement preview;
    public VisualElement playlistPanel;

    /// <summary>
    /// At most one of these is true during a drag; each move handler ignores events unless its own
    /// flag is set, and OnResizeEnd clears all three.
    /// </summary>
    bool isResizingPanels = false;
    bool isResizingPreview = false;
    bool isResizingLists = false;

    /// <summary>
    /// Pointer position and panel size captured at mouse-down; the move handlers measure the whole
    /// drag against these values rather than adding up per-event deltas.
    /// </summary>
    Vector2 startMousePosition;
    float startRightPanelWidth;
    float startPreviewHeight;
    float startPlaylistHeight;

    public Label videoTittleLabel;

    public ListView audioCollectionList;

    public VisualElement clearSearchFieldBtn;

    void Awake()
    {
        // Singleton guard: a second component destroys its whole GameObject and returns before
        // touching any element, so only the first instance reaches Start and wires callbacks.
        if (Instance != null && Instance != this) {
            Destroy(gameObject);
            return;
        }
        Instance = this;

        // Requires a UIDocument on the same GameObject. Awake runs before any Start, so the
        // lookups below are ready by the time Start registers callbacks.
        root = GetComponent<UIDocument>().rootVisualElement;

        searchField = root.Q<TextField>("searchField");
        collectionList = root.Q<ListView>("collection-list");
        buttonsCollections = root.Q<VisualElement>("ButtonsCollections");
        collectionCollectionBtn = root.Q<Button>("collection-collection-btn");
        collectionPlusBtn = root.Q<Button>("collection-plus-btn");
        collectionFavouriteBtn = root.Q<Button>("collection-favoutite-btn");
        TabLabel = root.Q<Label>("TabLabel");
        playlistList = root.Q<ListView>("playlist-list");
        playlistPlaylistBtn = root.Q<Button>("playlist-playlist-btn");
        playlistVideophoneBtn = root.Q<Button>("playlist-videophone-btn");
        playlistAudiocoffeeBtn = root.Q<Button>("playlist-audiocoffee-btn");
        playlistVideocoffeeBtn = root.Q<Button>("playlist-videocoffee-btn");
        // videoPreview and preview (below) both query the name Preview, and Q returns the first
        // match, so the two fields refer to the same element.
        videoPreview = root.Q<VisualElement>("Preview");
        progressBar = root.Q<ProgressBar>("ProgressBar");
        currentTime = root.Q<Label>("currentTime");
        totalTime = root.Q<Label>("totalTime");
        karaokeStopBtn = root.Q<Button>("karaoke-stop-btn");
        karaokePlaypauseBtn = root.Q<Button>("karaoke-playpause-btn");
        karaokeReplayBtn = root.Q<Button>("karaoke-replay-btn");
        karaokeOpenfileBtn = root.Q<Button>("karaoke-openfile-btn");
        settingsBtn = root.Q<Button>("settings-btn");
        remoteBtn = root.Q<Button>("remote-btn");
        secscreenBtn = root.Q<Button>("secscreen-btn");
        playlistStopBtn = root.Q<Button>("playlist-stop-btn");
        playlistToggleBtn = root.Q<Button>("playlist-toggle-btn");
        playlistStartBtn = root.Q<Button>("playlist-start-btn");
        playlistNextBtn = root.Q<Button>("playlist-next-btn");
        playlistClearBtn = root.Q<Button>("playlist-clear-btn");
        videophoneStopBtn = root.Q<Button>("videophone-stop-btn");
        videophoneLoopBtn = root.Q<Button>("videophone-loop-btn");
        videophoneNextBtn = root.Q<Button>("videophone-next-btn");
        videophoneMuteBtn = root.Q<Button>("videophone-mute-btn");
        audiophoneStopBtn = root.Q<Button>("audiophone-stop-btn");
        audiophoneLoopBtn = root.Q<Button>("audiophone-loop-btn");
        audiophoneNextBtn = root.Q<Button>("audiophone-next-btn");
        audiophoneMuteBtn = root.Q<Button>("audiophone-mute-btn");
        audioPhoneSliderVolume = root.Q<Slider>("SliderVolume");
        tempoMinusBtn = root.Q<Button>("tempo-minus-btn");
        tempoValue = root.Q<Label>("tempo-value");
        tempoPlusBtn = root.Q<Button>("tempo-plus-btn");
        tempoShow = root.Q<VisualElement>("TempoShow");
        toneMinusBtn = root.Q<Button>("tone-minus-btn");
        toneValue = root.Q<Label>("tone-value");
        tonePlusBtn = root.Q<Button>("tone-plus-btn");
        toneShow = root.Q<VisualElement>("ToneShow");
        track1VolumeSlider = root.Q<Slider>("track1-volume-slider");
        track2VolumeSlider = root.Q<Slider>("track2-volume-slider");
        track3VolumeSlider = root.Q<Slider>("track3-volume-slider");
        MainVolume = root.Q<Slider>("MainVolume");
        track1VolumePic = root.Q<Button>("track1-volume-pic");
        track2VolumePic = root.Q<Button>("track2-volume-pic");
        track3VolumePic = root.Q<Button>("track3-volume-pic");
        statusbarBtn = root.Q<Label>("statusbar-btn");

        ApplicationData.StringInfo = statusbarBtn;

        rightPanel = root.Q<VisualElement>("RightPanel");
        preview = root.Q<VisualElement>("Preview");
        playlistPanel = root.Q<VisualElement>("PlaylistPanel");

        resizerBtwPanels = root.Q<VisualElement>("ResizerBtwPanels");
        resizerBtwPreview = root.Q<VisualElement>("ResizerBtwPreview");
        resizerBtwLists = root.Q<VisualElement>("ResizerBtwLists");

        audioCollectionList = root.Q<ListView>("audioCollectionList");

        videoTittleLabel = root.Q<Label>("VideoTittleLabel");
        clearSearchFieldBtn = root.Q<VisualElement>("ClearSearchFieldBtn");
    }

    /// <summary>
    /// Sets the mouse-wheel step of the ScrollView inside each of the three ListViews; it must be
    /// called after Awake, because the list fields are null before then.
    /// </summary>
    public void SetScrollSens(float sens) {
        collectionList.Q<ScrollView>().mouseWheelScrollSize = sens;
        playlistList.Q<ScrollView>().mouseWheelScrollSize = sens;
        audioCollectionList.Q<ScrollView>().mouseWheelScrollSize = sens;
    }

    void Start()
    {
        ApplicationData.activeSearchfocus = true;

        karaokeStopBtn.clicked += () =>
        {
            ApplicationData.KARAOKECONTROLLER.StopBtn(false, true);
        };

        karaokePlaypauseBtn.clicked += () =>
        {
            ApplicationData.KARAOKECONTROLLER.PlayPause(false);
        };

        karaokeReplayBtn.clicked += () =>
        {
            ApplicationData.KARAOKECONTROLLER.RestartKFN();
        };

        karaokeOpenfileBtn.clicked += ApplicationData.KARAOKECONTROLLER.PushBtnOpenFile;

        settingsBtn.clicked += () =>
        {
            _settingsCanvas.SetActive(true);
            ApplicationData.collectionController.FlagOpenSettings();
        };

        remoteBtn.clicked += () =>
        {
            _webServerCanvas.enabled = true;
        };

        secscreenBtn.clicked += () =>
        {
            _seconddScreen.ToggleSecondDisplay(secscreenBtn);
        };

        playlistStopBtn.clicked += () =>
        {
            ApplicationData.playlistController.StopPlaylist(true);
            // The start button's active class marks a running playlist: the start handler adds it
            // and this handler removes it.
            playlistStartBtn.RemoveFromClassList("active");
        };

        // Chooses the call from ApplicationData.playPlaylist rather than from the button's own
        // state, so the toggle follows whatever that flag holds at click time.
        playlistToggleBtn.clicked += () =>
        {
            if (ApplicationData.playPlaylist)
            {
                ApplicationData.playlistController.ToggleOffPlaylist();
            }
            else
            {
                ApplicationData.playlistController.ToggleOnPlaylist();
            }
        };

        playlistStartBtn.clicked += () =>
        {
            // The class is added before the forced start, so the button shows as active even while
            // the start call is still running.
            playlistStartBtn.AddToClassList("active");
            ApplicationData.playlistController.StartPlaylistForced();
        };

        playlistNextBtn.clicked += () =>
        {
            ApplicationData.playlistController.NextTrack(true);
        };

        playlistClearBtn.clicked += () =>
        {
            ApplicationData.collectionController.ClearPlaylist();
        };

        videophoneStopBtn.clicked += () =>
        {
            ApplicationData.videoPlayerBackground.StopPlaylist();
        };

        videophoneLoopBtn.clicked += () =>
        {
            ApplicationData.videoPlayerBackground.SetVideoPhoneModePlaying(videophoneLoopBtn);
        };

        videophoneNextBtn.clicked += () =>
        {
            ApplicationData.videoPlayerBackground.PlayNext();
        };

        // Reads the button's active class at click time and copies it into the video toggle's
        // isOn; this handler does not change the class itself.
        videophoneMuteBtn.clicked += () =>
        {
            if (videophoneMuteBtn.ClassListContains("active"))
            {
                ApplicationData.viewPrefController.videoCoffeeToggleAudio.isOn = true;
            }
            else
            {
                ApplicationData.viewPrefController.videoCoffeeToggleAudio.isOn = false;
            }
        };

        // The saved volume is applied before the change callback is registered below, so setting
        // the slider value fires nothing here and SetVolume has to be called directly.
        if (PlayerPrefs.HasKey("AudioPhoneVolume"))
        {
            audioPhoneSliderVolume.value = PlayerPrefs.GetFloat("AudioPhoneVolume");
            ApplicationData.audioSourceBackground.SetVolume(PlayerPrefs.GetFloat("AudioPhoneVolume"));
        }

        audioPhoneSliderVolume.RegisterValueChangedCallback(evt =>
        {
            ApplicationData.audioSourceBackground.SetVolume(evt.newValue);
        });

        audiophoneStopBtn.clicked += () =>
        {
            ApplicationData.audioSourceBackground.StopPlay();
        };

        audiophoneLoopBtn.clicked += () =>
        {
            ApplicationData.audioSourceBackground.SetAudioPhoneModePlaying(audiophoneLoopBtn);
        };

        audiophoneNextBtn.clicked += () =>
        {
            ApplicationData.audioSourceBackground.NextTrack();
        };

        // Same class-to-toggle mapping as the video mute button, but both branches also call
        // audioPhoneCoffeeBreakeToggleChoose after setting isOn.
        audiophoneMuteBtn.clicked += () =>
        {
            if (audiophoneMuteBtn.ClassListContains("active"))
            {
                ApplicationData.viewPrefController.audioPhoneToggleCoffee.isOn = true;
                ApplicationData.viewPrefController.audioPhoneCoffeeBreakeToggleChoose();
            }
            else
            {
                ApplicationData.viewPrefController.audioPhoneToggleCoffee.isOn = false;
                ApplicationData.viewPrefController.audioPhoneCoffeeBreakeToggleChoose();
            }
        };

        // Each speaker picture solos its track: its slider goes to 1 and the other two go to 0.
        // Setting a slider value raises its change event when the value differs, so the callbacks
        // below push the new volumes to the audio objects.
        track1VolumePic.clicked += () => {
            track1VolumeSlider.value = 1f;
            track2VolumeSlider.value = 0f;
            track3VolumeSlider.value = 0f;
        };
        track2VolumePic.clicked += () => {
            track2VolumeSlider.value = 1f;
            track1VolumeSlider.value = 0f;
            track3VolumeSlider.value = 0f;
        };
        track3VolumePic.clicked += () => {
            track3VolumeSlider.value = 1f;
            track1VolumeSlider.value = 0f;
            track2VolumeSlider.value = 0f;
        };

        // Slider n drives _allAudioObjects[n-1], scaled by the master volume; the Count check
        // skips songs with fewer tracks. Example: slider 0.5 with masterVolume 0.8 gives a source
        // volume of 0.4.
        track1VolumeSlider.RegisterValueChangedCallback(evt =>
        {
            if (ApplicationData.KARAOKECONTROLLER._allAudioObjects.Count > 0)
            {   
                ApplicationData.KARAOKECONTROLLER._allAudioObjects[0].volume = evt.newValue * ApplicationData.masterVolume;
            }
        });
        track2VolumeSlider.RegisterValueChangedCallback(evt =>
        {
            if (ApplicationData.KARAOKECONTROLLER._allAudioObjects.Count > 1)
            {   
                ApplicationData.KARAOKECONTROLLER._allAudioObjects[1].volume = evt.newValue * ApplicationData.masterVolume;
            }
        });
        track3VolumeSlider.RegisterValueChangedCallback(evt =>
        {
            if (ApplicationData.KARAOKECONTROLLER._allAudioObjects.Count > 2)
            {   
                ApplicationData.KARAOKECONTROLLER._allAudioObjects[2].volume = evt.newValue * ApplicationData.masterVolume;
            }
        });

        // Defaults to 1.0 when nothing is saved. As with the background volume, this assignment
        // happens before the callback exists, so masterVolume is copied by hand on the next line.
        MainVolume.value = PlayerPrefs.HasKey("MainVolume") ? PlayerPrefs.GetFloat("MainVolume") : 1.0f;
        ApplicationData.masterVolume = MainVolume.value;

        // A master change stores the new factor, lets the controller's UpdateVolume reapply it to
        // the tracks, and saves the value to PlayerPrefs for the next run.
        MainVolume.RegisterValueChangedCallback(evt =>
        {
            ApplicationData.masterVolume = evt.newValue;

            ApplicationData.KARAOKECONTROLLER.UpdateVolume();

            PlayerPrefs.SetFloat("MainVolume", evt.newValue);
        });

        tonePlusBtn.clicked += () =>
        {
            ApplicationData.KARAOKECONTROLLER.IncreasePitch();
        };
        toneMinusBtn.clicked += () =>
        {
            ApplicationData.KARAOKECONTROLLER.DecreasePitch();
        };
        // The tone and tempo displays take plain clicks; their handlers turn two clicks within
        // doubleClickDelay into a reset.
        toneShow.RegisterCallback<ClickEvent>(OnToneShowClicked);

        tempoPlusBtn.clicked += () =>
        {
            ApplicationData.KARAOKECONTROLLER.IncreaseSpeed();
        };
        tempoMinusBtn.clicked += () =>
        {
            ApplicationData.KARAOKECONTROLLER.DecreaseSpeed();
        };
        tempoShow.RegisterCallback<ClickEvent>(OnTempoShowClicked);

        // Mouse-down on the progress bar is passed straight to the controller, which receives the
        // whole event including its position.
        progressBar.RegisterCallback<MouseDownEvent>(ApplicationData.KARAOKECONTROLLER.OnProgressBarClick);

        RegisterResizers();

        // Loads the local collection, clears the search text and moves the selected class to this
        // button. The query covers every Button in the whole document, and ToList snapshots the
        // results before the loop edits their class lists.
        collectionCollectionBtn.clicked += () =>
        {
            ApplicationData.collectionController.LoadLocalCollection();
            searchField.value = "";
            foreach (Button classicbtn in root.Query<Button>(null, "selected").ToList())
            {
                classicbtn.RemoveFromClassList("selected");
            }
            collectionCollectionBtn.AddToClassList("selected");

            // The caption is a fixed string for the built-in collection; generated tabs show their
            // playlist name instead.
            TabLabel.text = "КОЛЛЕКЦИЯ";
        };
        collectionFavouriteBtn.clicked += () =>
        {
            ApplicationData.collectionController.LoadFavouriteCollection();
            searchField.value = "";
            foreach (Button classicbtn in root.Query<Button>(null, "selected").ToList())
            {
                classicbtn.RemoveFromClassList("selected");
            }
            collectionFavouriteBtn.AddToClassList("selected");

            TabLabel.text = "ИЗБРАННОЕ";
        };

        // Spawns a new form under dialogContainer on each click and configures it with
        // SetupForFolder; the prefab must carry AddExtCollectionFromPrefab, or GetComponent
        // returns null.
        collectionPlusBtn.clicked += () =>
        {
            GameObject newFormInstance = Instantiate(prefabForm, dialogContainer);

            AddExtCollectionFromPrefab addExtCollectionFromPrefab = newFormInstance.GetComponent<AddExtCollectionFromPrefab>();
            addExtCollectionFromPrefab.SetupForFolder();
        };

        // The clear control is a plain VisualElement with no clicked event, so mouse-down is used
        // instead.
        clearSearchFieldBtn.RegisterCallback<MouseDownEvent>(evt =>
        {
            searchField.value = "";
        });
    }

    /// <summary>
    /// Rebuilds the tab strip from ApplicationData.globalKaraokeLists: the two built-in buttons
    /// first, one generated button per list, then the plus button last. Clear only detaches
    /// children, and the fields still hold the built-in buttons, so they can be added again. Ends
    /// by asking the collection controller to reinitialise its list view.
    /// </summary>
    public void UpdateViewFromExternalCollections()
    {
        buttonsCollections.Clear();

        buttonsCollections.Add(collectionCollectionBtn);
        buttonsCollections.Add(collectionFavouriteBtn);

        foreach (Playlist extKaraokeList in ApplicationData.globalKaraokeLists)
        {
            Button newButton = new Button();

            newButton.text = extKaraokeList.playlistInfo.Name;
            newButton.tooltip = extKaraokeList.playlistInfo.Name;

            // Each tab gets its own absolutely positioned label, added to root rather than to the
            // button so it can draw over other elements; it stays hidden until the pointer enters
            // the button.
            Label tooltip = new Label(extKaraokeList.playlistInfo.Name);
            tooltip.style.display = DisplayStyle.None;
            tooltip.style.position = Position.Absolute;
            tooltip.style.backgroundColor = new Color(0.1f, 0.1f, 0.1f, 0.9f);
            tooltip.style.color = Color.white;
            tooltip.style.paddingBottom = 10;
            tooltip.style.paddingLeft = 10;
            tooltip.style.paddingRight = 10;
            tooltip.style.paddingTop = 10;

            // On enter, the label is shown at the pointer's position in panel coordinates.
            newButton.RegisterCallback<MouseEnterEvent>(evt =>
            {
                tooltip.style.display = DisplayStyle.Flex;
                tooltip.style.left = evt.mousePosition.x;
                tooltip.style.top = evt.mousePosition.y;
            });

            newButton.RegisterCallback<MouseLeaveEvent>(evt =>
            {
                tooltip.style.display = DisplayStyle.None;
            });
            
            // The lambda captures this iteration's extKaraokeList and newButton, so each tab loads
            // and labels its own playlist. Here selection is cleared only among the strip's
            // children, and the built-in collection button is also unmarked explicitly.
            newButton.clicked += () =>
            {
                searchField.value = "";

                ApplicationData.collectionController.UpdateViewFromExternalCollections(extKaraokeList.playlistInfo.Name);

                foreach (VisualElement child in buttonsCollections.Children())
                {
                    child.RemoveFromClassList("selected");
                }

                newButton.AddToClassList("selected");
                collectionCollectionBtn.RemoveFromClassList("selected");

                TabLabel.text = extKaraokeList.playlistInfo.Name;
            };

            // The right mouse button (index 1) opens the tab's context menu. The position first
            // goes through PanelToScreenWithoutInverse, then ShowContextMenuButtonTab flips y, and
            // propagation stops so the press goes no further.
            newButton.RegisterCallback<MouseDownEvent>(evt =>
            {
                if (evt.button == 1)
                {
                    ShowContextMenuButtonTab(ApplicationData.collectionController.PanelToScreenWithoutInverse(evt.mousePosition), newButton, tooltip, extKaraokeList.playlistInfo.Name);
                    evt.StopPropagation();
                }
            });

            buttonsCollections.Add(newButton);
            root.Add(tooltip);
        }

        // Added after the loop so the plus button always ends the strip.
        buttonsCollections.Add(collectionPlusBtn);
        ApplicationData.collectionController.InitializeListViewCollection();
    }

    /// <summary>
    /// Creates a context menu from a uGUI prefab for one playlist tab and returns it. The prefab's
    /// Buttons are taken in hierarchy order: index 0 closes, 1 empties the table, 2 deletes the
    /// playlist and its tab, and 3 reloads from the playlist's source. Each action destroys the
    /// menu when it finishes.
    /// </summary>
    public GameObject ShowContextMenuButtonTab(Vector2 position, Button button, Label label, string tableName) {
        GameObject menu = Instantiate(contextMenuButtonTabPrefab, dialogContainer);
        RectTransform menuRect = menu.GetComponent<RectTransform>();
        // Screen y grows upwards while the incoming y grows downwards, so y is flipped and the
        // menu is shifted by a sixth of its size. Example: Screen.height 1080, position (200, 300)
        // and a 120 by 60 menu give (220, 790).
        float invertedY = Screen.height - position.y;
        Vector2 newPosition = new Vector2(position.x + menuRect.rect.width / 6f, invertedY + menuRect.rect.height / 6f);
        menuRect.position = newPosition;
        UnityEngine.UI.Button[] allClickableButtons = menu.GetComponentsInChildren<UnityEngine.UI.Button>();

        Playlist clickedKarList = null;
        // Finds the playlist by name; when names repeat, the last match wins because the loop does
        // not break.
        foreach (Playlist extKaraokeList in ApplicationData.globalKaraokeLists)
        {
            if (extKaraokeList.playlistInfo.Name == tableName)
            {
                clickedKarList = extKaraokeList;
            }
        }

        // Clear: the stored table is emptied first, then the in-memory list, and the view is
        // rebuilt from it.
        allClickableButtons[1].onClick.AddListener(async () =>
        {
            await PlaylistStatic.ClearTable(tableName);
            clickedKarList.list.Clear();
            ApplicationData.collectionController.InitializeListViewCollection();
            Destroy(menu);
        });

        // Delete: the tab button and its tooltip label leave the UI before the awaited database
        // calls; then the info row and the table are removed, and every global list with that name
        // is dropped.
        allClickableButtons[2].onClick.AddListener(async () =>
        {
            button.RemoveFromHierarchy();
            label.RemoveFromHierarchy();

            await PlaylistsInfo.DeletePlaylistInfo(tableName);
            await PlaylistStatic.DeleteTable(tableName);
            ApplicationData.globalKaraokeLists.RemoveAll(x => x.playlistInfo.Name == tableName);
            ApplicationData.collectionController.InitializeListViewCollection();

            Destroy(menu);
        });

        allClickableButtons[0].onClick.AddListener(() =>
        {
            Destroy(menu);
        });

        // Type 0 lists get no reload action, so button 3 is hidden; types 1 and 2 reload through
        // different Playlist constructors and load calls.
        if (clickedKarList.playlistInfo.Type != 0) {
            allClickableButtons[3].onClick.AddListener(async () =>
            {
                Playlist _playlist = null;

                if (clickedKarList.playlistInfo.Type == 1)
                {
                    _playlist = new Playlist(
                        clickedKarList.playlistInfo.Url,
                        clickedKarList.playlistInfo.Login,
                        clickedKarList.playlistInfo.Password,
                        "_playlist"

                    );
                    await _playlist.LoginAndLoadDataAsync();
                }
                else if (clickedKarList.playlistInfo.Type == 2)
                {
                    _playlist = new Playlist(
                        clickedKarList.playlistInfo.Url,
                        clickedKarList.playlistInfo.Login,
                        clickedKarList.playlistInfo.Password,
                        "_playlist",
                        true
                    );

                    await _playlist.LoginAndLoadDataSFTPAsync();
                }

                // The loaded tracks are written to the table, and the in-memory list is then
                // refilled from the table rather than from _playlist, so it matches what was
                // stored.
                await PlaylistStatic.UpdateTable(tableName, _playlist.list, false);
                clickedKarList.list.Clear();
                clickedKarList.list.AddRange(await PlaylistStatic.GetTracksAsync(tableName));
                ApplicationData.collectionController.InitializeListViewCollection();

                Destroy(menu);
            });
        }
        else
        {
            allClickableButtons[3].gameObject.SetActive(false);
        }
        return menu;
    }

    /// <summary>
    /// Counts as a double click when this click falls within doubleClickDelay of the previous one,
    /// using unscaled time so time scale has no effect. Example: clicks at 5.00 and 5.25 differ by
    /// 0.25, so ResetSpeed runs and lastClickTime becomes 0; a third click at 5.40 then only
    /// records its time.
    /// </summary>
    void OnTempoShowClicked(ClickEvent evt)
    {
        float currentTime = Time.unscaledTime;
        if (currentTime - lastClickTime <= doubleClickDelay)
        {
            OnTempoShowDoubleClick(evt);
            lastClickTime = 0f;
        }
        else
        {
            lastClickTime = currentTime;
        }
    }
    /// <summary>
    /// Same pairing logic as the tempo handler, resetting pitch instead, and it writes the same
    /// lastClickTime field.
    /// </summary>
    void OnToneShowClicked(ClickEvent evt)
    {
        float currentTime = Time.unscaledTime;
        if (currentTime - lastClickTime <= doubleClickDelay)
        {
            OnToneShowDoubleClick(evt);
            lastClickTime = 0f;
        }
        else
        {
            lastClickTime = currentTime;
        }
    }

    void OnToneShowDoubleClick(ClickEvent evt)
    {
        ApplicationData.KARAOKECONTROLLER.ResetPitch();
    }

    void OnTempoShowDoubleClick(ClickEvent evt)
    {
        ApplicationData.KARAOKECONTROLLER.ResetSpeed();
    }

//resizers
    void RegisterResizers() {
        resizerBtwPanels.RegisterCallback<MouseDownEvent>(OnResizePanelsStart);
        resizerBtwPanels.RegisterCallback<MouseMoveEvent>(OnResizePanels);
        resizerBtwPanels.RegisterCallback<MouseUpEvent>(OnResizeEnd);

        resizerBtwPreview.RegisterCallback<MouseDownEvent>(OnResizePreviewStart);
        resizerBtwPreview.RegisterCallback<MouseMoveEvent>(OnResizePreview);
        resizerBtwPreview.RegisterCallback<MouseUpEvent>(OnResizeEnd);

        resizerBtwLists.RegisterCallback<MouseDownEvent>(OnResizeListsStart);
        resizerBtwLists.RegisterCallback<MouseMoveEvent>(OnResizeLists);
        resizerBtwLists.RegisterCallback<MouseUpEvent>(OnResizeEnd);
    }

    /// <summary>
    /// Only the left button starts a drag. Capturing the mouse sends later move and up events to
    /// the handle even after the pointer leaves its thin area.
    /// </summary>
    private void OnResizePanelsStart(MouseDownEvent evt)
    {
        if (evt.button != 0) return;

        isResizingPanels = true;

        startMousePosition = evt.mousePosition;
        startRightPanelWidth = rightPanel.resolvedStyle.width;

        resizerBtwPanels.CaptureMouse();
        evt.StopPropagation();
    }

    /// <summary>
    /// The right panel sits to the right of the handle, so dragging left (negative deltaX) widens
    /// it. Width is stored as a percentage of the parent with a 10% floor. Example: start width 400
    /// in a 1600-wide parent and a drag 80 left give 480, or 30%; a drag 300 right gives 100, or
    /// 6.25%, which is raised to 10%.
    /// </summary>
    private void OnResizePanels(MouseMoveEvent evt)
    {
        if (!isResizingPanels) return;

        float deltaX = evt.mousePosition.x - startMousePosition.x;
        float newRightWidth = startRightPanelWidth - deltaX;
        float containerWidth = rightPanel.parent.resolvedStyle.width;
        float newRightWidthPercentage = (newRightWidth / containerWidth) * 100f;
        newRightWidthPercentage = Mathf.Max(newRightWidthPercentage, 10);
        rightPanel.style.width = Length.Percent(newRightWidthPercentage);

        evt.StopPropagation();
    }

    private void OnResizePreviewStart(MouseDownEvent evt)
    {
        if (evt.button != 0) return;

        isResizingPreview = true;

        startMousePosition = evt.mousePosition;
        startPreviewHeight = preview.resolvedStyle.height;

        resizerBtwPreview.CaptureMouse();
        evt.StopPropagation();
    }

    /// <summary>
    /// Dragging down grows the preview. The result goes to minHeight, not height, as a percentage
    /// of the parent with a 10% floor.
    /// </summary>
    private void OnResizePreview(MouseMoveEvent evt)
    {
        if (!isResizingPreview) return;

        float deltaY = evt.mousePosition.y - startMousePosition.y;
        float newPreviewHeight = startPreviewHeight + deltaY;
        float containerHeight = preview.parent.resolvedStyle.height;
        float newPreviewHeightPercentage = (newPreviewHeight / containerHeight) * 100f;
        newPreviewHeightPercentage = Mathf.Max(newPreviewHeightPercentage, 10);
        preview.style.minHeight = Length.Percent(newPreviewHeightPercentage);

        evt.StopPropagation();
    }

    private void OnResizeListsStart(MouseDownEvent evt)
    {
        if (evt.button != 0) return;

        isResizingLists = true;

        startMousePosition = evt.mousePosition;
        startPlaylistHeight = playlistPanel.resolvedStyle.height;

        resizerBtwLists.CaptureMouse();
        evt.StopPropagation();
    }

    /// <summary>
    /// The playlist panel lies below the handle, so dragging up (negative deltaY) makes it taller;
    /// the height is stored as a percentage of the parent, at least 10%.
    /// </summary>
    private void OnResizeLists(MouseMoveEvent evt)
    {
        if (!isResizingLists) return;

        float deltaY = evt.mousePosition.y - startMousePosition.y;
        float newPlaylistHeight = startPlaylistHeight - deltaY;
        float containerHeight = playlistPanel.parent.resolvedStyle.height;
        float newPlaylistHeightPercentage = (newPlaylistHeight / containerHeight) * 100f;
        newPlaylistHeightPercentage = Mathf.Max(newPlaylistHeightPercentage, 10);
        playlistPanel.style.height = Length.Percent(newPlaylistHeightPercentage);

        evt.StopPropagation();
    }

    /// <summary>
    /// One handler ends any drag: it clears all three flags and calls ReleaseMouse on each handle,
    /// whichever one started the drag.
    /// </summary>
    private void OnResizeEnd(MouseUpEvent evt)
    {
        isResizingPanels = false;
        isResizingPreview = false;
        isResizingLists = false;

        resizerBtwPanels.ReleaseMouse();
        resizerBtwPreview.ReleaseMouse();
        resizerBtwLists.ReleaseMouse();

        evt.StopPropagation();
    }
}
