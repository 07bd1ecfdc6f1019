/*
 * Plays a playlist of audio files in the background through the FMOD core system, using one
 * streamed sound and channel at a time, and mirrors its state in a UI Toolkit list and a mute
 * button. StartPlaylist binds the list to ApplicationData.audioBackgroundFiles and starts the
 * track at currentTrackIndex. PlayCurrentTrack, PlayFile and the WaitAndPlay coroutine open the
 * file without blocking and start it once FMOD reports it ready. Update watches for a finished
 * channel while isPlaying is set and calls NextTrack, which picks the next track according to the
 * auto, loop or random mode cycled by SetAudioPhoneModePlaying. Volume and mute are held in
 * _targetVolume and in the button's "active" class, and both are reapplied to each new channel.
 */
using FMOD;
using FMODUnity;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;
using Debug = UnityEngine.Debug;
using Random = System.Random;

public class AudioPlayerBackground : MonoBehaviour
{
    private FMOD.Studio.EventInstance musicInstance;

    /// <summary>
    /// Result of the last createSound or playSound call, shared by PlayFile and WaitAndPlay.
    /// </summary>
    private RESULT fmodResult;
    /// <summary>
    /// Handles for the open stream and the channel playing it; both are replaced on each PlayFile
    /// and checked with hasHandle before use, since they are empty before the first track.
    /// </summary>
    private Sound currentSound;
    private Channel currentChannel;
    private List<string> playlistFilesPath;
    private int currentTrackIndex;
    /// <summary>
    /// Set only after playSound succeeds and cleared by StopPlay; while it is true, Update treats a
    /// channel that is no longer playing as a finished track.
    /// </summary>
    public bool isPlaying = false;

    private UnityWebRequest currentAudioLoader;
    /// <summary>
    /// 0 is auto-advance, 1 is loop and 2 is random, in the order SetAudioPhoneModePlaying cycles
    /// them.
    /// </summary>
    private int mode;

    [SerializeField] private Texture2D loopImage;

    [SerializeField] private Texture2D autoImage;

    [SerializeField] private Texture2D randImage;

    /// <summary>
    /// Time of the previous click on any playlist row; all rows share it for double-click
    /// detection.
    /// </summary>
    float lastClickTime;
    const float doubleClickThreshold = 0.35f;
    /// <summary>
    /// Reports the FMOD channel's own state, unlike the isPlaying field, which records that a track
    /// should be playing; returns false when no channel exists yet.
    /// </summary>
    public bool IsPlaying()
    {
        if (!currentChannel.hasHandle())
            return false;

        currentChannel.isPlaying(out bool isPlaying);
        return isPlaying;
    }
    public void Pause()
    {
        if (currentChannel.hasHandle())
        {
            currentChannel.setPaused(true);
        }
    }
    public void UnPause()
    {
        if (currentChannel.hasHandle())
        {
            currentChannel.setPaused(false);
        }
    }

    public bool isPaused = false;

    /// <summary>
    /// The previous track is stopped and released first, so only one stream exists at a time.
    /// </summary>
    private void PlayFile(string filePath)
    {
        StopPlay();

        // Загружаем файл
        FMOD.System system = RuntimeManager.CoreSystem;
        // NONBLOCKING makes createSound return before the file is open, so readiness is polled in
        // WaitAndPlay; CREATESTREAM reads the file during playback instead of decoding it all into
        // memory.
        fmodResult = system.createSound(filePath, FMOD.MODE.CREATESTREAM | FMOD.MODE.NONBLOCKING, out currentSound);
        if (fmodResult != RESULT.OK)
        {
            Debug.LogError($"FMOD: Ошибка загрузки файла: {fmodResult}");
            return;
        }

        StartCoroutine(WaitAndPlay());

    }



    /// <summary>
    /// Polls the open state once per frame until it is READY, then starts playback. On ERROR it
    /// ends without playing and leaves isPlaying false, so Update does not skip ahead.
    /// </summary>
    private IEnumerator WaitAndPlay()
    {
        OPENSTATE openState = OPENSTATE.READY;
        while (true)
        {
            // Получаем состояние загрузки
            currentSound.getOpenState(out openState, out uint percentBuffered, out bool starving, out bool diskBusy);

            if (openState == OPENSTATE.READY)
                break;

            if (openState == OPENSTATE.ERROR)
            {
                Debug.LogError("FMOD: Ошибка при открытии файла");
                yield break;
            }

            yield return null; // Ждем следующий фрейм
        }
        FMOD.System system = RuntimeManager.CoreSystem;

        fmodResult = system.playSound(currentSound, new FMOD.ChannelGroup(), false, out currentChannel);
        if (fmodResult != RESULT.OK)
        {
            Debug.LogError($"FMOD: Ошибка воспроизведения: {fmodResult}");
        }
        else
        {
            isPlaying = true;
            // A new channel starts with FMOD defaults, so the stored volume and the mute state
            // held by the button's "active" class are reapplied here.
            SetVolume(_targetVolume);
            SetMute(InitUIToolkit.Instance.audiophoneMuteBtn.ClassListContains("active"));
        }
    }


