/*
 * Drives the OneDrive web site the way a browser would: it signs in by scraping the Live login
 * pages or by loading caller-supplied cookies, then reads session values (cid, canary, app id) out
 * of the OneDrive home page. With those it calls the site's JSON endpoints to list, create, move,
 * rename and delete items, and opens download streams. Login and folder listing go through the
 * shared httpLib cookie jar. The other calls build raw HttpWebRequests whose CookieContainer is
 * filled from the skydriveCookies snapshot taken at login, so LoginSkydrive must succeed before
 * anything else. Reset wipes every session value, and failures surface as exceptions, false
 * returns or messages on the LogError event.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using MelreLin.Communication.Net;
using Newtonsoft.Json;

namespace MelreLin.Communication.SkyDrive.Services.WebBrowser
{
    /// <summary>
    /// Each instance carries one browser-like session; the constructor calls Reset so every field
    /// starts as an empty string or null rather than a default.
    /// </summary>
    internal class API2
    {
        // constants
        private const string DefaultUserAgent = @"Mozilla/4.0 (compatible; MSIE 8.0; Windows NT 6.1; WOW64; Trident/4.0; SLCC2; .NET CLR 2.0.50727; .NET CLR 3.5.30729; .NET CLR 3.0.30729; Media Center PC 6.0; InfoPath.3; .NET4.0C; .NET4.0E";
        /// <summary>
        /// Fetched after sign-in in both login paths; its HTML must contain the username to count
        /// as logged in and supplies cid, canary and appId.
        /// </summary>
        private const string SkydriveUrl = "https://onedrive.live.com/";
        /// <summary>
        /// GetGetItemsUrl compares folder ids against this value to decide whether the lid
        /// parameter stays empty.
        /// </summary>
        private const string RootId = "root";
        private const string DefaultAcceptLanguage = "en-US";
        /// <summary>
        /// 1048576 characters; GetSkydriveRespHtml drops any single line longer than this instead
        /// of appending it.
        /// </summary>
        private const int MaxLineSize = 1048576;

        // variables
        public CookieCollection skydriveCookies;
        /// <summary>
        /// Cookie jar used by the login requests, CreateFolder and GetItems; skydriveCookies is a
        /// snapshot of it taken right after the home page loads and is the only cookie source for
        /// the raw HttpWebRequest methods.
        /// </summary>
        public HttpLib httpLib = new HttpLib();
        /// <summary>
        /// appId and canary are sent as the Appid and Canary headers on every API call; they remain
        /// empty strings when the home page has no FilesConfig block.
        /// </summary>
        private string appId;
        private string bitProtocol;
        private string canary;
        /// <summary>
        /// Filled from the "hcid" value of the home page; GetGetItemsUrl sends it uppercased as the
        /// caller parameter.
        /// </summary>
        private string cid;
        private string uploadXapUrl;
        /// <summary>
        /// Set true only when the username check in LoginSkydrive passes; GetItemsJson refuses to
        /// send requests while it is false.
        /// </summary>
        private bool hasLogin;

        /// <summary>
        /// Raised through OnLogError and OnLogInfo, which check for null, so having no subscriber
        /// is fine.
        /// </summary>
        internal event Action<string> LogError;
        internal event Action<string> LogInfo;

        public API2()
        {
            Reset();
        }

        public string Cid
        {
            get { return this.cid; }
        }

        public string Canary
        {
            get { return this.canary; }
        }

        /// <summary>
        /// Restores the logged-out state; strings are set to "" rather than null so header
        /// dictionaries built later never receive null values.
        /// </summary>
        private void Reset()
        {
            skydriveCookies = null;
            httpLib.ClearCurCookies();
            cid = "";
            canary = "";
            appId = "";
            bitProtocol = "";
            uploadXapUrl = "";
            hasLogin = false;
        }

        /// <summary>
        /// Calls the full overload with keep-login on. That overload returns false only when the
        /// failed attempt left more than 20 cookies, since it throws for 20 or fewer, so here every
        /// failure ends as an exception.
        /// </summary>
        public void LoginSkydrive(string username, string password, string cookies)
        {
            if (!LoginSkydrive(username, password, cookies, true))
            {
                throw new Exception("(401) Can't connect OneDrive.");
            }
        }

        /// <summary>
        /// Either injects supplied cookies or posts the credentials to the Live login form, then
        /// loads the OneDrive home page and checks it for the username. Returns true on success; on
        /// failure it resets the session and throws or returns false depending on how many cookies
        /// were collected.
        /// </summary>
        public bool LoginSkydrive(string username, string password, string cookies, bool isKeepLogin)
        {
            GC.Collect();

            bool authenticated = false;
            // The cookie string is split on ';'. More than three parts counts as already signed in
            // and skips the password flow; for example "a=1; b=2; c=3; d=4" gives four parts.
            if (!String.IsNullOrEmpty(cookies))
            {
                CookieCollection curCookies = httpLib.GetCurrentCookies();
                string[] cookieArray = cookies.Split(new char[] { ';' });
                authenticated = cookieArray.Length > 3;
                foreach (string c in cookieArray)
                {
                    // TrimStart removes the space that follows each ';'; every cookie is bound to
                    // .live.com and marked Secure and HttpOnly.
                    Cookie cookie = WebResponseHelper.ParseCookie(c.TrimStart(), ".live.com");
                    cookie.Secure = true;
                    cookie.HttpOnly = true;
                    curCookies.Add(cookie);
                }
            }

            // Password flow: load the gologin page, follow its meta-refresh URL to the sign-in
            // page, then post the form built from that page to its post.srf URL.
            if (!authenticated)
            {
                string mainHtml = httpLib.GetUrlRespHtml("https://onedrive.live.com/?gologin=1");
                string loginSrfUrl = ExtractLoginSrfUrl(mainHtml);
                string loginSrfHtml = httpLib.GetUrlRespHtml(loginSrfUrl);
                httpLib.RemoveCookieVersion();

                string srfPostUrl = ExtractSrfPostUrl(loginSrfHtml);

                // Redirects are disabled for the credential post and its response is closed
                // without reading the body.
                Dictionary<string, string> optDict = new Dictionary<string, string>();
                optDict.Add("AllowAutoRedirect", "false");

                // Throws here if the sign-in page lacks the PPFT field, before any credentials are
                // posted.
                Dictionary<string, string> postDict = GetPostSrfPostDict(loginSrfHtml, username, password, isKeepLogin);
                httpLib.GetUrlResponse(srfPostUrl, optDict, postDict).Close();
                httpLib.RemoveCookieVersion();
            }

            HttpWebResponse skyDriveResp =
                httpLib.GetUrlResponse(SkydriveUrl);
            
            string skyDriveRespHtml = GetSkydriveRespHtmlLogin(skyDriveResp);
            skydriveCookies = httpLib.GetCurrentCookies();

            string target = "\"" + username.Replace("@", "\\u0040") + "\"";
            if (skyDriveRespHtml.IndexOf(target, StringComparison.CurrentCultureIgnoreCase) > 0)
            {
                hasLogin = true;
                ExtractValues(skyDriveRespHtml);
                return hasLogin;
            }
            else
            {
                // The cookie collection is kept because Reset sets skydriveCookies to null. 10 or
                // fewer cookies throws "(401)", 11 to 20 throws "(3001)" for two-step
                // verification, and more than 20 returns false.
                var tmpCookies = skydriveCookies;
                hasLogin = false;
                Reset();
                if (tmpCookies.Count <= 10)
                {
                    throw new Exception("(401) Can't connect SkyDrive.");
                }
                else if (tmpCookies.Count <= 20)
                {
                    throw new Exception("(3001) Two-step verification required.");
                }
                return hasLogin;
            }
        }

        /// <summary>
        /// Only local state is cleared; no sign-out request is sent and the username is not used.
        /// </summary>
        public void LogoutSkydrive(string username)
        {
            Reset();
        }

        /// <summary>
        /// Posts an AddFolder request through httpLib and returns the raw JSON reply in respJson.
        /// Any exception yields false, and respJson stays "" when the failure happens before a
        /// reply arrives.
        /// </summary>
        public bool CreateFolder(string folderName, string parentId, string cid, out string respJson)
        {
            respJson = "";
            try
            {
                string url = @"https://skyapi.onedrive.live.com/API/2/AddFolder?lct=1";
                Dictionary<string, string> heads = new Dictionary<string, string>();
                heads.Add("Accept", "application/json");
                heads.Add("Referer", "https://skyapi.onedrive.live.com/");
                heads.Add("Canary", this.canary);
                heads.Add("Appid", this.appId);
                heads.Add("X-Requested-With", "XMLHttpRequest");
                heads.Add("Cache-Control", "no-cache");

                string postData = GetCreateFolderPostData(folderName, parentId, cid);
                respJson = httpLib.GetUrlRespHtml(url, heads, "", null, 0, postData);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sends a DeleteItems request for a single item. A successful reply is read but not
        /// returned, and an error reply becomes the exception message.
        /// </summary>
        public void DeleteFile(string cid, string targetId, string itemId, bool overrideLock)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(@"https://skyapi.onedrive.live.com/API/2/DeleteItems");
            req.Method = "POST";
            req.Accept = "application/json";
            req.Headers["Accept-Language"] = "en-us,en;q=0.5";
            req.UserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64; rv:12.0) Gecko/20100101 Firefox/12.0";
            req.ContentType = @"application/x-www-form-urlencoded; charset=UTF-8";

            req.Headers["Appid"] = this.appId;
            req.Headers["X-Requested-With"] = "XMLHttpRequest";
            req.Referer = "https://skyapi.onedrive.live.com/";
            req.Headers["Canary"] = this.canary;

            req.CookieContainer = new CookieContainer();
            // The .NET default is 20 cookies per domain; a signed-in session can hold more (the
            // login check distinguishes more than 20), so the limit is raised to keep them all.
            req.CookieContainer.PerDomainCapacity = 40;
            // Requires a prior successful login: after Reset skydriveCookies is null, and
            // CookieContainer.Add rejects a null collection.
            req.CookieContainer.Add(this.skydriveCookies);

            using (Stream stream = req.GetRequestStream())
            {
                StreamWriter writer = new StreamWriter(stream);

                // Inserted as format argument {3} ahead of "items". With the flag set, the body
                // becomes
                // {"deletionType":2,"overrideLock":true,"items":["I"],"targetId":"T","cid":"C","group":0};
                // without it the pair is simply absent.
                string overrideLockStr = "\"overrideLock\":true,";
                if (!overrideLock)
                    overrideLockStr = "";

                string s = string.Format("{{\"deletionType\":2,{3}\"items\":[\"{2}\"],\"targetId\":\"{1}\",\"cid\":\"{0}\",\"group\":0}}", cid, targetId, itemId, overrideLockStr);
                writer.Write(s);
                writer.Flush();
            }

            string responseText = null;
            try
            {
                using (var weRep = (HttpWebResponse)req.GetResponse())
                using (var stream = weRep.GetResponseStream())
                {
                    StreamReader reader = new StreamReader(stream);
                    responseText = reader.ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                if (ex.Response != null)
                using (Stream stream = ex.Response.GetResponseStream())
                {
                    StreamReader reader = new StreamReader(stream);
                    responseText = reader.ReadToEnd();
                }

                OnLogError("Error in SkyDriveBrowser.DeleteFile: " + ex.Message + ", responseText: " + responseText);
                ThrowResponseIfNeed(responseText);
                throw;
            }
        }

        /// <summary>
        /// Opens a download stream for a URL. If redirects end on login.live.com, it completes the
        /// livefilestore sign-in and retries once without following redirects. Any final status
        /// other than 200, such as a 302 on the retry, closes the response and throws. The caller
        /// owns and must dispose the returned stream.
        /// </summary>
        public Stream DownloadItemByUrl(string url)
        {
            Uri uri = new Uri(url);
            HttpWebResponse resp = (HttpWebResponse)CreateDownloadRequest(uri).GetResponse();
            if (String.Compare(resp.ResponseUri.Host, "login.live.com", true) == 0)
            {
                // Consumes and disposes the first response's stream while reading the sign-in form
                // from it.
                LoginLiveFilesStore(resp);
                HttpWebRequest req = CreateDownloadRequest(uri);
                req.AllowAutoRedirect = false;
                resp = (HttpWebResponse)req.GetResponse();
            }

            if (resp.StatusCode != HttpStatusCode.OK)
            {
                resp.Close();
                throw new Exception(String.Format("DownloadItemByUrl: '{0}', status code: {1}", url, (int)resp.StatusCode));
            }
            return resp.GetResponseStream();
        }

        /// <summary>
        /// Requests a storage.live.com item by its uppercased resource id. UrlPathEncode leaves '#'
        /// untouched, so it is replaced with %23 to stop the file name from becoming a URL
        /// fragment. Redirects are off and the status is not checked, so whatever body the first
        /// response has is returned as a stream the caller must dispose.
        /// </summary>
        public Stream DownloadPermanentLink(string resourceId, string fileName)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(String.Format(@"https://storage.live.com/items/{0}?filename={1}", resourceId.ToUpper(), HttpUtility.UrlPathEncode(fileName).Replace("#", "%23")));
            req.Method = "GET";
            req.Accept = "*/*";

            req.Headers["Accept-Language"] = "en-us,en;q=0.5";
            req.UserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64; rv:12.0) Gecko/20100101 Firefox/12.0";
            req.ContentType = "application/octet-stream";
            req.Referer = "https://skyapi.onedrive.live.com/";

            req.CookieContainer = new CookieContainer();
            req.CookieContainer.PerDomainCapacity = 40;
            req.AllowAutoRedirect = false;
            req.CookieContainer.Add(this.skydriveCookies);

            HttpWebResponse resp = (HttpWebResponse)req.GetResponse();
            return resp.GetResponseStream();
        }

        /// <summary>
        /// Pages through GetItems 200 children at a time using the si offset and appends every
        /// page's item list to parsedItems. It stops when the first item's folder.children count
        /// differs from 200. For 450 children, offsets 0, 200 and 400 return 200, 200 and 50, then
        /// it returns true. Any request, parse or shape failure returns false, with earlier pages
        /// already in parsedItems.
        /// </summary>
        public bool GetItemsUnderFolder(string folderId, string cid, out Items parsedItems)
        {
            parsedItems = new Items();
            parsedItems.items = new List<Items.Item>();
            int from = 0;
            while (true)
            {
                string itemsJsonStr = ""; // json string
                if (!GetItemsJson(folderId, cid, from, out itemsJsonStr))
                {
                    return false;
                }

                Items itemsInfo;
                if (!ParseGetItemsJson(itemsJsonStr, out itemsInfo) || itemsInfo == null || itemsInfo.items == null || itemsInfo.items.Count == 0)
                {
                    return false;
                }

                foreach (var i in itemsInfo.items)
                {
                    parsedItems.items.Add(i);
                }

                List<Items.Child> children = itemsInfo.items[0].folder.children;
                if (children == null)
                {
                    return false;
                }

                // 200 matches the ps=200 page size in GetGetItemsUrl; a full page means another
                // request is needed, so the two values must change together.
                if (children.Count == 200)
                {
                    // there are more items/
                    from += 200;
                }
                else
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Sends a MoveItems request for one item and, on success, overwrites itemId with the
        /// "newId" value from the reply, or with null if the reply lacks it.
        /// </summary>
        public void MoveFile(string cid, string targetId, ref string itemId, bool overrideLock)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(@"https://skyapi.onedrive.live.com/API/2/MoveItems");
            req.Method = "POST";
            req.Accept = "application/json";
            req.Headers["Accept-Language"] = "en-us,en;q=0.5";
            req.UserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64; rv:12.0) Gecko/20100101 Firefox/12.0";
            req.ContentType = @"application/x-www-form-urlencoded; charset=UTF-8";

            req.Headers["Appid"] = this.appId;
            req.Headers["X-Requested-With"] = "XMLHttpRequest";
            req.Referer = "https://skyapi.onedrive.live.com/";
            req.Headers["Canary"] = this.canary;

            req.CookieContainer = new CookieContainer();
            req.CookieContainer.PerDomainCapacity = 40;
            req.CookieContainer.Add(this.skydriveCookies);

            using (Stream stream = req.GetRequestStream())
            {
                StreamWriter writer = new StreamWriter(stream);
                // The two bodies differ only by "overrideLock":true placed before "group".
                if (overrideLock)
                {
                    writer.Write(string.Format("{{\"items\":[\"{2}\"],\"targetId\":\"{1}\",\"cid\":\"{0}\",\"overrideLock\":true,\"group\":0}}", cid, targetId, itemId));
                }
                else
                {
                    writer.Write(string.Format("{{\"items\":[\"{2}\"],\"targetId\":\"{1}\",\"cid\":\"{0}\",\"group\":0}}", cid, targetId, itemId));
                }
                writer.Flush();
            }

            string responseText = null;
            try
            {
                using (HttpWebResponse weRep = (HttpWebResponse)req.GetResponse())
                using (Stream stream = weRep.GetResponseStream())
                {
                    StreamReader reader = new StreamReader(stream);
                    responseText = reader.ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                if (ex.Response != null)
                using (Stream stream = ex.Response.GetResponseStream())
                {
                    StreamReader reader = new StreamReader(stream);
                    responseText = reader.ReadToEnd();
                }

                OnLogError("Error in SkyDriveBrowser.MoveFile: " + ex.Message + ", responseText: " + responseText);
                ThrowResponseIfNeed(responseText);
                throw;
            }

            // Only reached on a successful reply, because every WebException path above throws.
            itemId = GetJsonAttributeValue(responseText, "newId\":\"");
        }

        /// <summary>
        /// Posts an UpdateItem rename with overrideLock always sent as the string "true"; the reply
        /// is read but not used, and errors are handled as in DeleteFile.
        /// </summary>
        public void RenameFile(string itemId, string newName)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(@"https://skyapi.onedrive.live.com/API/2/UpdateItem?lct=1");
            req.Method = "POST";
            req.Accept = "application/json";
            req.Headers["Accept-Language"] = "en-us,en;q=0.5";
            req.UserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64; rv:12.0) Gecko/20100101 Firefox/12.0";
            req.ContentType = @"application/x-www-form-urlencoded; charset=UTF-8";

            req.Headers["Appid"] = this.appId;
            req.Headers["X-Requested-With"] = "XMLHttpRequest";
            req.Referer = "https://skyapi.onedrive.live.com/";
            req.Headers["Canary"] = this.canary;

            req.CookieContainer = new CookieContainer();
            req.CookieContainer.PerDomainCapacity = 40;
            req.CookieContainer.Add(this.skydriveCookies);

            using (Stream stream = req.GetRequestStream())
            {
                StreamWriter writer = new StreamWriter(stream);
                writer.Write(string.Format("{{\"id\":\"{0}\",\"name\":\"{1}\",\"overrideLock\":\"true\",\"rset\":\"web\"}}", itemId, newName));
                writer.Flush();
            }

            string responseText = null;
            try
            {
                using (HttpWebResponse weRep = (HttpWebResponse)req.GetResponse())
                using (Stream stream = weRep.GetResponseStream())
                {
                    StreamReader reader = new StreamReader(stream);
                    responseText = reader.ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                if (ex.Response != null)
                using (Stream stream = ex.Response.GetResponseStream())
                {
                    StreamReader reader = new StreamReader(stream);
                    responseText = reader.ReadToEnd();
                }

                OnLogError("Error in SkyDriveBrowser.RenameFile: " + ex.Message + ", responseText: " + responseText);
                ThrowResponseIfNeed(responseText);
                throw;
            }
        }

        // private functions

        private HttpWebRequest CreateDownloadRequest(Uri requestUri)
        {
            // Builds a fresh GET with the session cookies on each call; DownloadItemByUrl needs a
            // second one for its retry because an HttpWebRequest cannot be sent twice.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(requestUri);
            req.Method = "GET";
            req.Accept = "*/*";

            req.Headers["Accept-Language"] = "en-us,en;q=0.5";
            req.UserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64; rv:12.0) Gecko/20100101 Firefox/12.0";

            req.CookieContainer = new CookieContainer();
            req.CookieContainer.PerDomainCapacity = 40;
            req.CookieContainer.Add(this.skydriveCookies);
            return req;
        }

        /// <summary>
        /// Turns a server error body into the exception message; for an empty or null body it
        /// returns so the caller's bare throw rethrows the WebException.
        /// </summary>
        private void ThrowResponseIfNeed(string responseText)
        {
            if (!String.IsNullOrEmpty(responseText))
            {
                throw new Exception(responseText);
            }
        }

        /// <summary>
        /// Captures the braced value pushed right after the "BITS-Supported-Protocols" push;
        /// because GetSkydriveRespHtml strips newlines, the lazy .+? can span what were separate
        /// lines.
        /// </summary>
        private void ExtractBitProtocol(string html)
        {
            string pattern = @"\.push\(""BITS-Supported-Protocols""\);.+?\.push\(""(\{[\w\-]+?\})""\);";
            httpLib.ExtractSingleStr(pattern, html, out bitProtocol);
        }

        /// <summary>
        /// Regex.Unescape turns JSON escapes in the captured URL, such as \/, back into plain
        /// characters; "" is returned when there is no match.
        /// </summary>
        private string ExtractBucket4jsUrl(string html)
        {
            string res = "";
            string pattern = @"""(https[^,^""]+?Bucket4[^,^""]+?\.js)""";
            if (httpLib.ExtractSingleStr(pattern, html, out res))
            {
                res = Regex.Unescape(res);
            }
            return res;
        }

        private string ExtractLoginSrfUrl(string html)
        {
            string res = "";
            // The sign-in page URL comes from the meta refresh tag, and HTML entities such as
            // &amp; are decoded before it is requested.
            string pattern = @"<meta\shttp-equiv=""refresh""\scontent=""\d+;url=(http.+?)""\s/>";
            if (httpLib.ExtractSingleStr(pattern, html, out res))
            {
                res = HttpUtility.HtmlDecode(res);
            }
            return res;
        }

        /// <summary>
        /// Unlike the other extractors, this one throws when the field is missing, which aborts the
        /// password login.
        /// </summary>
        private string ExtractPpft(string html)
        {
            string res = "";
            string pattern = @"name=""PPFT""\sid=""i0327""\svalue=""(.+?)""";
            httpLib.ExtractSingleStr(pattern, html, out res);
            if (String.IsNullOrEmpty(res))
            {
                throw new Exception("Error getting PPFT");
            }
            return res;
        }

        /// <summary>
        /// Takes the value between ",h:'" and "',i:" in the page script; it is "" when absent and
        /// is still posted.
        /// </summary>
        private string ExtractPpsx(string html)
        {
            string res = "";
            string pattern = @",h:'(.+?)',i:";
            httpLib.ExtractSingleStr(pattern, html, out res);
            return res;
        }

        /// <summary>
        /// Tries the skydrive.live.com handler URL first and falls back to onedrive.live.com when
        /// the first pattern finds nothing.
        /// </summary>
        private string ExtractResPreloadUrl(string html)
        {
            string res;
            string pattern = @"'(https://skydrive\.live\.com/handlers/resourcespreload\.mvc.+?)'";
            httpLib.ExtractSingleStr(pattern, html, out res);
            if (String.IsNullOrEmpty(res))
            {
                pattern = @"'(https://onedrive\.live\.com/handlers/resourcespreload\.mvc.+?)'";
                httpLib.ExtractSingleStr(pattern, html, out res);
            }
            return res;
        }

        /// <summary>
        /// Returns "" when the page has no post.srf URL in single quotes.
        /// </summary>
        private string ExtractSrfPostUrl(string html)
        {
            string res = "";
            string pattern = @"'(https://login\.live\.com/ppsecure/post\.srf\?wa=.+?)'";
            httpLib.ExtractSingleStr(pattern, html, out res);
            return res;
        }

        /// <summary>
        /// Reads the session values from the home page. If the FilesConfig marker or the ';' after
        /// it is missing, canary and appId stay "" while the login still counts as successful.
        /// </summary>
        private void ExtractValues(string html)
        {
            string pattern;

            // extract:
            // canary
            // cid
            // appId
            pattern = @",""hcid"":""(\w+)"",";
            // \w+ stops at the first non-word character, so the cid is captured without its
            // surrounding quotes.
            httpLib.ExtractSingleStr(pattern, html, out cid);

            pattern = @"""slUploaderXapUrl"":""(.+?)"",";
            if (httpLib.ExtractSingleStr(pattern, html, out uploadXapUrl))
            {
                uploadXapUrl = Regex.Unescape(uploadXapUrl);
            }

            string str = "FilesConfig=";
            int p1 = html.IndexOf(str);
            if (p1 < 0)
            {
                return;
            }
            int p2 = html.IndexOf(";", p1);
            if (p2 < 0)
            {
                return;
            }
            // The JSON object spans from just after "FilesConfig=" up to the first ';'; for
            // example, "FilesConfig={...};" yields "{...}".
            p1 += str.Length;
            string item = html.Substring(p1, p2 - p1);
            var filesConfig = JsonConvert.DeserializeObject<FilesConfig>(item);
            if (filesConfig != null)
            {
                this.canary = filesConfig.canary;
                this.appId = filesConfig.appId;
                this.httpLib.RemoveCookieVersion();
            }
        }

        /// <summary>
        /// Builds the AddFolder JSON body by plain string concatenation, always with group 0 and
        /// permissionsInfo null.
        /// </summary>
        private string GetCreateFolderPostData(string folderName, string parentId, string cid)
        {
            return "{\"parentId\":\"" + parentId + "\",\"cid\":\"" + cid + "\",\"group\":0,\"name\":\"" + folderName + "\",\"permissionsInfo\":null}";
        }

        /// <summary>
        /// Builds the GetItems query URL. The folder id is lowercased after its '!' is encoded,
        /// while lid carries it uppercased, or empty for the root. Note that caller uses this.cid,
        /// the signed-in user's id, whereas the cid parameter takes folderCid, the folder owner's
        /// id.
        /// </summary>
        private string GetGetItemsUrl(string folderId, string folderCid, int from)
        {
            string getItemsUrl = "https://skyapi.onedrive.live.com/API/2/GetItems?";
            getItemsUrl += "id=" + httpLib.EncodeExclamationSign(folderId).ToLower();
            getItemsUrl += "&cid=" + folderCid.ToLower();
            getItemsUrl += "&group=0";
            getItemsUrl += "&qt=";
            getItemsUrl += "&ft=";
            getItemsUrl += "&sb=1";
            getItemsUrl += "&sr=0";
            getItemsUrl += "&d=1";

            // lid
            if (folderId == RootId)
            {
                getItemsUrl += "&lid=";
            }
            else
            {
                getItemsUrl += "&lid=" + folderId.ToUpper();
            }
            getItemsUrl += "&caller=" + cid.ToUpper();

            getItemsUrl += "&path=0";
            // si is the paging offset supplied by GetItemsUnderFolder; ps=200 is the page size it
            // relies on.
            getItemsUrl += @"&si=" + from.ToString();
            getItemsUrl += "&ps=200";
            getItemsUrl += "&pi=5";
            getItemsUrl += "&m=en-US";
            getItemsUrl += "&rset=web";
            getItemsUrl += "&lct=1";
            return getItemsUrl;
        }

        /// <summary>
        /// Assembles the sign-in form fields. Keep-login adds KMSI=1 with LoginOptions 1, and
        /// otherwise LoginOptions is 3. PPSX and PPFT are scraped from the sign-in page HTML.
        /// </summary>
        private Dictionary<string, string> GetPostSrfPostDict(string html, string login, string passwd, bool isKeepLogin)
        {
            Dictionary<string, string> postDict = new Dictionary<string, string>();

            postDict.Add("login", login);
            postDict.Add("passwd", passwd);
            postDict.Add("type", "11");
            if (isKeepLogin)
            {
                postDict.Add("KMSI", "1");
                postDict.Add("LoginOptions", "1");
                postDict.Add("SysDIDToken", "ThisIsASysDIDDummyToken");
            }
            else
            {
                postDict.Add("LoginOptions", "3");
            }
            postDict.Add("NewUser", "1");
            postDict.Add("MEST", "");
            postDict.Add("PPSX", ExtractPpsx(html));
            postDict.Add("PPFT", ExtractPpft(html));
            postDict.Add("idsbho", "1");
            postDict.Add("PwdPad", "");
            postDict.Add("sso", "");
            postDict.Add("i1", "");
            postDict.Add("i2", "1");
            postDict.Add("i4", "");
            postDict.Add("i12", "1");
            postDict.Add("i13", "");
            postDict.Add("i17", "");

            return postDict;
        }

        // follow the liveidlink login and post the results to livefilestore.com
        // This lets us get WLID cookies which are needed for OneDrive
        private void LoginLiveFilesStore(HttpWebResponse response)
        {
            string html = string.Empty;
            using (Stream stream = response.GetResponseStream())
            {
                html = new StreamReader(stream).ReadToEnd();
            }

            // All three hidden fields must be present and non-empty, because GetHiddenValue throws
            // otherwise.
            string nap = GetHiddenValue(html, "NAP");
            string anon = GetHiddenValue(html, "ANON");
            string t = GetHiddenValue(html, "t");

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(GetActionValue(html));
            req.Method = "POST";
            req.Accept = "*/*";

            req.Headers["Accept-Language"] = "en-us,en;q=0.5";
            req.Headers["Accept-Encoding"] = "gzip, deflate";
            req.AutomaticDecompression = DecompressionMethods.GZip;
            req.UserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64; rv:12.0) Gecko/20100101 Firefox/12.0";
            req.ContentType = "application/x-www-form-urlencoded";
            req.Referer = response.ResponseUri.ToString();
            req.CookieContainer = new CookieContainer();
            // Only the RPSShare cookie is sent here, not the session cookies.
            req.CookieContainer.Add(new Cookie("RPSShare", "1", "/", ".livefilestore.com"));
            req.KeepAlive = true;

            StringBuilder post = new StringBuilder();
            post.Append("NAP=");
            post.Append(HttpUtility.UrlEncode(nap));
            post.Append("&ANON=");
            post.Append(HttpUtility.UrlEncode(anon));
            post.Append("&t=");
            post.Append(HttpUtility.UrlEncode(t));

            string args = post.ToString();
            using (Stream streamReq = req.GetRequestStream())
            {
                StreamWriter writer = new StreamWriter(streamReq, Encoding.UTF8);
                writer.Write(args);
                writer.Flush();
            }

            using (var weRep = (HttpWebResponse)req.GetResponse())
            {
                // Cookies returned by the form post are merged into skydriveCookies by reference,
                // so the retried request in DownloadItemByUrl carries them.
                var respCookies = WebResponseHelper.ParseCookies(weRep);
                httpLib.UpdateLocalCookies(respCookies, ref skydriveCookies);
            }
        }

        private string GetActionValue(string html)
        {
            string search = @"action=""";
            int start = html.IndexOf(search);
            if (start < 0)
                throw new Exception("Action value not found.");

            start += search.Length;
            int end = html.IndexOf('"', start);
            if (end < 0)
                throw new Exception("Action value not found.");

            string val = html.Substring(start, end - start);
            if (String.IsNullOrEmpty(val))
                throw new Exception("Action value is empty.");

            return val;
        }

        /// <summary>
        /// Matches only the exact form id="NAME" value="..." with a single space between them, and
        /// throws if the value is missing, unterminated or empty.
        /// </summary>
        private string GetHiddenValue(string html, string name)
        {
            string search = string.Format(@"id=""{0}"" value=""", name);
            int start = html.IndexOf(search);
            if (start < 0)
                throw new Exception(string.Format("Hidden value not found: {0}", name));

            start += search.Length;
            int end = html.IndexOf('"', start);
            if (end < 0)
                throw new Exception(string.Format("Hidden value not found: {0}", name));

            string val = html.Substring(start, end - start);
            if (String.IsNullOrEmpty(val))
                throw new Exception(string.Format("Hidden value is empty: {0}", name));

            return val;
        }

        /// <summary>
        /// Fetches one GetItems page through httpLib with redirects off and the canary and appId
        /// headers. It returns false and logs when not logged in or when the request throws.
        /// </summary>
        private bool GetItemsJson(string folderId, string cid, int from, out string itemsJsonStr)
        {
            itemsJsonStr = "";
            try
            {
                if (hasLogin)
                {
                    string url = GetGetItemsUrl(folderId, cid, from);

                    Dictionary<string, string> optDict = new Dictionary<string, string>();
                    optDict.Add("AllowAutoRedirect", "false");
                    optDict.Add("Accept", "application/json");
                    optDict.Add("Canary", canary);
                    optDict.Add("Accept-Language", DefaultAcceptLanguage);
                    optDict.Add("Appid", appId);
                    optDict.Add("X-Requested-With", "XMLHttpRequest");
                    itemsJsonStr = httpLib.GetUrlRespHtml(url, optDict);
                    return true;
                }
                else
                {
                    OnLogError("Get items: Not logged in.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                OnLogError(string.Format("Can't get items: {0}", ex.Message));
                return false;
            }

        }

        /// <summary>
        /// Returns the text after str up to the next '"', or null. With text {"newId":"ABC!1"} and
        /// str newId":", p=2, start=10, end=15, and it returns ABC!1. A match at index 0 is not
        /// accepted because the test is p &gt; 0.
        /// </summary>
        private string GetJsonAttributeValue(string text, string str)
        {
            int p = text.IndexOf(str, StringComparison.InvariantCultureIgnoreCase);
            if (p > 0)
            {
                int start = p + str.Length;
                int end = text.IndexOf('"', start);
                if (end > 0)
                {
                    return text.Substring(start, end - start);
                }
            }
            return null;
        }

        /// <summary>
        /// Reads the body line by line and concatenates the lines without their line breaks,
        /// skipping any line longer than MaxLineSize, so the regex extractors see one long string.
        /// </summary>
        private string GetSkydriveRespHtml(HttpWebResponse resp)
        {
            StringBuilder sb = new StringBuilder();
            using (Stream stream = resp.GetResponseStream())
            {
                StreamReader streamReader = new StreamReader(stream);
                string str = "";
                while (!streamReader.EndOfStream)
                {
                    str = streamReader.ReadLine();
                    // add guard against huge responses which cause us to run out of memory
                    if (str.Length <= MaxLineSize)
                        sb.Append(str);
                }
                return sb.ToString();
            }
        }

        private string GetSkydriveRespHtmlLogin(HttpWebResponse resp)
        {
            return GetSkydriveRespHtml(resp);
        }

        /// <summary>
        /// Returns true even when the JSON deserializes to null, so callers still check the result.
        /// On failure the whole JSON text goes into the error log.
        /// </summary>
        private bool ParseGetItemsJson(string jsonStr, out Items parsedItems)
        {
            try
            {
                parsedItems = JsonConvert.DeserializeObject<Items>(jsonStr);
                return true;
            }
            catch (Exception ex)
            {
                OnLogError(string.Format("Can't parse get items json: {0}, Exception: {1}", jsonStr, ex.Message));
                parsedItems = new Items();
                return false;
            }
        }

        /// <summary>
        /// The event is copied into no local before the check, so the null test and the invocation
        /// read the field separately.
        /// </summary>
        private void OnLogError(string text)
        {
            if (this.LogError != null)
            {
                this.LogError(text);
            }
        }

        private void OnLogInfo(string text)
        {
            if (LogInfo != null)
            {
                LogInfo(text);
            }
        }
    }
}
