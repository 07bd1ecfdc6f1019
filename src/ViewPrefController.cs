/*
 * Loads the saved preferences into ApplicationData at Start, shows them in the window and wires
 * each control to update both ApplicationData and PlayerPrefs. Awake registers the instance so
 * other components can reach its toggles in their Start, as VideoPlayerController does when it
 * adds its mute listener to videoCoffeeToggleAudio. The saved audio and video folders are loaded
 * last, which fills the background file lists and starts both background playlists. ApplySettings
 * pushes remote values through the same listeners.
 */
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Окно настроек: значения хранятся в PlayerPrefs и применяются при запуске
public class ViewPrefController : MonoBehaviour
{
    public Toggle audioPhoneToggleCoffee;
    public Toggle videoCoffeeToggleAudio;
    [SerializeField] private Toggle showNextTrackTittleToggle;
    [SerializeField] private TMP_InputField playlistDelayInput;
    [SerializeField] private TMP_InputField scrollSensInput;
    [SerializeField] private TextMeshProUGUI audioFolderText;
    [SerializeField] private TextMeshProUGUI videoFolderText;
    [SerializeField] private Button audioFolderBtn;
    [SerializeField] private Button videoFolderBtn;
    [SerializeField] private Button closeBtn;
    [SerializeField] private GameObject settingsCanvas;

    void Awake()
    {
        ApplicationData.viewPrefController = this;
    }

