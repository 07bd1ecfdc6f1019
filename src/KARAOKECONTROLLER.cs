/*
 * Plays a KFN karaoke file by reading its type-2 entries as audio tracks and opening each one as
 * an FMOD stream on its own channel with a pitch-shift DSP. Update polls the first channel every
 * frame, and that position drives the time labels, the progress bar, the remaining time, the lyric
 * lines and, at the end of a song, the playlist advance. StopBtn releases every channel and sound
 * and resets the UI; StartKFN calls it only after the new file has been read. Tempo and tone
 * persist across songs and are pushed to all channels together. Awake publishes this component and
 * its text fields through ApplicationData.
 */
using FMOD;
using FMODUnity;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UIElements;
using Debug = UnityEngine.Debug;

public class KARAOKECONTROLLER : MonoBehaviour
{
    // Аудиодорожка KFN на своём канале FMOD
    public class AudioObject
    {
        public Sound sound;
        public Channel channel;
        public DSP pitchShift;
        private float _volume = 1f;

        /// <summary>
        /// The getter returns the stored value rather than asking FMOD; the setter also forwards
        /// the value to the channel.
        /// </summary>
        public float volume
        {
            get { return _volume; }
            set
            {
                _volume = value;
                channel.setVolume(value);
            }
        }
    }

    public GameObject panelTitle;
    public TextMeshProUGUI titleKaraoke;
    [SerializeField] private TextMeshProUGUI tmp1KaraokeLine;
    [SerializeField] private TextMeshProUGUI tmp2KaraokeLine;
    [SerializeField] private TextMeshProUGUI textCountdown;

    /// <summary>
    /// Index 0 is the reference track for length, position and end of song; the list is emptied by
    /// StopBtn.
    /// </summary>
    public List<AudioObject> _allAudioObjects = new List<AudioObject>();
    public bool isPlaying = false;
    public string timeRemaining = "";

    private KFN currentKFN;
    private string currentPath;
    /// <summary>
    /// Length of the first track in milliseconds, set when a song starts.
    /// </summary>
    private uint lengthMs;
    private bool isPaused = false;
    /// <summary>
    /// Time.time at which the next playlist song is due; it is used only to show the countdown
    /// between songs.
    /// </summary>
    private float nextTrackTime = 0f;

    /// <summary>
    /// Tempo is a channel speed factor kept in 0.75–1.25 in steps of 0.05; tone is in semitones,
    /// kept in -6..+6.
    /// </summary>
    private float tempo = 1f;
    private int tone = 0;
    const float tempoStep = 0.05f;
    const float minTempo = 0.75f;
    const float maxTempo = 1.25f;
    const int maxTone = 6;

    void Awake()
    {
        ApplicationData.KARAOKECONTROLLER = this;
        ApplicationData.tittleKaraoke = titleKaraoke;
        ApplicationData.tmp1KaraokeLine = tmp1KaraokeLine;
        ApplicationData.tmp2KaraokeLine = tmp2KaraokeLine;
        ApplicationData.textCountdown = textCountdown;
    }

    /// <summary>
    /// A cancelled dialog gives an empty path and does nothing; failures to read or open the file
    /// are logged and shown instead of stopping the current song.
    /// </summary>
    public async void PushBtnOpenFile()
    {
        string path = await FilePickerQuAn.OpenFileDialogAsync("kfn");
        if (string.IsNullOrEmpty(path)) return;

        try
        {
            StartKFN(path);
        }
        catch (Exception e)
        {
            Debug.LogError($"Не удалось открыть файл: {e.Message}");
            ApplicationData.StringInfo.text = "Не удалось открыть файл " + Path.GetFileName(path);
        }
    }

    public void StartKFN(string path)
    {
        // Сначала читаем файл: если он не читается, текущая песня продолжает играть
        KFN kfn = new KFN(path);
        // Every entry of type 2 is read fully into memory, one byte array per track.
        List<byte[]> tracks = kfn.entries.Where(e => e.type == 2).Select(kfn.Read).ToList();
        if (tracks.Count == 0)
        {
            throw new InvalidDataException("В файле нет аудиодорожек: " + Path.GetFileName(path));
        }

        FMOD.System system = RuntimeManager.CoreSystem;
        List<Sound> sounds = new List<Sound>();
        foreach (byte[] track in tracks)
        {
            // With OPENMEMORY, FMOD takes the buffer size from exinfo.length, so it must match the
            // array.
            CREATESOUNDEXINFO exinfo = new CREATESOUNDEXINFO { length = (uint)track.Length };
            RESULT result = system.createSound(track, MODE.OPENMEMORY | MODE.CREATESTREAM, ref exinfo, out Sound sound);
            if (result != RESULT.OK)
            {
                throw new InvalidDataException($"FMOD: не удалось открыть дорожку: {result}");
            }
            sounds.Add(sound);
        }

        // The old song is stopped only now, after every new track has opened; the background music
        // is not faded in, and playlist coroutines are left running.
        StopBtn(false, false);
        currentKFN = kfn;
        currentPath = path;
        sounds[0].getLength(out lengthMs, TIMEUNIT.MS);

        foreach (Sound sound in sounds)
        {
            // All channels start unpaused in the same frame so the tracks stay aligned.
            system.playSound(sound, new ChannelGroup(), false, out Channel channel);
            system.createDSPByType(DSP_TYPE.PITCHSHIFT, out DSP pitchShift);
            channel.addDSP(0, pitchShift);
            _allAudioObjects.Add(new AudioObject { sound = sound, channel = channel, pitchShift = pitchShift });
        }

        // Gives "Artist - Title", just the title when the artist is empty, or the file name
        // without extension when the title is empty.
        titleKaraoke.text = kfn.title == "" ? Path.GetFileNameWithoutExtension(path)
            : kfn.artist == "" ? kfn.title : kfn.artist + " - " + kfn.title;
        isPlaying = true;
        isPaused = false;
        InitUIToolkit.Instance.karaokePlaypauseBtn.RemoveFromClassList("active");
        // New channels start at volume 1 and normal speed, so the current sliders, tempo and tone
        // are applied to them here.
        UpdateVolume();
        ApplyTempoAndTone();
        ApplicationData.audioSourceBackground.FadeOut();
        Debug.Log("Играет: " + titleKaraoke.text);
    }

