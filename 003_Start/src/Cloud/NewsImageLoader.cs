/*
 * Downloads an image on a thread-pool thread, then decodes it into a frozen bitmap after the await
 * and hands it to a callback. Failures go to an error callback instead of escaping.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace Start.Cloud
{
    /// <summary>情报配图：后台下载，回到调用线程（UI）交付位图。</summary>
    public static class NewsImageLoader
    {
        /// <summary>
        /// Because this is async void, every exception is caught inside it. An exception thrown by
        /// onError itself is also swallowed.
        /// </summary>
        public static async void LoadAsync(string url, Action<BitmapImage> onLoaded, Action<Exception> onError)
        {
            try
            {
                byte[] data = await Task.Run(() =>
                {
                    using (var wc = new WebClient())
                    {
                        wc.Headers["User-Agent"] = "Start/1.0";
                        return wc.DownloadData(url);
                    }
                });
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole stream during EndInit. Freeze then makes the bitmap
                // read-only so it can be used from other threads.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = new MemoryStream(data);
                bmp.EndInit();
                bmp.Freeze();
                if (onLoaded != null) onLoaded(bmp);
            }
            catch (Exception ex)
            {
                try { if (onError != null) onError(ex); } catch { }
            }
        }
    }
}
