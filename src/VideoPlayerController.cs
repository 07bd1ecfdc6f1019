/*
 * Plays the files in ApplicationData.backgroundFiles one at a time as background video and
 * registers itself in ApplicationData at Awake. Update notices when a started clip has stopped and
 * calls PlayNext, which picks the next index from the loop and random flags in ApplicationData.
 * SetVideoPhoneModePlaying cycles those flags. The title label and the mute button are updated
 * through InitUIToolkit.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.Video;

// Фоновое видео между песнями: файлы папки по очереди, режимы как у фоновой музыки
public class VideoPlayerController : MonoBehaviour
{
    [SerializeField] private VideoPlayer videoPlayer;
    [SerializeField] private Texture2D loopImage;
    [SerializeField] private Texture2D autoImage;
    [SerializeField] private Texture2D randImage;

    private List<string> playlistFilesPath;
    private int currentTrackIndex;
    private int mode;
    public bool isPlaying = false;

    void Awake()
    {
        ApplicationData.videoPlayerBackground = this;
        ApplicationData.videoPhoneLoop = false;
        ApplicationData.videoPhoneRandom = false;
    }

    void Start()
    {
        ApplicationData.viewPrefController.videoCoffeeToggleAudio.onValueChanged.AddListener(SetAudio);
    }

    void Update()
    {
        // With looping on, the player keeps playing, so this fires only at the end of a
        // non-looping clip.
        if (isPlaying && !videoPlayer.isPlaying)
        {
            PlayNext();
        }
    }

    public void StartPlaylist()
    {
        playlistFilesPath = ApplicationData.backgroundFiles;
        currentTrackIndex = 0;
        PlayCurrent();
    }

    public void PlayNext()
    {
        if (playlistFilesPath == null || playlistFilesPath.Count == 0) return;

        if (ApplicationData.videoPhoneRandom)
        {
            currentTrackIndex = Random.Range(0, playlistFilesPath.Count);
        }
        else if (!ApplicationData.videoPhoneLoop)
        {
            // Wraps around: with 3 files, index 2 goes to 0. In loop mode the index stays and the
            // same file restarts.
            currentTrackIndex = (currentTrackIndex + 1) % playlistFilesPath.Count;
        }
        PlayCurrent();
    }

    void PlayCurrent()
    {
        if (playlistFilesPath == null || playlistFilesPath.Count == 0) return;

        videoPlayer.url = playlistFilesPath[currentTrackIndex];
        videoPlayer.isLooping = ApplicationData.videoPhoneLoop;
        videoPlayer.Play();
        isPlaying = true;
        SetAudio(ApplicationData.videoPhoneAudioToggle);
        InitUIToolkit.Instance.videoTittleLabel.text = Path.GetFileNameWithoutExtension(videoPlayer.url);
    }

    public void StopPlaylist()
    {
        // Cleared first so that Update does not start the next file after Stop.
        isPlaying = false;
        videoPlayer.Stop();
        InitUIToolkit.Instance.videoTittleLabel.text = "";
    }

    // Звук видео включается переключателем настроек; кнопка mute активна, пока звука нет
    void SetAudio(bool isOn)
    {
        videoPlayer.SetDirectAudioMute(0, !isOn);
        if (isOn)
            InitUIToolkit.Instance.videophoneMuteBtn.RemoveFromClassList("active");
        else
            InitUIToolkit.Instance.videophoneMuteBtn.AddToClassList("active");
    }

    // 0 - по порядку, 1 - повтор, 2 - случайно
    public void SetVideoPhoneModePlaying(Button clickedButton)
    {
        mode = (mode + 1) % 3;
        ApplicationData.videoPhoneLoop = mode == 1;
        ApplicationData.videoPhoneRandom = mode == 2;
        videoPlayer.isLooping = ApplicationData.videoPhoneLoop;
        clickedButton.style.backgroundImage = new StyleBackground(mode == 1 ? loopImage : mode == 2 ? randImage : autoImage);
    }

    /// <summary>
    /// SetVideoPhoneModePlaying adds one, so this takes web-remote numbers: SetMode(0) gives mode 1
    /// (repeat) and SetMode(2) gives mode 0 (in order).
    /// </summary>
    public void SetMode(int _mode)
    {
        mode = _mode;
        SetVideoPhoneModePlaying(InitUIToolkit.Instance.videophoneLoopBtn);
    }

    // Номера режимов веб-пульта: 0 - повтор, 1 - случайно, 2 - по порядку
    public int GetVideoPhoneModePlaying()
    {
        // Maps back: mode 1 gives 0, mode 2 gives 1 and mode 0 gives 2.
        return (mode + 2) % 3;
    }
}
