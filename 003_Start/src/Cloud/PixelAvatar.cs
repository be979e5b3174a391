/*
 * Supplies avatar images, either one of the built-in images stored as base64 text or an image
 * loaded from a URL. Both kinds are cached in static dictionaries guarded by one shared lock. Each
 * built-in index is decoded once, and each resolved URL keeps a single stored image. Relative URLs
 * are resolved against CloudConfig.BaseUrl. A failure while resolving or loading a remote image
 * falls back to the built-in image for the given index, which is itself clamped by
 * ChatService.ClampAvatar.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Start.Cloud
{
    public static class PixelAvatar
    {
        /// <summary>
        /// Number of built-in avatars; it matches the entries in Special and the 0..1 range that
        /// ChatService.ClampAvatar allows.
        /// </summary>
        public const int Count = 2;
        private static readonly Dictionary<int, BitmapSource> _cache = new Dictionary<int, BitmapSource>();
        /// <summary>
        /// Keyed by the URL after resolution, so a relative path and the absolute address it
        /// resolves to share one entry.
        /// </summary>
        private static readonly Dictionary<string, BitmapSource> _remoteCache = new Dictionary<string, BitmapSource>();
        /// <summary>
        /// Guards both caches; every read and write of either dictionary happens while it is held.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Returns the image at url, or the built-in image for index when url is empty or cannot be
        /// resolved or loaded.
        /// </summary>
        public static ImageSource Get(int index, string url)
        {
            if (string.IsNullOrEmpty(url)) return Get(index);
            var key = url;
            try
            {
                // A URL without an http, https or file scheme is treated as a path on the cloud
                // server.
                if (!key.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                    !key.StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
                    !key.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                {
                    var b = new Uri(CloudConfig.BaseUrl);
                    // GetLeftPart(UriPartial.Authority) keeps only the scheme, host and port of
                    // the base URL and drops its path, and a missing leading slash is added. So
                    // "img/a.png" becomes the server root followed by /img/a.png.
                    key = b.GetLeftPart(UriPartial.Authority) + (key.StartsWith("/") ? key : "/" + key);
                }
            }
            catch { return Get(index); }
            // Only the lookup happens under the lock; the image is created outside it, so other
            // callers are not held while it is set up.
            lock (_lock)
            {
                BitmapSource cached;
                if (_remoteCache.TryGetValue(key, out cached)) return cached;
            }
            // Exceptions from building the URI or setting up the image return the built-in image
            // and store nothing, so a later call tries the URL again.
            try
            {
                var img = new BitmapImage();
                img.BeginInit();
                img.UriSource = new Uri(key, UriKind.Absolute);
                // Only the width is set, so the decoded height scales to keep the aspect ratio.
                img.DecodePixelWidth = 144;
                // OnLoad reads the whole image into memory when loading instead of keeping the
                // source open.
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                img.EndInit();
                // Frozen when possible so the shared instance is read-only and can be used from
                // threads other than the one that created it. An image still downloading cannot
                // be frozen and stays tied to the thread that created it.
                if (img.CanFreeze) img.Freeze();
                // Two callers can load the same URL at once; this second lookup returns whichever
                // image was stored first, so all later callers get the same instance.
                lock (_lock)
                {
                    BitmapSource cached;
                    if (_remoteCache.TryGetValue(key, out cached)) return cached;
                    _remoteCache[key] = img;
                }
                return img;
            }
            catch { return Get(index); }
        }

        /// <summary>
        /// Returns the built-in image for index after clamping. It is decoded on first use while
        /// the lock is held, so each index is decoded only once.
        /// </summary>
        public static ImageSource Get(int index)
        {
            index = ChatService.ClampAvatar(index);
            lock (_lock)
            {
                BitmapSource cached;
                if (_cache.TryGetValue(index, out cached)) return cached;
                var bmp = DecodeSpecial(index);
                _cache[index] = bmp;
                return bmp;
            }
        }

        /// <summary>
        /// Decodes one embedded image from base64 text. OnLoad reads the memory stream completely
        /// during EndInit, and Freeze makes the result read-only and usable from any thread, which
        /// the shared cache depends on.
        /// </summary>
        private static BitmapSource DecodeSpecial(int index)
        {
            var bytes = Convert.FromBase64String(Special[index]);
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.StreamSource = new MemoryStream(bytes);
            bi.EndInit();
            bi.Freeze();
            return bi;
        }

        /// <summary>
        /// Encoded image data for the built-in avatars, indexed by the clamped avatar number; it
        /// needs one entry for each index ClampAvatar can return.
        /// </summary>
        private static readonly string[] Special = new string[] {
"iVBORw0KGgoAAAANSUhEUgAAAGAAAABgCAYAAADimHc4AAAAAXNSR0IArs4c6QAAAARnQU1BAACxjwv8YQUAAAAJcEhZcwAADsMAAA7DAcdvqGQAAAcCSURBVHhe7Z1tiBVlFMf3Yx+jT/YlTPqQaVYmmn4QTSxRocAgwaQNDVQUF7NYTGoz10KM3Rubmi/5EpqmudqLFmy4+BLu7l1ukiZGuaW7ezcLK9JMxfs0/3m5zjye5848M3N37k7ngR+yzMyZc85v3r3MVJVrFPqyj4l8xwSRz1Yb/9YVOdawVXwyr7ViQX7ufK38jTo6JtilVd4Q3W0PI9lCPpszEhYlaVkhRGZM5YL8qLxdFPIdZwr5zoZEpYh8brDR8HWF3mwXlaSSFAhwY8j4o9DbuQUbod2a8g7RlbsT9o3mX6US8iVlAtwYh92PxK9tg+xWxT9ET7YWxqmVO9zMbhc39tcqubltJl14hYD8qLwdUB9VtwM2zEJfx1ui6/AddtuiD2urzx6iViiDJK8uu0/JjVUjyMIrBeRH5e2A+qi6ZczzYRx7g32s9z+52rCAWxjnxzyuBu1W6g+cWPwOOTIswIt5SOpun2m3NPiwtny95gM/AddeH2oW2W+sHymu7x0dmGu7HhX/7nzkFg3DPPnrCgCQoHXJah3zO85QwfzwE9DfoInXT44PDZZ3xwsjAJgbc0/2frvFpUfQEy4FC1Bj3jMZG7fdZnrgUpNaOCgsoDTGntBst/r2gcsm63hFLxyEShfwzZ6Joql+chH87Z4uE7cAE9Vds/V8g1hAg0oXgKY/OHZ6Efztni5TDgHkXoATRNStH7CAYBR626bYrbeG+UCJmFEXFhAM44R82G69NXDXRs0oc+PENnF118tqMtM9CSeNLCDqOcCsj6rbBv2h+iZjHm2cKyLrPxzoGWWwkj8X3KPk8pJ7vQknjCxAF1kA6qPqdkB/qL4pqDYFmE/v6BlugwXEJwCPry0BGne9LCBGAcbdsSmAmqhiwAloGGY2MTTSs6A4BQDzoRs1QcVAExA3sQuwfr1AT6RgAXHvAT3Zp6kJKlhA3HtAT3sNNcHhypEPxMXNi4v0vjZJXHh+kJLuFwaJnjl3pxbUR9XtgP64+4X+UX11wD0AfnxETgQI8v0zdzEhQf+ovjqwgDLDAhKGBSQMC0gYFpAwLCBhIguQ7wP86G6cLbrenKbky0UTRebZ0aHB8lRch3LHR31U3Soi3wfo8nd2l+j7dKWStYtniEnDh4QGy1NxHcodH/VRdYeFBUiwAB9YgA9+AnJ7M6Lj0O7QYHkqrkO54w94AZfPHhFRBpan4jqUOz4LYAGlYQF6+Aq4cupz8XvrpsBcOrqJTNxBblBn+wmx8b1GJZjuHroC4o6P+qi6VaB/VF8dfAUgyNkNCwNz8atGMnEHuUFowphhQ5RgunvoCog7Puqj6laB/lF9dWABLIAFsADXYAESLIAFeGABLKA0fgIuHf/QLNLh+L4NYu2KJUow3T3/uX1rROc7Lyr5du1S8d3WlUVaN9WTcR3k+MiPytthwAuICpp8YN4TgcH8VJywsAAWUBoW4IUFsIB4YQE+sAAvLIAF6NGaWSjW18xQsnr2JLF82qjAYH738ohPrTcoqReAJk0ZMaRsID613qCwgIiwAB9YgERUAed3Lxc/bV9a5FhmgdkEFSurnxQ1T41TsnDqaDF/8sjAYH738ohPrddBPkfI+V9orifrVpG4ACR9MjO3yBdvzCK3zEoBEkrlf27HMrJuFSxAExaQMBUnIOrvgtIm4OeP68i6VUT+XZAu8i/j0ibgfPMqsu6wsAAJFpAwqROgex9w4N1a0fbZ5n4D63Ov3+8+4OLX68i6w1J2Abr8deqguP5PX7+B9VF5qEB9VN1hYQEswMv/T0DEl3XL4Bj5o3GsDMtv2X2eBuWPt4jTTY2xgXju+FgflYeK2M8B+LoDNSEsvxhXCTnjaiEs3Ud3ehqEpu0fOSY2EM8dH+uj8lCB+qi6w4JDUOCXtgaBBehhCNB7a6IfLECPKnzvipoQltM76sjEg/LDnnqBpjic2bJatC9bHBuI546P9VF5qEB9VN1hMV/can7fhJgYhhMbXyUTTwuoj6o7LJaAmF5dD1hAcIqvsI/zSogFaGDcApgCcB6I4+sZ4ODGNaL57ZrUgvqousORG2wKwIjy6So376/fJkZNfSW1oD6qbl3wxnq79dbQfYWxChYQjEJPe43d+lsjjr2ABfhjfq+B+tyt9Wly78ztLftFU2NTYOYuqicTTwuoj6pbBfon9xRHG7vltw/5khRBHhj3XGAeenw+mXhaQH1U3SrQP3c/jaNMzm41PcwPebq+E88CvEQRYF5pBvn2vLGLFD/qxgK8RNoDSh165OFcFekKGD5+jplkWkF9VN0qigKcmy6dgYV0BTBe0D+cV+2W6o/qubV7qcBMMGpeqmu1WxluDB07q44KzAQD/bNbGW6wgGiwgIRhAQnDAhKmtICqqv8AqPZi0LK761YAAAAASUVORK5CYII=",
"iVBORw0KGgoAAAANSUhEUgAAAGAAAABgCAYAAADimHc4AAAAAXNSR0IArs4c6QAAAARnQU1BAACxjwv8YQUAAAAJcEhZcwAADsMAAA7DAcdvqGQAAAifSURBVHhe7Z1bbBRVGIB59NFHH30khugmEjWgBqMxGIyReCOECBIiTbBSU65ysbW0pU1pl1pYKIVW29oWrJTQAkKlSLjWFsSigAnWsG1QS3floigPczz/7JzhzOk/O2dubbeck3yB3Z35z3/+b3bOmd1mZ1JY7UZceyYZJzOSA2QB/TfPluOtdcOtK4955eJn7/5wbN0rvzHgMbadHdA/mhcjlf8MwBja+Gs0yQgkm4hr5+n/iRsSndtJomqqZ06vfJzUzZ1sAo+x7Wyh/WN5pSWuXUoMaBVjKiV5nTxKE4nRRPrRJCXJSAEcdPzJxKBWS/8fMUoTbkv2k4d1+wPaXTEZL2S6AAuDWtMf/eQRo1TBt0ScrALjaOcecSvgZsML5E77ayb9u14i3cXTTeBxutevVk63xgxSgA4cmFpxfz95yCib/wZHPQ16EO/QH24FQFHv9WVJ07t1puUdAhIsMQMXkALmw0DeDXCu9zK5yjJRBaTQrsNq0Cil+0aDRII+5YhMbAGAdnf4mjbHKKl804/8AIo/3NNNhjqqbLnRsMhaEAfcCoh3zNElMGBO4ONB/1heDMgfG5c76LzgZsmqn/PpWhcP5g4YxO+Fj9kyVPaEpSBOuBUgAvvz8aB/LC8G5I+Nyy1wMA8NkslGidO3ICdcJeA+VEI/HNxGmfEGS01sZ68oAVaohL1GqUc2WDbp5ytuh76eODnQfsozV1uK0IEx/iyZohdBluSu58ittlmegf35eNA/lhdDFOC3HrA/jYNfNVM79Ar3fmcA7LR+Q7lnzu9chQ4sUxAF+K0H7I++C2CCEI/+IDpUAqzA/hCHLk1nGqVPNeMDJUtngBIQjgD6LugySp9q9Oi/znfEUALCEaCfbdiKSP/CgeuERwkIS4DOgpSAAa2Ye9KCEhCigEGtKSUgzVWvEhCeADoPJFMCuA7EdW51zW40ECO/eDPZUFplUhstIkdiq0yuVC8kw1UvZiy/1maRs/VFJi3bo5bxwvixutjR3HzIrDWQ+mqRe8KtYUiiNFptcrR6DbnZMG/CAuPjxwvjx+piBxzQfL1Tf73APaEEpCdwAclr5HX+CSUgPcELiGs5/BNhCxiKzSaDpS+PWyA/LG+GXwEj54DUHx+NmgAY5JWcyLgF8sPyZvgVAPXl660ECCgBY0zGC6jfUqonaceJiizSU/jWuAXyw/JmwPj48Y47AQ8aSsAYowSMMYELcPudZ90XbWhijOWrPyXvLVwSGBAP64cx2v3B+LG62GF8J2wvwC2dh3vQxBgwiKenPhsYEA/rhzHa/cH4sbrIogQ4oAQIKAECTgLez8ohr856wzPvvD1fLwLD7RwA+2NxZYH8sX4YE/4dAPtjcWUJu38lwAElQAlIS+gCxHNySUmUtO3rkOZw53fk5Jlek6av9qP9MOB1fnvYH4trB+TH5+s054x7ASJQFD8N9sfiMsKOL6IECCgBDigBVsZcwOVfrpLvz/1osq+jk8RqGk3gOb65FeAUf+/+Q6S1rcOkYGOULM5eaZKdu47kri4wWV9Ybukv4wWIBd6280sSmfaqCRSJb24FOMVf/clGMm/hB9KABL4/JUBACXBACbAy5gLgnAxFYSxastpSIL8CnOJvLI9Z5oAVazZYCg7zADv/AxNuDoAC8wUR8SvAbfzolhqLAPGIF1ECBJQAB5QAK6MuQPyspq6xlXycX2YLvM5vX7qpisxfkGVL9ofLyNq1+SaFdF3Px4vReaD9YNd9DnVZ4ucXV1gEZC+zXgeINDS0o3WRZdQF+AWKPDXylDSwPb9/Z9cpkkjcMoHH/OtQVF4ATML8Y5Gy8hq0LrIoAUqAO5QAAb8CKrd9TnbUtUizOGspWmg7YHt+/7b2TnLidK9Jy9cHLPnAOp+d34Hl6wotj0Uyfg6AouxpOyTN0pyVaKHtgO2xOAzoH8tLFhg/VhdZlAAlQAnIKAGbotv0osoC22NxGE4CxDlB5IGbA4LGSQAUGVv9MDJ+FaQEKAFoXgwlIGScBKg5IGScBDgB48fqIosSoAQoAeNKQGNzK9mytdqkveMgudDX5xnYn48H8fn+lABBABRp7tyFJi1NzeTfvxOegf35eBCf708JUAKUACwvWXwL8Ptj3Xt2HyF5RVHPbN3RYCmIk4Du08fJjlhMmoqycks8UQD0j+UlC4wfq4ssk+DuDtgLsmzf0UJWrC3yzOattZaCOAmAoj4/bYY0uTnLLPFEAdA/lpcsMH6sLrLAKcj2R1tlUAL8ChB+NdEtSoBPAXC/K+wFWfwKKCip1IvAiG2vJRXRKpPde1rJiVOnTOrrG0h+XoE0FRWVlngQn+8P+sfyksW3AGjwC67YizL4FZDpBCPA5qfrZVACvAswf8Lez0pICfAhgF4C6AJS88DIu2fIcPTwOT0JO/Y1lpMzbR8Fxs/f5pJ4tzywPRZHFsgfGxcDxo/VRQq6ANIFQKMCQrlX5O2fasjdk9MC497FOUQbWCENbI/FkQXyx8blm7h2ySh9qok/YRwUSoANcS3HKP39Fsa7QAlAoEc/ertb+mJkxMZOXOkmyd4tttw+uxgdmFdGXQDNHxuXCYwfq0s66NnGKPnI5npJSpP468AUW+4cfRIdmFdGWwDkj42LoUvA6mID3BrYKDXejFuWy98nXgnA64KirzSd7z1vd1M3FCUArwtGulOP2KRXRQ4Cbn0T0QcRFP9deBMttB2wPRZHFsgfGxdDVoB50eWmSX1ZQxPAEguLu72z0ULbAdtjcYJCRgDMq0ZJ3bfUxxRpTkdKAF4XRpzkGaX03uBGP7afmCoBI2ui4/Fe8nbNuMd814iOHK4DguZ2Xzn553KhNLA9FicwkOsAWGrSf51XO14aTM5GByM6ftAxlu+p+0OG3fS5IaAb/2c6euHjWg768ULYTf9OmXaOnp4mMPpZIPU3VT5ONZMm/Q/7q48tU0WhJgAAAABJRU5ErkJggg=="
};
    }
}