    void Start()
    {
        // Defaults when nothing is saved: delay 5000, next-title on, sensitivity 18, both audio
        // toggles on and no folders.
        ApplicationData.playlistDelay = PlayerPrefs.GetInt("PlaylistDelay", 5000);
        ApplicationData.showNextTrackTittle = PlayerPrefs.GetInt("ShowNextTrackTittle", 1) == 1;
        ApplicationData.scrollSens = PlayerPrefs.GetFloat("ScrollSens", 18f);
        ApplicationData.audioPhoneCoffeeBreakeToggle = PlayerPrefs.GetInt("AudioPhoneCoffeeBreake", 1) == 1;
        ApplicationData.videoPhoneAudioToggle = PlayerPrefs.GetInt("VideoPhoneAudio", 1) == 1;
        ApplicationData.audioPhoneFolder = PlayerPrefs.GetString("AudioPhoneFolder", "");
        ApplicationData.videoPhoneFolder = PlayerPrefs.GetString("VideoPhoneFolder", "");

        playlistDelayInput.text = ApplicationData.playlistDelay.ToString();
        // Invariant culture writes 18.5 with a dot, matching the invariant parse in the listener
        // below.
        scrollSensInput.text = ApplicationData.scrollSens.ToString(CultureInfo.InvariantCulture);
        // WithoutNotify stops any listeners that other components may already have attached from
        // running while the saved values are shown.
        showNextTrackTittleToggle.SetIsOnWithoutNotify(ApplicationData.showNextTrackTittle);
        audioPhoneToggleCoffee.SetIsOnWithoutNotify(ApplicationData.audioPhoneCoffeeBreakeToggle);
        videoCoffeeToggleAudio.SetIsOnWithoutNotify(ApplicationData.videoPhoneAudioToggle);
        InitUIToolkit.Instance.SetScrollSens(ApplicationData.scrollSens);

        playlistDelayInput.onEndEdit.AddListener(text =>
        {
            // Text that is not an integer is ignored and the previous delay is kept; no range is
            // checked.
            if (int.TryParse(text, out int delay))
            {
                ApplicationData.playlistDelay = delay;
                PlayerPrefs.SetInt("PlaylistDelay", delay);
            }
        });
        scrollSensInput.onEndEdit.AddListener(text =>
        {
            if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float sens))
            {
                ApplicationData.scrollSens = sens;
                PlayerPrefs.SetFloat("ScrollSens", sens);
                InitUIToolkit.Instance.SetScrollSens(sens);
            }
        });
        showNextTrackTittleToggle.onValueChanged.AddListener(isOn =>
        {
            ApplicationData.showNextTrackTittle = isOn;
            PlayerPrefs.SetInt("ShowNextTrackTittle", isOn ? 1 : 0);
        });
        videoCoffeeToggleAudio.onValueChanged.AddListener(isOn =>
        {
            ApplicationData.videoPhoneAudioToggle = isOn;
            PlayerPrefs.SetInt("VideoPhoneAudio", isOn ? 1 : 0);
        });
        // The value argument is ignored; the method reads the toggle itself.
        audioPhoneToggleCoffee.onValueChanged.AddListener(isOn => audioPhoneCoffeeBreakeToggleChoose());
        audioFolderBtn.onClick.AddListener(ChooseAudioFolder);
        videoFolderBtn.onClick.AddListener(ChooseVideoFolder);
        closeBtn.onClick.AddListener(() =>
        {
            settingsCanvas.SetActive(false);
            ApplicationData.nowInSettings = false;
        });

        // Runs after the toggle flags are loaded, because loading the audio folder also applies
        // the coffee-break toggle.
        LoadAudioFolder();
        LoadVideoFolder();
    }

    // Настройки с веб-пульта: как если бы их изменили в этом окне
    public void ApplySettings(FileServer.SettingsData data)
    {
        playlistDelayInput.text = data.playlistDelay.ToString();
        // Setting text does not raise onEndEdit, so it is invoked here to reuse the parse-and-save
        // listener.
        playlistDelayInput.onEndEdit.Invoke(playlistDelayInput.text);
        scrollSensInput.text = data.scrollSens.ToString(CultureInfo.InvariantCulture);
        scrollSensInput.onEndEdit.Invoke(scrollSensInput.text);
        // Setting isOn raises onValueChanged only when the value changes, so unchanged settings
        // are not rewritten.
        showNextTrackTittleToggle.isOn = data.showNextTrackTittle;
        videoCoffeeToggleAudio.isOn = data.videoPhoneAudio;
        audioPhoneToggleCoffee.isOn = data.audioPhoneCoffeeBreake;
    }

    // Музыка между песнями: включена - звучит, пока не идёт караоке
    public void audioPhoneCoffeeBreakeToggleChoose()
    {
        ApplicationData.audioPhoneCoffeeBreakeToggle = audioPhoneToggleCoffee.isOn;
        PlayerPrefs.SetInt("AudioPhoneCoffeeBreake", audioPhoneToggleCoffee.isOn ? 1 : 0);

        if (audioPhoneToggleCoffee.isOn && !ApplicationData.KARAOKECONTROLLER.isPlaying)
        {
            ApplicationData.audioSourceBackground.ForceUnmute();
        }
        else
        {
            ApplicationData.audioSourceBackground.ForceMute();
        }
    }

    async void ChooseAudioFolder()
    {
        string folder = await FilePickerQuAn.OpenFolderDialogAsync("mp3");
        // An empty or null result, such as from a cancelled dialog, keeps the previous folder.
        if (string.IsNullOrEmpty(folder)) return;

        ApplicationData.audioPhoneFolder = folder;
        PlayerPrefs.SetString("AudioPhoneFolder", folder);
        LoadAudioFolder();
    }

    async void ChooseVideoFolder()
    {
        string folder = await FilePickerQuAn.OpenFolderDialogAsync("mp4");
        if (string.IsNullOrEmpty(folder)) return;

        ApplicationData.videoPhoneFolder = folder;
        PlayerPrefs.SetString("VideoPhoneFolder", folder);
        LoadVideoFolder();
    }

    void LoadAudioFolder()
    {
        string folder = ApplicationData.audioPhoneFolder;
        audioFolderText.text = folder;
        // With no folder only the label is updated; the earlier file list and playlist are left as
        // they were.
        if (string.IsNullOrEmpty(folder)) return;

        // mp3 and wav files are merged into one list sorted by full path. The playlist then
        // restarts, and the toggle decides whether it is heard.
        ApplicationData.audioBackgroundFiles = ApplicationData.FindAllExtFiles(folder, "mp3")
            .Concat(ApplicationData.FindAllExtFiles(folder, "wav")).OrderBy(path => path).ToList();
        ApplicationData.audioSourceBackground.StartPlaylist();
        audioPhoneCoffeeBreakeToggleChoose();
    }

    void LoadVideoFolder()
    {
        string folder = ApplicationData.videoPhoneFolder;
        videoFolderText.text = folder;
        if (string.IsNullOrEmpty(folder)) return;

        // Only mp4 files are collected; StartPlaylist starts with the first of them, sorted by
        // path.
        ApplicationData.backgroundFiles = ApplicationData.FindAllExtFiles(folder, "mp4").OrderBy(path => path).ToList();
        ApplicationData.videoPlayerBackground.StartPlaylist();
    }
}
