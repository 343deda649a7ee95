// Stand-in for NAudio's CoreAudioApi peak meter (COM, Windows-only), for builds on other systems.
// There is no sound card here: the default output device "plays" the 16-bit PCM WAV file named by
// the environment variable PLAYBACK_WAV in real time, looping, and its meter reports the peaks of
// what was played. With no file set nothing plays and every peak is 0.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace NAudio.CoreAudioApi
{
    /// <summary>
    /// The direction of an endpoint.
    /// </summary>
    public enum DataFlow
    {
        Render,
        Capture
    }

    /// <summary>
    /// The role of an endpoint.
    /// </summary>
    public enum Role
    {
        Console,
        Multimedia,
        Communications
    }

    /// <summary>
    /// Hands out the default endpoint.
    /// </summary>
    public class MMDeviceEnumerator
    {
        /// <summary>
        /// The default device; it starts playing PLAYBACK_WAV, if set, when it is made.
        /// </summary>
        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
        {
            return new MMDevice(Environment.GetEnvironmentVariable("PLAYBACK_WAV"));
        }
    }

    /// <summary>
    /// An output device playing a WAV file in a loop.
    /// </summary>
    public class MMDevice
    {
        public AudioMeterInformation AudioMeterInformation { get; private set; }

        internal MMDevice(string fileName)
        {
            AudioMeterInformation = string.IsNullOrEmpty(fileName)
                ? new AudioMeterInformation(new short[0], 2, 1)
                : Load(fileName);
        }

        /// <summary>
        /// Reads the samples of a 16-bit PCM WAV file.
        /// </summary>
        private static AudioMeterInformation Load(string fileName)
        {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(fileName)))
            {
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "RIFF")
                    throw new InvalidDataException(fileName + " is not a WAV file");
                reader.ReadBytes(8);

                int channels = 0, sampleRate = 0, bits = 0;
                while (true)
                {
                    string id = Encoding.ASCII.GetString(reader.ReadBytes(4));
                    int size = reader.ReadInt32();
                    if (id == "fmt ")
                    {
                        byte[] format = reader.ReadBytes(size);
                        channels = BitConverter.ToInt16(format, 2);
                        sampleRate = BitConverter.ToInt32(format, 4);
                        bits = BitConverter.ToInt16(format, 14);
                        if (BitConverter.ToInt16(format, 0) != 1 || bits != 16)
                            throw new NotSupportedException(fileName + " is not 16-bit PCM");
                    }
                    else if (id == "data")
                    {
                        byte[] data = reader.ReadBytes(size);
                        short[] samples = new short[data.Length / 2];
                        Buffer.BlockCopy(data, 0, samples, 0, samples.Length * 2);
                        return new AudioMeterInformation(samples, channels, sampleRate);
                    }
                    else
                        reader.ReadBytes(size + (size & 1));
                }
            }
        }
    }

    /// <summary>
    /// The device's peak meter. Each read gives the peak of the samples played since the previous
    /// read of the same value.
    /// </summary>
    public class AudioMeterInformation
    {
        private readonly short[] samples;
        private readonly int channels;
        private readonly int sampleRate;
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private long masterRead;
        private readonly long[] channelRead;

        internal AudioMeterInformation(short[] samples, int channels, int sampleRate)
        {
            this.samples = samples;
            this.channels = channels;
            this.sampleRate = sampleRate;
            channelRead = new long[channels];
            PeakValues = new AudioMeterInformationChannels(this);
        }

        /// <summary>
        /// The largest peak of all channels since the previous read.
        /// </summary>
        public float MasterPeakValue
        {
            get
            {
                float peak = 0;
                long now = Played();
                for (int channel = 0; channel < channels; channel++)
                    peak = Math.Max(peak, Peak(channel, masterRead, now));
                masterRead = now;
                return peak;
            }
        }

        /// <summary>
        /// The peak of each channel since its previous read.
        /// </summary>
        public AudioMeterInformationChannels PeakValues { get; private set; }

        internal float ChannelPeak(int channel)
        {
            if (channel < 0 || channel >= channels)
                throw new ArgumentOutOfRangeException(nameof(channel));
            long now = Played();
            float peak = Peak(channel, channelRead[channel], now);
            channelRead[channel] = now;
            return peak;
        }

        /// <summary>
        /// Frames played so far.
        /// </summary>
        private long Played()
        {
            return (long)(clock.Elapsed.TotalSeconds * sampleRate);
        }

        /// <summary>
        /// The peak of one channel over the frames from start to end, the file looping; at most
        /// one whole pass is looked at.
        /// </summary>
        private float Peak(int channel, long start, long end)
        {
            long frames = samples.Length / channels;
            if (frames == 0)
                return 0;
            start = Math.Max(start, end - frames);
            int peak = 0;
            for (long frame = start; frame < end; frame++)
                peak = Math.Max(peak, Math.Abs((int)samples[(frame % frames) * channels + channel]));
            return peak / 32768f;
        }
    }

    /// <summary>
    /// Per-channel peaks, read by index.
    /// </summary>
    public class AudioMeterInformationChannels
    {
        private readonly AudioMeterInformation meter;

        internal AudioMeterInformationChannels(AudioMeterInformation meter)
        {
            this.meter = meter;
        }

        public float this[int index]
        {
            get { return meter.ChannelPeak(index); }
        }
    }
}