    void Update()
    {
        // Between songs, only the playlist countdown is kept up to date, e.g. nextTrackTime 12.5
        // at Time.time 10 gives 2500 ms, "0:02".
        if (!isPlaying)
        {
            // Между песнями плейлиста - сколько осталось до следующей
            if (ApplicationData.playPlaylist && Time.time < nextTrackTime)
            {
                timeRemaining = FormatTime((uint)((nextTrackTime - Time.time) * 1000));
            }
            return;
        }

        // The song counts as finished when the first channel stops playing.
        _allAudioObjects[0].channel.isPlaying(out bool channelPlaying);
        if (!channelPlaying)
        {
            // Песня закончилась: плейлист запускает следующую, иначе возвращается фоновая музыка
            bool playlist = ApplicationData.playPlaylist;
            // The background music returns only when no playlist follows; stopping with button
            // false leaves the playlist's own coroutines alive.
            StopBtn(false, !playlist);
            if (playlist)
            {
                // playlistDelay is in milliseconds, so 2000 gives a next song 2 s later.
                nextTrackTime = Time.time + ApplicationData.playlistDelay / 1000f;
                ApplicationData.playlistController.NextTrack(false);
            }
            return;
        }

        _allAudioObjects[0].channel.getPosition(out uint position, TIMEUNIT.MS);
        InitUIToolkit.Instance.currentTime.text = FormatTime(position);
        InitUIToolkit.Instance.totalTime.text = FormatTime(lengthMs);
        // The bar runs from 0 to 100, e.g. 50000 of 200000 ms gives 25.
        InitUIToolkit.Instance.progressBar.value = position * 100f / lengthMs;
        timeRemaining = FormatTime(lengthMs - position);
        ShowLyrics(position / 1000f);
    }

    // Первая строка - та, что поётся (спетое выделено цветом), вторая - следующая
    void ShowLyrics(float time)
    {
        List<List<KFN.Syllable>> lines = currentKFN.lines;
        if (lines.Count == 0) return;

        // Index of the last line whose first syllable has started; -1 before the first line. Each
        // line needs at least one syllable.
        int current = lines.FindLastIndex(line => line[0].time <= time);
        float firstLineTime = lines[0][0].time;
        // The countdown shows only in the 3 s before the first line and rounds up, so 2.3 s left
        // shows "3".
        textCountdown.text = current < 0 && firstLineTime - time <= 3f ? Math.Ceiling(firstLineTime - time).ToString() : "";
        panelTitle.GetComponent<CanvasGroup>().alpha = current < 0 ? 1 : 0;
        // Before the first line, that line is shown with nothing highlighted, since none of its
        // syllables have started yet.
        current = Math.Max(current, 0);

        // Syllables whose time has come are wrapped in a gold colour tag and the rest follow
        // uncoloured.
        tmp1KaraokeLine.text = "<color=#FFD700>" + string.Concat(lines[current].Where(s => s.time <= time).Select(s => s.text)) + "</color>"
            + string.Concat(lines[current].Where(s => s.time > time).Select(s => s.text));
        tmp2KaraokeLine.text = current + 1 < lines.Count ? string.Concat(lines[current + 1].Select(s => s.text)) : "";
    }

    static string FormatTime(uint ms)
    {
        // Minutes are unpadded and seconds take two digits: 125000 ms gives "2:05".
        return $"{ms / 60000}:{ms / 1000 % 60:00}";
    }

