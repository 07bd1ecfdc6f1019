// Stand-in for Unity's VideoPlayer: a renderer, not rebuilt. It keeps the clip, its playing state and its sound.
namespace UnityEngine.Video
{
    public class VideoPlayer : Behaviour
    {
        public string url;
        public bool isLooping;
        public bool isPlaying { get; private set; }
        bool[] mute = new bool[1];

        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
        public void SetDirectAudioMute(ushort trackIndex, bool value) => mute[trackIndex] = value;
        public bool GetDirectAudioMute(ushort trackIndex) => mute[trackIndex];
    }
}
