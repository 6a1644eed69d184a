// Stand-in for the Unity engine's WWW: reads a plain path or a file:// URL (http through HttpClient),
// and is done when its constructor returns.
using System;
using System.IO;

namespace UnityEngine
{
    public class WWW : IDisposable
    {
        public WWW(string url)
        {
            try
            {
                if (url.StartsWith("http://") || url.StartsWith("https://"))
                {
                    bytes = Networking.UnityWebRequest._Client.GetByteArrayAsync(url).Result;
                }
                else
                {
                    bytes = File.ReadAllBytes(url.StartsWith("file://") ? new Uri(url).LocalPath : url);
                }
            }
            catch (Exception e)
            {
                error = e.Message;
                bytes = new byte[0];
            }
            isDone = true;
        }

        public bool isDone { get; private set; }
        public byte[] bytes { get; private set; }
        public string error { get; private set; }

        public void Dispose()
        {
        }
    }
}
