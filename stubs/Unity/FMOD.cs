// Stand-in for FMOD's C# API (FMOD, FMOD.Studio, FMODUnity). Sound output is a device and is not
// rebuilt: sounds are only measured (WAV header, MP3 through NLayer) and each channel keeps its time,
// advancing at its speed while it plays and is not paused, its pause, mute, volume and DSPs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace FMOD
{
    public enum RESULT { OK, ERR_FILE_NOTFOUND, ERR_FORMAT, ERR_INVALID_HANDLE, ERR_INITIALIZED, ERR_DSP_INUSE }

    [Flags]
    public enum MODE : uint { DEFAULT = 0, CREATESTREAM = 0x80, OPENMEMORY = 0x800, NONBLOCKING = 0x10000 }

    public enum OPENSTATE { READY, LOADING, ERROR }
    public enum TIMEUNIT : uint { MS = 1, PCM = 2 }
    public enum SPEAKERMODE { DEFAULT, RAW, MONO, STEREO }
    public enum DSP_TYPE { UNKNOWN, PITCHSHIFT }
    public enum DSP_PITCHSHIFT { PITCH, FFTSIZE, OVERLAP, MAXCHANNELS }

    public struct CREATESOUNDEXINFO
    {
        public int cbsize;
        public uint length;
    }

    internal class SoundData
    {
        public uint length;
        public bool error;
    }

    internal class ChannelData
    {
        public SoundData sound;
        public double position;
        public bool paused, mute, stopped;
        public float volume = 1f, pitch = 1f;
        public readonly List<DspData> dsps = new List<DspData>();
    }

    internal class DspData
    {
        public DSP_TYPE type;
        public SystemData system;
        public readonly float[] parameters = { 1f, 1024f, 4f, 0f };
    }

    internal class SystemData
    {
        /// <summary>
        /// A fixed list of two output drivers in this stub, while FMOD lists the real devices.
        /// </summary>
        public static readonly string[] drivers = { "Speakers (stand-in)", "Headphones (stand-in)" };
        public int driver;
        public readonly List<ChannelData> channels = new List<ChannelData>();
        public readonly List<DspData> dsps = new List<DspData>();
    }

    public struct Sound
    {
        internal SoundData data;
        public bool hasHandle() => data != null;

        public RESULT getOpenState(out OPENSTATE openstate, out uint percentbuffered, out bool starving, out bool diskbusy)
        {
            // Always READY at once in this stub, even with NONBLOCKING, while FMOD reports LOADING
            // until an asynchronous open finishes.
            openstate = data == null || data.error ? OPENSTATE.ERROR : OPENSTATE.READY;
            percentbuffered = 100;
            starving = diskbusy = false;
            return data == null ? RESULT.ERR_INVALID_HANDLE : RESULT.OK;
        }

        public RESULT getLength(out uint length, TIMEUNIT lengthtype)
        {
            length = data?.length ?? 0;
            return data == null ? RESULT.ERR_INVALID_HANDLE : RESULT.OK;
        }

        /// <summary>
        /// Does nothing in this stub, so the handle stays usable, while FMOD frees the sound and
        /// invalidates the handle.
        /// </summary>
        public RESULT release() => RESULT.OK;
    }

    public struct ChannelGroup { }

    public struct Channel
    {
        internal ChannelData data;
        bool valid => data != null && !data.stopped && data.position < data.sound.length;
        RESULT Do(Action<ChannelData> action)
        {
            if (!valid) return RESULT.ERR_INVALID_HANDLE;
            action(data);
            return RESULT.OK;
        }

        public bool hasHandle() => data != null;
        public RESULT isPlaying(out bool isplaying) { isplaying = valid; return RESULT.OK; }
        public RESULT stop() => Do(c => c.stopped = true);
        public RESULT setPaused(bool paused) => Do(c => c.paused = paused);
        public RESULT getPaused(out bool paused) { paused = valid && data.paused; return Do(c => { }); }
        public RESULT setMute(bool mute) => Do(c => c.mute = mute);
        public RESULT getMute(out bool mute) { mute = valid && data.mute; return Do(c => { }); }
        public RESULT setVolume(float volume) => Do(c => c.volume = volume);
        public RESULT getVolume(out float volume) { volume = valid ? data.volume : 0f; return Do(c => { }); }
        public RESULT setPitch(float pitch) => Do(c => c.pitch = pitch);
        public RESULT getPitch(out float pitch) { pitch = valid ? data.pitch : 0f; return Do(c => { }); }
        public RESULT setPosition(uint position, TIMEUNIT postype) => Do(c => c.position = Math.Min(position, c.sound.length));
        public RESULT getPosition(out uint position, TIMEUNIT postype) { position = valid ? (uint)data.position : 0; return Do(c => { }); }
        public RESULT addDSP(int index, DSP dsp) => Do(c => c.dsps.Add(dsp.data));
        public RESULT removeDSP(DSP dsp) => Do(c => c.dsps.Remove(dsp.data));
    }

    public struct DSP
    {
        internal DspData data;
        /// <summary>
        /// Accepts any value in this stub, while FMOD rejects values outside a parameter's range.
        /// </summary>
        public RESULT setParameterFloat(int index, float value) { data.parameters[index] = value; return RESULT.OK; }
        public RESULT getParameterFloat(int index, out float value) { value = data.parameters[index]; return RESULT.OK; }

        // Как в FMOD: DSP, не снятый с канала, не освобождается
        public RESULT release()
        {
            DspData dsp = data;
            if (dsp.system.channels.Any(c => c.dsps.Contains(dsp))) return RESULT.ERR_DSP_INUSE;
            dsp.system.dsps.Remove(dsp);
            return RESULT.OK;
        }
    }

    public struct System
    {
        internal SystemData data;
        public bool hasHandle() => data != null;

        public RESULT createSound(string name, MODE mode, out Sound sound)
        {
            bool exists = File.Exists(name);
            sound = new Sound { data = exists ? Measure(File.OpenRead(name)) : new SoundData { error = true } };
            if (!exists && (mode & MODE.NONBLOCKING) == 0) return RESULT.ERR_FILE_NOTFOUND;
            return sound.data.error && (mode & MODE.NONBLOCKING) == 0 ? RESULT.ERR_FORMAT : RESULT.OK;
        }

        public RESULT createSound(byte[] data, MODE mode, ref CREATESOUNDEXINFO exinfo, out Sound sound)
        {
            sound = new Sound { data = Measure(new MemoryStream(data, 0, (int)exinfo.length)) };
            return sound.data.error && (mode & MODE.NONBLOCKING) == 0 ? RESULT.ERR_FORMAT : RESULT.OK;
        }

        // Длительность: из заголовка WAV или через NLayer для MP3
        static SoundData Measure(Stream stream)
        {
            using (stream)
            {
                try
                {
                    var reader = new BinaryReader(stream);
                    if (Encoding.ASCII.GetString(reader.ReadBytes(4)) == "RIFF")
                    {
                        reader.ReadBytes(8);
                        uint byteRate = 0;
                        while (stream.Position < stream.Length)
                        {
                            string id = Encoding.ASCII.GetString(reader.ReadBytes(4));
                            uint size = reader.ReadUInt32();
                            // Length is the data size divided by the byte rate, e.g. 1764000 bytes
                            // at 176400 bytes/s gives 10000 ms.
                            if (id == "data") return new SoundData { length = (uint)(size * 1000L / byteRate) };
                            byte[] chunk = reader.ReadBytes((int)size);
                            if (id == "fmt ") byteRate = BitConverter.ToUInt32(chunk, 8);
                        }
                        return new SoundData { error = true };
                    }
                    stream.Position = 0;
                    var duration = new NLayer.MpegFile(stream).Duration;
                    return new SoundData { length = (uint)duration.TotalMilliseconds, error = duration <= TimeSpan.Zero };
                }
                catch (Exception)
                {
                    return new SoundData { error = true };
                }
            }
        }

        public RESULT playSound(Sound sound, ChannelGroup channelgroup, bool paused, out Channel channel)
        {
            channel = default;
            if (sound.data == null || sound.data.error) return RESULT.ERR_INVALID_HANDLE;
            var c = new ChannelData { sound = sound.data, paused = paused };
            data.channels.Add(c);
            channel = new Channel { data = c };
            return RESULT.OK;
        }

        public RESULT createDSPByType(DSP_TYPE type, out DSP dsp)
        {
            dsp = new DSP { data = new DspData { type = type, system = data } };
            data.dsps.Add(dsp.data);
            return RESULT.OK;
        }

        public RESULT getNumDrivers(out int numdrivers) { numdrivers = SystemData.drivers.Length; return RESULT.OK; }

        public RESULT getDriverInfo(int id, out string name, int namelen, out Guid guid, out int systemrate, out SPEAKERMODE speakermode, out int speakermodechannels)
        {
            name = SystemData.drivers[id];
            guid = Guid.Empty;
            // Fixed values in this stub: 48 kHz stereo for every driver.
            systemrate = 48000;
            speakermode = SPEAKERMODE.STEREO;
            speakermodechannels = 2;
            return RESULT.OK;
        }

        public RESULT getDriver(out int driver) { driver = data.driver; return RESULT.OK; }
        public RESULT setDriver(int driver) { data.driver = driver; return RESULT.OK; }
        /// <summary>
        /// Does nothing in this stub; channel time moves only in RuntimeManager.Tick.
        /// </summary>
        public RESULT update() => RESULT.OK;
        public RESULT setDSPBufferSize(uint bufferlength, int numbuffers) => RESULT.ERR_INITIALIZED; // система RuntimeManager уже инициализирована
        public RESULT getDSPBufferSize(out uint bufferlength, out int numbuffers) { bufferlength = 1024; numbuffers = 4; return RESULT.OK; }

        public RESULT getSoftwareFormat(out int samplerate, out SPEAKERMODE speakermode, out int numrawspeakers)
        {
            samplerate = 48000;
            speakermode = SPEAKERMODE.STEREO;
            numrawspeakers = 0;
            return RESULT.OK;
        }
    }
}

namespace FMOD.Studio
{
    public struct EventInstance { }
}

namespace FMODUnity
{
    public static class RuntimeManager
    {
        static FMOD.System coreSystem = new FMOD.System { data = new FMOD.SystemData() };
        public static FMOD.System CoreSystem => coreSystem;
        internal static List<FMOD.ChannelData> Channels => coreSystem.data.channels;

        // Каждый кадр: время каналов идёт с их скоростью; закончившиеся и остановленные уходят
        internal static void Tick(float deltaTime)
        {
            foreach (FMOD.ChannelData c in Channels.ToList())
            {
                // The position advances by the frame time times the channel speed, e.g. 0.016 s at
                // pitch 1.25 gives 20 ms.
                if (!c.paused && !c.stopped) c.position = Math.Min(c.position + deltaTime * 1000.0 * c.pitch, c.sound.length);
                if (c.stopped || c.position >= c.sound.length) Channels.Remove(c);
            }
        }

        internal static void Reset() => coreSystem = new FMOD.System { data = new FMOD.SystemData() };
    }
}