    /// <summary>
    /// isPlaying is cleared before stopping so that Update does not read the stopped channel as a
    /// finished track and advance.
    /// </summary>
    public void StopPlay()
    {
        isPlaying = false;
        if (currentChannel.hasHandle())
        {
            currentChannel.stop();
        }
        if (currentSound.hasHandle())
        {
            currentSound.release();
        }

    }





    /// <summary>
    /// With neither flag set, this toggles from the channel's current mute state and keeps the
    /// button's "active" class in step. forceUnmute is checked first, so if both flags are set the
    /// error is logged and the channel is unmuted.
    /// </summary>
    public void MuteUnmute(bool forceMute = false, bool forceUnmute = false)
    {
        if (forceMute && forceUnmute)
        {
            Debug.LogError("Ошибка! Нельзя задвать forceMute и forceUnmute одновременно");
        }
        if (forceUnmute)
        {
            SetMute(false);
            InitUIToolkit.Instance.audiophoneMuteBtn.RemoveFromClassList("active");
            return;
        }
        if (forceMute)
        {
            SetMute(true);
            InitUIToolkit.Instance.audiophoneMuteBtn.AddToClassList("active");
            return;
        }
        currentChannel.getMute(out bool isMuted);
        if (isMuted)
        {
            SetMute(false);
            InitUIToolkit.Instance.audiophoneMuteBtn.RemoveFromClassList("active");
        }
        else
        {
            SetMute(true);
            InitUIToolkit.Instance.audiophoneMuteBtn.AddToClassList("active");
        }
    }

    public void SetMute(bool mute)
    {
        if (currentChannel.hasHandle())
            currentChannel.setMute(mute);
    }

    public void ForceMute()
    {
        SetMute(true);
        InitUIToolkit.Instance.audiophoneMuteBtn.AddToClassList("active");
    }
    public void ForceUnmute()
    {
        SetMute(false);
        InitUIToolkit.Instance.audiophoneMuteBtn.RemoveFromClassList("active");
    }

    /// <summary>
    /// Registers this instance globally and resets loop and random to off. A saved volume only
    /// updates _targetVolume here, because no channel exists yet; WaitAndPlay applies it when a
    /// track starts.
    /// </summary>
    void Awake()
    {
        ApplicationData.audioSourceBackground = this;
        ApplicationData.audioPhoneLoop = false;
        ApplicationData.audioPhoneRandom = false;

        if (PlayerPrefs.HasKey("AudioPhoneVolume"))
        {
            _targetVolume = PlayerPrefs.GetFloat("AudioPhoneVolume");
            SetVolume(_targetVolume);
        }
    }

    void Start()
    {

    }

    /// <summary>
    /// Advances the mode one step (0 auto, then 1 loop, then 2 random, then back to 0), sets the
    /// two ApplicationData flags that NextTrack reads, and shows the image of the mode just entered
    /// on the clicked button.
    /// </summary>
    public void SetAudioPhoneModePlaying(Button clickedButton)
    {
        if (mode == 0)
        {
            ApplicationData.audioPhoneLoop = true;
            ApplicationData.audioPhoneRandom = false;
            clickedButton.style.backgroundImage = new StyleBackground(loopImage);
            mode = 1;
        }
        else if (mode == 1)
        {
            ApplicationData.audioPhoneLoop = false;
            ApplicationData.audioPhoneRandom = true;
            clickedButton.style.backgroundImage = new StyleBackground(randImage);
            mode = 2;
        }
        else if (mode == 2)
        {
            ApplicationData.audioPhoneLoop = false;
            ApplicationData.audioPhoneRandom = false;
            clickedButton.style.backgroundImage = new StyleBackground(autoImage);
            mode = 0;
        }
    }


    /// <summary>
    /// Auto-advance: the flag says a track should be playing, but the channel has ended.
    /// </summary>
    void Update()
    {
        if (isPlaying && !IsPlaying() && currentAudioLoader == null)
        {
            NextTrack();
        }

    }

