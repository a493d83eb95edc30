// Stand-in for Unity's web requests (UnityEngine.Networking), for the file URIs that load audio clips.
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        private readonly string uri;
        internal AudioClip clip;
        public Result result { get; private set; }
        public string error { get; private set; }
        internal UnityWebRequest(string uri) { this.uri = uri; }

        /// <summary>Reads the file behind the URI; only a real RIFF/WAVE file gives a clip.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // Result and error are set before SendWebRequest returns, unlike Unity, where the
            // request runs over later frames and result reads InProgress until it is done.
            string path = new Uri(uri).LocalPath;
            if (!File.Exists(path)) { result = Result.ConnectionError; error = "Cannot connect to destination host"; }
            else
            {
                var bytes = File.ReadAllBytes(path);
                if (bytes.Length < 12 || Encoding.ASCII.GetString(bytes, 0, 4) != "RIFF" || Encoding.ASCII.GetString(bytes, 8, 4) != "WAVE") { result = Result.DataProcessingError; error = "Unable to decode the audio data"; }
                else { result = Result.Success; clip = new AudioClip { name = Path.GetFileNameWithoutExtension(path) }; }
            }
            return new UnityWebRequestAsyncOperation();
        }
        public void Dispose() { }
    }
    public sealed class UnityWebRequestAsyncOperation : AsyncOperation { }
    public static class UnityWebRequestMultimedia { public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) { return new UnityWebRequest(uri); } }
    public static class DownloadHandlerAudioClip { public static AudioClip GetContent(UnityWebRequest www) { return www.clip; } }
}
