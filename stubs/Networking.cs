// Stand-in for UnityWebRequest as used for audio: reads the file that a file URI names and decodes
// it as MP3 with NLayer.
using System;
using System.IO;
using NLayer;

namespace UnityEngine.Networking
{
    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError }

        private readonly string _uri;

        internal UnityWebRequest(string uri) => _uri = uri;

        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        internal byte[] Data { get; private set; }

        /// <summary>Reads the whole file now; the coroutine that yields it resumes in the next frame.</summary>
        public UnityWebRequest SendWebRequest()
        {
            try
            {
                Data = File.ReadAllBytes(new Uri(_uri).LocalPath);
                result = Result.Success;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is UriFormatException)
            {
                error = ex.Message;
                result = Result.ConnectionError;
            }

            return this;
        }

        public void Dispose() => Data = null;
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new(uri);
    }

    public static class DownloadHandlerAudioClip
    {
        /// <summary>The decoded clip, or null where the bytes are not MP3.</summary>
        public static AudioClip GetContent(UnityWebRequest www)
        {
            try
            {
                using var mpeg = new MpegFile(new MemoryStream(www.Data));
                var buffer = new float[4096];
                long samples = 0;
                int read;
                while ((read = mpeg.ReadSamples(buffer, 0, buffer.Length)) > 0)
                {
                    samples += read;
                }

                return samples == 0 ? null : new AudioClip { length = (float)samples / mpeg.Channels / mpeg.SampleRate, frequency = mpeg.SampleRate };
            }
            catch (InvalidDataException)
            {
                return null;
            }
        }
    }
}