    /// <summary>
    /// If no channel exists, getPaused leaves paused false and IsPlaying returns false, so UnPause
    /// is called and does nothing.
    /// </summary>
    public void PlayPauseAudioSource()
    {
        currentChannel.getPaused(out bool paused);
        if (IsPlaying() && !paused)
        {
            Pause();
        }
        else
        {
            UnPause();
        }
    }

    public void Restart()
    {
        if (playlistFilesPath == null || playlistFilesPath.Count == 0) return;
        currentTrackIndex = 0;
        PlayCurrentTrack();
    }
    public void NextTrack()
    {
        if (playlistFilesPath == null || playlistFilesPath.Count == 0) return;
        // In loop mode the index stays the same, so the same track restarts; otherwise it advances
        // with wrap-around, e.g. index 2 of 3 tracks becomes 0.
        if (!ApplicationData.audioPhoneLoop)
        {
            currentTrackIndex = (currentTrackIndex + 1) % playlistFilesPath.Count;
        }

        // Кофе-брейк + random + не идёт караоке
        if (!ApplicationData.audioPhoneLoop && ApplicationData.audioPhoneRandom && ApplicationData.audioPhoneCoffeeBreakeToggle && !ApplicationData.KARAOKECONTROLLER.isPlaying)
        {
            // A random pick may repeat the current track. When the coffee-break toggle is off or
            // karaoke is playing, random mode falls back to the sequential step above.
            currentTrackIndex = UnityEngine.Random.Range(0, playlistFilesPath.Count);
        }
        PlayCurrentTrack();
    }

    public void StartPlaylist()
    {

        // The list shares the same List instance with ApplicationData, so UI rows and track
        // indices refer to the same entries.
        playlistFilesPath = ApplicationData.audioBackgroundFiles;
        InitUIToolkit.Instance.audioCollectionList.itemsSource = playlistFilesPath;

        InitUIToolkit.Instance.audioCollectionList.makeItem = () =>
        {
            var root = new VisualElement
            {
                style =
                {
                    flexDirection = FlexDirection.Row,
                    width = new StyleLength(new Length(100, LengthUnit.Percent)),
                    minWidth = 0,
                    alignItems = Align.Center
                }
            };

            var nameLabel = new Label
            {
                name = "TrackLabel"
            };
            nameLabel.AddToClassList("audio-list-item");
            nameLabel.style.flexGrow = 1;
            nameLabel.style.minWidth = 0;
            nameLabel.style.unityTextAlign = TextAnchor.MiddleLeft;

            var actionLabel = new Label()
            {
                style =
                {
                    unityTextAlign = TextAnchor.MiddleRight,
                    width = 1,
                    marginRight = 0,
                    flexShrink = 0
                }
            };
            // Two clicks within doubleClickThreshold seconds, e.g. at 10.00 and 10.20, play the
            // list's current selection. Because lastClickTime is shared, quick clicks on two
            // different rows also count.
            root.RegisterCallback<ClickEvent>(evt =>
            {
                var selectedIndex = InitUIToolkit.Instance.audioCollectionList.selectedIndex;
                var now = Time.realtimeSinceStartup;
                if (now - lastClickTime < doubleClickThreshold)
                {
                    currentTrackIndex = selectedIndex;
                    PlayCurrentTrack();
                }
                lastClickTime = now;
            });
            root.Add(nameLabel);
            root.Add(actionLabel);

            return root;
        };

        InitUIToolkit.Instance.audioCollectionList.bindItem = (element, i) =>
        {
            var nameLabel = element.Q<Label>("TrackLabel");


            // Rows show only the file name; the full path stays in the list.
            var path = playlistFilesPath[i];
            nameLabel.text = Path.GetFileName(path);
        };

        // The list is rebuilt before the empty check, so an emptied playlist also clears the rows.
        InitUIToolkit.Instance.audioCollectionList.Rebuild();

        if (playlistFilesPath == null || playlistFilesPath.Count == 0) return;
        // currentTrackIndex keeps its value from any earlier playlist, so playback resumes at that
        // index, and an out-of-range index makes PlayCurrentTrack return without playing. A track
        // starts only when the channel is not already playing.
        isPlaying = true;
        if (!IsPlaying())
            PlayCurrentTrack();
    }



