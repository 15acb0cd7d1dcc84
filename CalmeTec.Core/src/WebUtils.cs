/*
 * Collects image URLs from a web page and can download them into a local folder tree.
 * FindAllImages fetches the page at the URI given to the constructor and follows one meta refresh.
 * It then gathers images from img tags, linked stylesheets and url(...) references and resolves
 * each with ToAbsolute. When a folder is given, it saves each image through SaveImage. All HTTP
 * traffic goes through CreateWebRequest, which shares one static cookie container, so cookies set
 * by the page reach later stylesheet and image requests. Errors and progress go to a static log
 * builder that every instance shares and that each new instance resets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.Text.RegularExpressions;
using System.Drawing;

namespace CalmeTec.Core
{
    public class WebUtils
    {
        /// <summary>
        /// Captures the target URL of a meta refresh such as content="5; url=next.html". The URL
        /// must be followed by a space or a quote, so an unquoted value that ends right at '&gt;'
        /// does not match.
        /// </summary>
        private static string _metaRefreshRegex = "<meta[^>]*?http-equiv\\s*=\\s*[\"']?refresh[ '\"][^>]*?\\s*content\\s*=\\s*[\"']?[0-9]+\\s*;\\s*url\\s*=\\s*([^'\" >]+?)[ '\"][^>]*?>";
        /// <summary>
        /// Same pattern, but only where the refresh sits inside a noscript block.
        /// </summary>
        private static string _noScriptMetaRefreshRegex = "<noscript>.*?<meta[^>]*?http-equiv\\s*=\\s*[\"']?refresh[ '\"][^>]*?\\s*content\\s*=\\s*[\"']?[0-9]+\\s*;\\s*url\\s*=\\s*([^'\" >]+?)[ '\"][^>]*?>.*?</noscript>";
        /// <summary>
        /// Default base for ToAbsolute. FindAllImages can replace it after the www retry or a meta
        /// refresh, and CurrentUrl then reports the new address.
        /// </summary>
        private Uri _webUri;

        public Uri CurrentUrl { get { return _webUri; } }

        /// <summary>
        /// Static, so all instances write into one builder; ToAbsolute, GetUrlTextContent and
        /// SaveImage all append to it.
        /// </summary>
        private static StringBuilder _log = new StringBuilder();
        public StringBuilder Log { get { return _log; } }

        public WebUtils(Uri webPageAddress)
        {
            // Starts a fresh log, discarding entries from any earlier instance.
            _log = new StringBuilder();
            this._webUri = webPageAddress;
        }

        /// <summary>
        /// Keys are absolute image URLs. Values stay empty unless localSaveLocation is set. Then
        /// they hold the saved path, or null when SaveImage hit a WebException.
        /// </summary>
        public Dictionary<string, string> FindAllImages(FindImageType findImgType, string localSaveLocation = null)
        {
            // Dropping the static jar makes the next CreateWebRequest start a new one, so each
            // scan begins without cookies from an earlier scan.
            _cookieJar = null;

            string content = null;
            try
            {
                content = GetUrlTextContent(_webUri);
            }
            catch (Exception)
            {
                _webUri = new Uri(_webUri.ToString().Replace("http://", "http://www."));
                content = GetUrlTextContent(_webUri);
            }
            // check for refreshes
            var noScriptMatch = Regex.Match(content, _noScriptMetaRefreshRegex, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            // If any refresh sits inside noscript, no refresh is followed at all. Otherwise the
            // first plain meta refresh is resolved against the page, and its content replaces the
            // page's. Only one hop is taken.
            if (noScriptMatch == null || !noScriptMatch.Success)
            {
                var match = Regex.Match(content, _metaRefreshRegex, RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (match != null && match.Success)
                {
                    _webUri = new Uri(ToAbsolute(match.Groups[1].Value));
                    content = GetUrlTextContent(_webUri);
                }
            }

            Dictionary<string, string> result = new Dictionary<string, string>();

            // do the finds
            if (findImgType == FindImageType.All || findImgType == FindImageType.ImgOnly)
            {
                // Dictionary keys remove repeats across the three sources; the empty value is
                // filled later with the saved path.
                foreach (var img in FindImagesFromHtml(content))
                    if (!result.ContainsKey(img))
                        result.Add(img, "");
            }
            // CssOnly also includes url(...) references written in the page itself, not only those
            // in linked stylesheets.
            if (findImgType == FindImageType.All || findImgType == FindImageType.CssOnly)
            {
                foreach (var img in FindImagesFromCss(content))
                    if (!result.ContainsKey(img))
                        result.Add(img, "");

                foreach (var img in FindImagesFromInlineCss(content))
                    if (!result.ContainsKey(img))
                        result.Add(img, "");
            }

            // look inside css for cases where bg-images are defined in style tags that are in the css
            foreach (var key in result.Keys.ToArray())
            {
                // Keys are copied to an array so entries can be added and removed while looping,
                // and URLs added here are not revisited. A key containing .css, such as
                // url(other.css) from an @import, is fetched and scanned with itself as base, then
                // removed so only images remain.
                if (key.Contains(".css"))
                {
                    foreach (var img in FindImagesFromInlineCss(GetUrlTextContent(new Uri(key)), key))
                        if (!result.ContainsKey(img))
                            result.Add(img, "");

                    result.Remove(key);
                }
            }            

            if (!string.IsNullOrEmpty(localSaveLocation))
            {
                // CreateFolderStructure nests image folders under this directory.
                if (!Directory.Exists(localSaveLocation)) Directory.CreateDirectory(localSaveLocation);

                foreach (var img in result.Keys.ToArray())
                {
                    try
                    {
                        // SaveImage returns null after a WebException, so such entries keep a null
                        // value rather than being removed.
                        string savedFileName = SaveImage(img, localSaveLocation);
                        result[img] = savedFileName;
                    }
                    catch (Exception ex)
                    {
                        // Any other failure drops the image and is logged. This includes a null
                        // file name or a path outside the folder.
                        result.Remove(img);
                        _log.AppendFormat("ERROR reading image: {0}", ex.ToString()).AppendLine();
                    }
                }

                // SaveImage logs an INFO line per image, so this file is written whenever any
                // image was tried.
                if (_log.Length > 0) File.WriteAllText(Path.Combine(localSaveLocation, "_log.txt"), _log.ToString());
            }

            return result;
        }

        /// <summary>
        /// find css tags
        /// </summary>
        /// <param name="content">page content</param>
        private List<string> FindImagesFromCss(string content)
        {
            List<string> result = new List<string>();

            // Matches the href of any link tag. The check below keeps only hrefs containing .css
            // in any case, e.g. style.CSS?v=2.
            string cssRegex = "<link[^>]*?href\\s*=\\s*[\"']?([^'\" >]+?)[ '\"][^>]*?>";
            MatchCollection matches = Regex.Matches(content, cssRegex, RegexOptions.IgnoreCase | RegexOptions.Singleline);

            List<string> cssLinks = new List<string>();
            foreach (Match match in matches)
            {
                var foundLink = match.Groups[1].Value;
                if (foundLink.ToLowerInvariant().Contains(".css"))
                {
                    var absLink = ToAbsolute(foundLink);
                    // An href that cannot be resolved aborts the whole scan with an exception
                    // instead of being skipped.
                    if (absLink != null)
                    {
                        cssLinks.Add(absLink);
                    }
                    else { throw new Exception("css link cannot be translated to absolute! " + (foundLink)); }
                }
            }

            foreach (var csslink in cssLinks)
            {
                result.AddRange(FindImagesFromInlineCss(GetUrlTextContent(new Uri(csslink)), csslink));
            }

            return result;
        }

        //style='background:url(...)' 
        public List<string> FindImagesFromInlineCss(string content, string currUrl = null)
        {
            List<string> result = new List<string>();

            // The lazy group stops at the first closing parenthesis, so url('a.png') captures
            // 'a.png' with its quotes still in place.
            string urlRegex = "url\\((.*?)\\)";
            MatchCollection matches = Regex.Matches(content, urlRegex, RegexOptions.IgnoreCase | RegexOptions.Singleline);

            foreach (Match match in matches)
            {
                var foundLink = match.Groups[1].Value;
                // find actual placed image, not command orso
                if (IsImage(foundLink))
                {
                    // Quotes are stripped before resolving. The base is currUrl when given,
                    // otherwise the page address.
                    var transformed = ToAbsolute(foundLink.Replace("'", "").Replace("\"", ""), (currUrl ?? _webUri.ToString()));
                    if (transformed != null && !result.Contains(transformed))
                        result.Add(transformed);
                }
            }

            return result;
        }

        /// <summary>
        /// Filters out url(...) values that are not image links: data URIs, about:blank, fragment
        /// references like #id, and .htc files. The test runs on the raw capture, before quotes are
        /// removed.
        /// </summary>
        private bool IsImage(string imgLink)
        {
            return !imgLink.StartsWith("data:", StringComparison.InvariantCultureIgnoreCase) &&
                    string.Compare(imgLink, "about:blank", true) != 0 &&
                    !imgLink.StartsWith("#") &&
                    !imgLink.EndsWith(".htc", StringComparison.InvariantCultureIgnoreCase);
        }


        /// <summary>
        /// find img tags
        /// </summary>
        /// <param name="content">page content</param>
        private List<string> FindImagesFromHtml(string content)
        {
            List<string> result = new List<string>();

            // Captures the src of each img tag. The value must be followed by a space or a quote,
            // so <img src=a.png> is not matched.
            string imgRegex = "<img[^>]*?src\\s*=\\s*[\"']?([^'\" >]+?)[ '\"][^>]*?>";
            MatchCollection matches = Regex.Matches(content, imgRegex, RegexOptions.IgnoreCase | RegexOptions.Singleline);

            foreach (Match match in matches)
            {
                var foundLink = match.Groups[1].Value;
                // Unresolvable links come back null and are skipped; repeats are dropped too.
                var transformed = ToAbsolute(foundLink);
                if (transformed != null && !result.Contains(transformed)) 
                    result.Add(transformed);
            }

            return result;
        }

        private string ToAbsolute(string contentUrl, string baseUrlString = null)
        {
            var baseUrl = this._webUri;
            if (!string.IsNullOrEmpty(baseUrlString))
            {
                baseUrl = new Uri(baseUrlString);
            }

            Uri resultUri = null;
            try
            {
                if (contentUrl.StartsWith("//")) { return baseUrl.Scheme + ":" + contentUrl; }
                // Scheme, host and a non-default port are kept from the base.
                if (contentUrl.StartsWith("/")) { return baseUrl.Scheme + "://" + baseUrl.Authority + contentUrl; }
                if (contentUrl.StartsWith("http://", StringComparison.InvariantCultureIgnoreCase) || contentUrl.StartsWith("https://", StringComparison.InvariantCultureIgnoreCase))
                {
                    return contentUrl;
                }
                if (Uri.TryCreate(baseUrl, new Uri(contentUrl, UriKind.Relative), out resultUri))
                {
                    return resultUri.ToString();
                }
            }
            catch (Exception ex)
            {
                _log.AppendFormat("ERROR ToAbsolute: Url not resolved! ContentUrl: {0}, BaseUrl: {1}. Ex: {2}", contentUrl, baseUrl.ToString(), ex.ToString()).AppendLine();
                return null;
            }

            _log.AppendFormat("ERROR ToAbsolute: Url not resolved! ContentUrl: {0}, BaseUrl: {1}", contentUrl, baseUrl.ToString()).AppendLine();
            return null;
        }

        /// <summary>
        /// Downloads a URL as text using the shared cookie jar and the headers from
        /// CreateWebRequest. Every failure is logged. If the error message contains 404 past its
        /// first character, the result is an empty string, so a missing stylesheet adds no images.
        /// Any other failure is rethrown as a new exception carrying the URL and the original
        /// error.
        /// </summary>
        public static string GetUrlTextContent(Uri uri)
        {
            try
            {
                var request = CreateWebRequest(uri.ToString());
                var response = request.GetResponse();
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                _log.AppendFormat("ERROR GetUrlTextContent: {0}", ex.ToString()).AppendLine();
                if(ex.Message.IndexOf("404") > 0)
                {
                    return "";
                }
                throw new Exception(string.Format("ERROR GetUrlTextContent: url: {0}, ex: {1} ", uri, ex.ToString()));
            }
        }

        public static string GetImageNameFromUrl(string imgUrl, byte[] imageContent)
        {
            string[] segments = imgUrl.Split(new[] { "/" }, StringSplitOptions.RemoveEmptyEntries);
            var imgName = segments[segments.Length - 1];
            if (imgName.IndexOf("?") > 0) imgName = imgName.Substring(0, imgName.IndexOf("?"));
            if (imgName.IndexOf("&") > 0) imgName = imgName.Substring(0, imgName.IndexOf("&"));
            if (imgName.IndexOf("#") > 0) imgName = imgName.Substring(0, imgName.IndexOf("#"));
            if (imgName.IndexOf(".") <= 0)
            {
                try
                {
                    using (var img = Image.FromStream(new MemoryStream(imageContent)))
                    {
                        if (System.Drawing.Imaging.ImageFormat.Jpeg.Equals(img.RawFormat))
                            imgName += ".jpg";
                        else if (System.Drawing.Imaging.ImageFormat.Gif.Equals(img.RawFormat))
                            imgName += ".gif";
                        else if (System.Drawing.Imaging.ImageFormat.Png.Equals(img.RawFormat))
                            imgName += ".png";
                        else return null;
                    }
                }
                catch
                {
                    return null;
                }
            }

            return imgName;
        }

        /// <summary>
        /// Downloads imgUrl, mirrors its folder path under savePath, writes the bytes there and
        /// returns the full file path. A WebException returns null. Any other error is rethrown to
        /// the caller, including the one Path.Combine raises when GetImageNameFromUrl returns null.
        /// </summary>
        public static string SaveImage(string imgUrl, string savePath)
        {
            _log.AppendFormat("INFO SaveImage: url: {0}", imgUrl).AppendLine();
            try
            {
                var request = CreateWebRequest(imgUrl);
                var response = request.GetResponse();

                // The body is buffered in memory in 32 KB chunks because GetImageNameFromUrl may
                // need the bytes before the file is written.
                var buffer = new byte[32768];
                using (var responseStream = new MemoryStream())
                {
                    using (var reader = new BinaryReader(response.GetResponseStream()))
                    {
                        while (true)
                        {
                            int byteCount = reader.Read(buffer, 0, buffer.Length);

                            if (byteCount <= 0) break;
                            else responseStream.Write(buffer, 0, byteCount);
                        }
                        responseStream.Flush();
                    }

                    // ************* Save image file
                    var localPath = CreateFolderStructure(savePath, imgUrl);
                    var imgName = GetImageNameFromUrl(imgUrl, responseStream.ToArray());

                    // return saved file path
                    var savedFileLocation = Path.Combine(localPath, imgName);
                    // Checked again on the final path because the file name also comes from the
                    // URL and was not part of the folder checks.
                    if (!IsInsideFolder(savePath, savedFileLocation))
                        throw new IOException(string.Format("Image file path is outside the save folder: {0}", imgUrl));
                    File.WriteAllBytes(savedFileLocation, responseStream.ToArray());

                    return savedFileLocation;
                }
            }
            catch (WebException)
            {
                // ignore images that cant be downloaded
            }
            catch (Exception)
            {
                throw;
            }

            return null;
        }

        /// <summary>
        /// creates folder structure so same images in different from url structure can be shown on disk at the same time
        /// </summary>
        /// <param name="savePath">your root local save-to path</param>
        /// <param name="imgUrl">the url of the image to save</param>
        private static string CreateFolderStructure(string savePath, string imgUrl)
        {
            var segments = new Uri(imgUrl).Segments;
            // Uri.Segments return an array with the following values: "/" , "news_see/" and "hello.htm"
            segments = segments.Skip(1).Take(segments.Length - 2).Select(p => p.Replace("/", "")).ToArray();

            var localPath = savePath;
            foreach (var segment in segments)
            {
                localPath = Path.Combine(localPath, segment);
                // Each level is checked before it is created. A segment leading outside savePath
                // stops the save with an IOException, and no deeper folder is made.
                if (!IsInsideFolder(savePath, localPath))
                    throw new IOException(string.Format("Image folder path is outside the save folder: {0}", imgUrl));
                if (!Directory.Exists(localPath)) Directory.CreateDirectory(localPath);
            }
            return localPath;
        }

        /// <summary>
        /// Tests whether path lies at or below basePath after both are made full and given one
        /// trailing separator; case is ignored. The separator keeps sibling names from matching:
        /// C:\out\ is not a prefix of C:\outside\x\. An empty argument stands for the current
        /// directory.
        /// </summary>
        private static bool IsInsideFolder(string basePath, string path)
        {
            char[] separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            var baseFull = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath).TrimEnd(separators) + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path).TrimEnd(separators) + Path.DirectorySeparatorChar;
            return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }


        /// <summary>
        /// Shared by every request from CreateWebRequest across instances, so cookies from the page
        /// are sent with later stylesheet and image requests. FindAllImages clears it at the start
        /// of each scan.
        /// </summary>
        private static CookieContainer _cookieJar;

        /// <summary>
        /// Creates a request with browser-like Accept, language and user-agent headers and attaches
        /// the shared cookie jar, creating the jar on first use.
        /// </summary>
        public static HttpWebRequest CreateWebRequest(string url)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);

            // cookies
            if (_cookieJar == null) _cookieJar = new System.Net.CookieContainer();
            request.CookieContainer = _cookieJar;

            // http headers
            request.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
            request.Headers.Add("Accept-Language", "en-us,en;q=0.5");
            // NoCacheNoStore sends each fetch to the server and keeps responses out of the local
            // cache.
            request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            request.UserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64; rv:10.0.2) Gecko/20100101 Firefox/10.0.2";

            return request;
        }

        /// <summary>
        /// Returns the page text with img src, url(...), stylesheet link href and script src values
        /// rewritten to absolute URLs against the page address. Each pass runs its regex on the
        /// output of the previous pass. Links that ToAbsolute cannot resolve are left as they were.
        /// </summary>
        public string ReplaceRelativePaths(string pageContent)
        {
            string imgRegex = "<img[^>]*?src\\s*=\\s*[\"']?([^'\" >]+?)[ '\"][^>]*?>";
            MatchCollection matches = Regex.Matches(pageContent, imgRegex, RegexOptions.IgnoreCase | RegexOptions.Singleline);

            foreach (Match match in matches)
            {
                // Within the matched tag, every copy of the link text is swapped, so the same text
                // in another attribute such as alt changes too.
                var foundLink = match.Groups[1].Value;
                var transformed = ToAbsolute(foundLink);
                if (transformed != null)
                {
                    // Every occurrence of this tag in the page is replaced, so a link that the page
                    // holds twice is made absolute once.
                    pageContent = pageContent.Replace(match.Value, match.Value.Replace(foundLink, transformed));
                }
            }

            // style='background:url(...)' 
            string urlRegex = "url\\((.*?)\\)";
            MatchCollection urlMatches = Regex.Matches(pageContent, urlRegex, RegexOptions.IgnoreCase | RegexOptions.Singleline);

            foreach (Match match in urlMatches)
            {
                var foundLink = match.Groups[1].Value;
                // find actual placed image, not command orso
                if (IsImage(foundLink))
                {
                    var transformed = ToAbsolute(foundLink.Replace("'", "").Replace("\"", ""), _webUri.ToString());
                    if (transformed != null)
                    {
                        pageContent = pageContent.Replace(match.Value, match.Value.Replace(foundLink, transformed));
                    }
                }
            }

            // find css relative links
            string cssRegex = "<link[^>]*?href\\s*=\\s*[\"']?([^'\" >]+?)[ '\"][^>]*?>";
            MatchCollection cssMatches = Regex.Matches(pageContent, cssRegex, RegexOptions.IgnoreCase | RegexOptions.Singleline);

            foreach (Match match in cssMatches)
            {
                var foundLink = match.Groups[1].Value;
                // Only hrefs containing .css are rewritten; other link tags, such as icons, keep
                // relative hrefs.
                if (foundLink.ToLowerInvariant().Contains(".css"))
                {
                    var transformed = ToAbsolute(foundLink);
                    if (transformed != null)
                    {
                        pageContent = pageContent.Replace(match.Value, match.Value.Replace(foundLink, transformed));
                    }
                }
            }

            // find javascript relative links
            string jsRegex = "<script[^>]*?src\\s*=\\s*[\"']?([^'\" >]+?)[ '\"][^>]*?>";
            MatchCollection jsMatches = Regex.Matches(pageContent, jsRegex, RegexOptions.IgnoreCase | RegexOptions.Singleline);

            foreach (Match match in jsMatches)
            {
                var foundLink = match.Groups[1].Value;
                // Every script tag with a src is rewritten; inline scripts have no src and are not
                // matched.
                var transformed = ToAbsolute(foundLink);
                if (transformed != null)
                {
                    pageContent = pageContent.Replace(match.Value, match.Value.Replace(foundLink, transformed));
                }
            }

            // Relative links elsewhere, such as anchor hrefs, are returned unchanged.
            return pageContent;
        }
    }
}