    // button: остановка кнопкой плейлиста отменяет и ожидание следующего трека
    public void StopBtn(bool button, bool fadeInBackground)
    {
        // Only a real button press cancels a pending next playlist track.
        if (button)
        {
            ApplicationData.playlistController.StopAllCoroutines();
        }

        foreach (AudioObject audioObject in _allAudioObjects)
        {
            // The DSP is removed while the channel is still valid, before stop, because FMOD will
            // not release a DSP that is still attached to a channel.
            audioObject.channel.removeDSP(audioObject.pitchShift);
            audioObject.pitchShift.release();
            audioObject.channel.stop();
            audioObject.sound.release();
        }
        _allAudioObjects.Clear();
        isPlaying = false;
        isPaused = false;

        tmp1KaraokeLine.text = "";
        tmp2KaraokeLine.text = "";
        textCountdown.text = "";
        timeRemaining = "";
        InitUIToolkit.Instance.currentTime.text = "0:00";
        InitUIToolkit.Instance.totalTime.text = "0:00";
        InitUIToolkit.Instance.progressBar.value = 0;
        InitUIToolkit.Instance.karaokePlaypauseBtn.RemoveFromClassList("active");
        panelTitle.GetComponent<CanvasGroup>().alpha = 1;

        if (fadeInBackground)
        {
            ApplicationData.audioSourceBackground.FadeIn();
        }
    }

    /// <summary>
    /// forcePause true always pauses and false toggles; with no song playing nothing happens. The
    /// button's "active" class marks the paused state.
    /// </summary>
    public void PlayPause(bool forcePause)
    {
        if (!isPlaying) return;

        isPaused = forcePause || !isPaused;
        foreach (AudioObject audioObject in _allAudioObjects)
        {
            audioObject.channel.setPaused(isPaused);
        }

        if (isPaused)
            InitUIToolkit.Instance.karaokePlaypauseBtn.AddToClassList("active");
        else
            InitUIToolkit.Instance.karaokePlaypauseBtn.RemoveFromClassList("active");
    }

    /// <summary>
    /// Reloads the file from disk and starts it from the beginning; unlike PushBtnOpenFile, any
    /// read error goes to the caller.
    /// </summary>
    public void RestartKFN()
    {
        if (currentPath != null)
        {
            StartKFN(currentPath);
        }
    }

    public void OnProgressBarClick(MouseDownEvent evt)
    {
        if (!isPlaying) return;

        // A click at 150 px on a 600 px bar of a 200000 ms song gives 0.25, so every channel jumps
        // to 50000 ms together.
        float part = Mathf.Clamp01(evt.localMousePosition.x / InitUIToolkit.Instance.progressBar.resolvedStyle.width);
        foreach (AudioObject audioObject in _allAudioObjects)
        {
            audioObject.channel.setPosition((uint)(part * lengthMs), TIMEUNIT.MS);
        }
    }

    // Громкость дорожки = её ползунок x общая громкость
    public void UpdateVolume()
    {
        Slider[] sliders = { InitUIToolkit.Instance.track1VolumeSlider, InitUIToolkit.Instance.track2VolumeSlider, InitUIToolkit.Instance.track3VolumeSlider };
        for (int i = 0; i < _allAudioObjects.Count; i++)
        {
            // Tracks beyond the third get full volume times master volume; e.g. slider 0.5 with
            // master 0.8 gives 0.4.
            _allAudioObjects[i].volume = (i < sliders.Length ? sliders[i].value : 1f) * ApplicationData.masterVolume;
        }
    }

    public void IncreaseSpeed() { SetTempo(tempo + tempoStep); }
    public void DecreaseSpeed() { SetTempo(tempo - tempoStep); }
    public void ResetSpeed() { SetTempo(1f); }

    public void IncreasePitch() { SetTone(tone + 1); }
    public void DecreasePitch() { SetTone(tone - 1); }
    public void ResetPitch() { SetTone(0); }

    void SetTempo(float value)
    {
        // Rounding to two places stops repeated ±0.05 steps from drifting in float; the result is
        // then clamped.
        tempo = Mathf.Clamp((float)Math.Round(value, 2), minTempo, maxTempo);
        ApplyTempoAndTone();
    }

    void SetTone(int value)
    {
        tone = Mathf.Clamp(value, -maxTone, maxTone);
        ApplyTempoAndTone();
    }

    // Темп меняет скорость канала; сдвиг высоты (DSP) убирает изменение тона от темпа и добавляет полутоны
    void ApplyTempoAndTone()
    {
        foreach (AudioObject audioObject in _allAudioObjects)
        {
            audioObject.channel.setPitch(tempo);
            // Channel speed raises pitch along with tempo, and dividing by tempo cancels that: at
            // tempo 1.25 and tone 0 the shift is 0.8, and at tempo 1 with tone +3 it is 2^(3/12) ≈
            // 1.19.
            audioObject.pitchShift.setParameterFloat((int)DSP_PITCHSHIFT.PITCH, Mathf.Pow(2f, tone / 12f) / tempo);
        }
        // Tempo 1.05 shows "105%"; tone shows "+2", "-2" or "0".
        InitUIToolkit.Instance.tempoValue.text = $"{tempo * 100:0}%";
        InitUIToolkit.Instance.toneValue.text = tone > 0 ? "+" + tone : tone.ToString();
    }
}