    /// <summary>
    /// Selects and scrolls to the track before playing it, so the list follows auto-advance and
    /// random picks.
    /// </summary>
    private void PlayCurrentTrack()
    {
        if (currentTrackIndex < 0 || currentTrackIndex >= playlistFilesPath.Count)
            return;

        InitUIToolkit.Instance.audioCollectionList.selectedIndex = currentTrackIndex;
        InitUIToolkit.Instance.audioCollectionList.ScrollToItem(currentTrackIndex);
        string path = playlistFilesPath[currentTrackIndex];
        PlayFile(path);


    }


    /// <summary>
    /// Volume applied to every new channel; it stays at 0.8 until a saved value or SetVolume
    /// replaces it.
    /// </summary>
    private float _targetVolume = 0.8f;

    /// <summary>
    /// Writes the value to PlayerPrefs on every call, including each step of FadeAudio and the
    /// restore in Awake.
    /// </summary>
    public void SetVolume(float target)
    {
        PlayerPrefs.SetFloat("AudioPhoneVolume", target);
        _targetVolume = target;
        if (currentChannel.hasHandle())
            currentChannel.setVolume(target);
    }

    /// <summary>
    /// Returns 0 when no channel exists, not the stored target volume.
    /// </summary>
    public float GetVolume()
    {
        float vol = 0f;
        if (currentChannel.hasHandle())
            currentChannel.getVolume(out vol);
        return vol;
    }

    /// <summary>
    /// Unmutes at once through the forceUnmute path of MuteUnmute, and only when the coffee-break
    /// toggle is on.
    /// </summary>
    public void FadeIn(float duration = 0.3f, float targetVolume = 0.8f)
    {
        targetVolume = _targetVolume;
        if (!ApplicationData.audioPhoneCoffeeBreakeToggle)
        {
            return;
        }
        MuteUnmute(false, true);
    }

    /// <summary>
    /// Stores the given mode, then SetAudioPhoneModePlaying advances it one step and updates the
    /// loop button, so SetMode(0) ends in loop mode.
    /// </summary>
    public void SetMode(int _mode)
    {
        mode = _mode;
        SetAudioPhoneModePlaying(InitUIToolkit.Instance.audiophoneLoopBtn);

    }
    /// <summary>
    /// Returns the step before the current mode (0 gives 2, 1 gives 0, 2 gives 1), so passing the
    /// result to SetMode restores the same mode; e.g. loop mode 1 returns 0, and SetMode(0)
    /// advances back to 1.
    /// </summary>
    public int GetAudioPhoneModePlaying()
    {

        if (mode == 0)
            return 2;
        else if (mode == 1)
            return 0;
        else if (mode == 2)
            return 1;

        return mode;

    }

    /// <summary>
    /// Mutes at once through the forceMute path.
    /// </summary>
    public void FadeOut(float duration = 0.3f)
    {
        MuteUnmute(true);
    }

    private IEnumerator FadeAudio(float startVolume, float endVolume, float duration)
    {
        // Both toggles are read once at the start, so changes during the fade do not alter what
        // happens at its end.
        bool stopAfterFade = ApplicationData.audioPhoneStopNextTrackToggle;
        bool pauseAfterFade = ApplicationData.audioPhonePauseToggle;

        // A zero or negative duration skips interpolation and applies the end state at once.
        if (duration <= 0f)
        {
            SetVolume(endVolume);
            if (stopAfterFade && endVolume <= 0f)
            {
                StopPlay();
            }

            if (pauseAfterFade && endVolume <= 0f)
            {
                if (isPaused)
                {
                    UnPause();
                    isPaused = false;
                }
                else
                {
                    Pause();
                    isPaused = true;
                }
            }
            yield break;
        }

        float timer = 0f;
        SetVolume(startVolume);

        // Linear ramp driven by frame time. With a duration of 0.3 and frames of 0.1 s, the volume
        // moves 1/3, 2/3 and then all the way to endVolume; a final step past 1 is clamped by
        // Lerp.
        while (timer < duration)
        {
            timer += Time.deltaTime;
            SetVolume(Mathf.Lerp(startVolume, endVolume, timer / duration));
            yield return null;
        }

        // Set once more so that the exact end value is reached whatever the frame timing.
        SetVolume(endVolume);

        if (stopAfterFade && endVolume <= 0f)
        {
            StopPlay();
        }

        // Only a fade to silence stops or pauses. The pause toggle flips isPaused, so successive
        // fades alternately pause and resume.
        if (pauseAfterFade && endVolume <= 0f)
        {
            if (isPaused)
            {
                UnPause();
                isPaused = false;
            }
            else
            {
                Pause();
                isPaused = true;
            }
        }
    }



}
