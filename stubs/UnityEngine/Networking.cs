// Stand-in for Unity's web requests (UnityEngine.Networking.UnityWebRequest, ...), audio loading
// only: a file:// URI is read and decoded at once (WAV directly, OGG through NVorbis, MP3 through
// NLayer).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        internal AudioType audioType;
        internal AudioClip clip;

        public string url { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }
        public bool isDone { get; private set; }

        public UnityWebRequest(string url)
        {
            this.url = url;
        }

        // Loads synchronously: the operation is done when it is returned.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            Load();
            isDone = true;
            var op = new UnityWebRequestAsyncOperation { webRequest = this };
            op.isDone = true;
            return op;
        }

        private void Load()
        {
            string path;
            // Only the local path of the URI is used and nothing is ever fetched over a network,
            // so an http address ends in a connection error here instead of being downloaded as by
            // Unity.
            try { path = new Uri(url).LocalPath; }
            catch (UriFormatException) { Fail(Result.ConnectionError, "Cannot resolve destination host"); return; }
            if (!File.Exists(path)) { Fail(Result.ConnectionError, "Cannot connect to destination host"); return; }
            var type = audioType;
            if (type == AudioType.UNKNOWN)
            {
                switch (Path.GetExtension(path).ToLowerInvariant())
                {
                    case ".wav": type = AudioType.WAV; break;
                    case ".ogg": type = AudioType.OGGVORBIS; break;
                    case ".mp3": type = AudioType.MPEG; break;
                }
            }
            try
            {
                int channels, rate;
                float[] data;
                using (var stream = File.OpenRead(path))
                {
                    if (type == AudioType.WAV) data = AudioDecode.Wav(stream, out channels, out rate);
                    else if (type == AudioType.OGGVORBIS) data = AudioDecode.Ogg(stream, out channels, out rate);
                    else if (type == AudioType.MPEG) data = AudioDecode.Mp3(stream, out channels, out rate);
                    else throw new InvalidDataException("unsupported audio type " + type);
                }
                if (channels <= 0 || rate <= 0 || data.Length < channels) throw new InvalidDataException("no audio data");
                clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), data.Length / channels, channels, rate, false);
                clip.SetData(data, 0);
                result = Result.Success;
            }
            catch (Exception e)
            {
                Fail(Result.DataProcessingError, "Unsupported file or audio format (" + e.Message + ")");
            }
        }

        private void Fail(Result r, string message)
        {
            result = r;
            error = message;
        }

        /// <summary>
        /// Releases nothing here; Unity's Dispose frees the request's native memory and its
        /// handlers.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            return new UnityWebRequest(uri) { audioType = audioType };
        }
    }

    public class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www)
        {
            if (www.result != UnityWebRequest.Result.Success)
                throw new InvalidOperationException("Cannot get content from an unsuccessful UnityWebRequest: " + www.error);
            return www.clip;
        }
    }

    // Decoders: each returns interleaved float samples.
    internal static class AudioDecode
    {
        public static float[] Wav(Stream stream, out int channels, out int rate)
        {
            var r = new BinaryReader(stream);
            if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "RIFF") throw new InvalidDataException("not a RIFF file");
            r.ReadInt32();
            if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "WAVE") throw new InvalidDataException("not a WAVE file");
            int format = 0, bits = 0;
            channels = rate = 0;
            while (stream.Position + 8 <= stream.Length)
            {
                string id = Encoding.ASCII.GetString(r.ReadBytes(4));
                long size = r.ReadUInt32();
                long next = stream.Position + size + (size & 1);
                if (id == "fmt ")
                {
                    format = r.ReadUInt16();
                    channels = r.ReadUInt16();
                    rate = r.ReadInt32();
                    r.ReadInt32();
                    r.ReadUInt16();
                    bits = r.ReadUInt16();
                    // WAVE_FORMAT_EXTENSIBLE: the real format leads the sub-format GUID.
                    if (format == 0xFFFE && size >= 26) { r.ReadBytes(8); format = r.ReadUInt16(); }
                }
                else if (id == "data")
                {
                    if (channels == 0) throw new InvalidDataException("data before fmt chunk");
                    var bytes = r.ReadBytes((int)Math.Min(size, stream.Length - stream.Position));
                    return Pcm(bytes, format, bits);
                }
                stream.Position = next;
            }
            throw new InvalidDataException("no data chunk");
        }

        private static float[] Pcm(byte[] b, int format, int bits)
        {
            int step = bits / 8;
            if (step == 0 || !(format == 1 && bits <= 32 || format == 3 && bits == 32))
                throw new InvalidDataException("unsupported WAV format " + format + "/" + bits + " bit");
            var data = new float[b.Length / step];
            for (int i = 0; i < data.Length; i++)
            {
                int o = i * step;
                if (format == 3) data[i] = BitConverter.ToSingle(b, o);
                else if (bits == 8) data[i] = (b[o] - 128) / 128f;
                else if (bits == 16) data[i] = BitConverter.ToInt16(b, o) / 32768f;
                else if (bits == 24) data[i] = ((b[o] << 8 | b[o + 1] << 16 | b[o + 2] << 24) >> 8) / 8388608f;
                else data[i] = BitConverter.ToInt32(b, o) / 2147483648f;
            }
            return data;
        }

        public static float[] Ogg(Stream stream, out int channels, out int rate)
        {
            using (var v = new NVorbis.VorbisReader(stream, false))
            {
                channels = v.Channels;
                rate = v.SampleRate;
                return ReadAll((buf, n) => v.ReadSamples(buf, 0, n), channels);
            }
        }

        public static float[] Mp3(Stream stream, out int channels, out int rate)
        {
            using (var m = new NLayer.MpegFile(stream))
            {
                channels = m.Channels;
                rate = m.SampleRate;
                return ReadAll((buf, n) => m.ReadSamples(buf, 0, n), channels);
            }
        }

        private static float[] ReadAll(Func<float[], int, int> read, int channels)
        {
            var all = new List<float>();
            var buf = new float[4096 * Math.Max(1, channels)];
            int n;
            while ((n = read(buf, buf.Length)) > 0)
                for (int i = 0; i < n; i++) all.Add(buf[i]);
            return all.ToArray();
        }
    }
}
