using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Context.Interfaces.Logging;
using MelreLin.Communication.Net;
using MelreLin.Communication.SkyDrive.Services.UsersService;
using MelreLin.Communication.SkyDrive.Services.WebBrowser;
using Newtonsoft.Json;

namespace MelreLin.Communication.SkyDrive.Client
{
    /// <summary>
    /// OneDrive account access for the channel and the Connect program. Signs in, lists, creates,
    /// renames, moves, deletes and downloads through API2, and uploads in the BITS style (create a
    /// session, send fragments, close it). Failures are thrown with the service's text, so the
    /// status ("401", "404", ...) or the service error ("code":1000, "code":3000) is in the message.
    /// </summary>
    public class SkyDriveClient : IDisposable
    {
        private const string RootId = "root";
        private const string BitsProtocol = "{7df0354d-249b-430f-820d-3d2a9bef4931}";
        private const int BitsFragmentSize = 4 * 1024 * 1024;

        /// <summary>
        /// The last error API2 reported on this thread; API2 returns false after reporting it.
        /// </summary>
        [ThreadStatic]
        private static string lastApiError;

        private readonly API2 api;
        private ILog log;
        private bool connected;

        public event EventHandler<UploadWebFileProgressEventArgs> UploadWebFileProgress;

        static SkyDriveClient()
        {
            ServiceAddress.Register();
        }

        public SkyDriveClient()
        {
            api = new API2();
            api.LogError += OnApiLogError;
        }

        public ILog Log
        {
            set { log = value; }
        }

        private void OnApiLogError(string text)
        {
            lastApiError = text;
            // The service no longer knows the session, so the next Connect signs in again.
            if (text.Contains("(401)"))
                connected = false;
            if (log != null)
                log.LogError("{0}", text);
        }

        /// <summary>
        /// Makes the next Connect sign in again.
        /// </summary>
        public void ResetSession()
        {
            connected = false;
            api.LogoutSkydrive(null);
        }

        /// <summary>
        /// Signs in unless a session is open; true when it signed in. state is the saved cookie
        /// string, and an app password (for accounts with two-step verification) replaces the
        /// password. Throws when the sign-in fails.
        /// </summary>
        public bool Connect(string user, string password, string state, string appPassword)
        {
            lock (api)
            {
                if (connected)
                    return false;
                api.LoginSkydrive(user, string.IsNullOrEmpty(appPassword) ? password : appPassword, state);
                connected = true;
                if (log != null)
                    log.LogInfo("Signed in to OneDrive as {0}", user);
                return true;
            }
        }

        public WebFolderItemInfo[] ListRootWebFolderItems()
        {
            return ListItems(RootId, "");
        }

        public WebFolderItemInfo[] ListSubWebFolderItems(WebFolderInfo folder)
        {
            return ListItems(folder.ResourceId, folder.Path);
        }

        public WebFolderItemInfo[] ListRootWebFolders()
        {
            return Array.FindAll(ListRootWebFolderItems(), i => i.IsFolder);
        }

        private WebFolderItemInfo[] ListItems(string folderId, string parentPath)
        {
            Items items;
            lastApiError = null;
            if (!api.GetItemsUnderFolder(folderId, api.Cid, out items))
                throw new Exception(lastApiError ?? string.Format("Can't list folder '{0}'.", parentPath));

            List<WebFolderItemInfo> result = new List<WebFolderItemInfo>();
            foreach (Items.Item page in items.items)
            {
                foreach (Items.Child child in page.folder.children)
                    result.Add(ToItem(child, parentPath));
            }
            return result.ToArray();
        }

        private static WebFolderItemInfo ToItem(Items.Child child, string parentPath)
        {
            FolderItemEntry entry = new FolderItemEntry();
            entry.Type = child.type;
            entry.Content = new Content();
            entry.Content.Type = child.mimeType;

            WebFolderItemInfo item;
            if (WebFolderItemHelper.ParseIsFolder(entry))
                item = new WebFolderInfo();
            else
            {
                WebFileInfo file = WebFolderItemInfo.Create(child.type) as WebFileInfo ?? new WebFileInfo();
                file.ContentType = WebFileHelper.ParseContentType(entry);
                file.Size = child.size;
                file.DownloadUrl = child.downloadUrl;
                item = file;
            }
            item.Name = child.name;
            item.Path = parentPath + "/" + child.name;
            item.ResourceId = child.id;
            item.ShareType = WebFolderItemHelper.ParseShareType(child.sharingLevel);
            item.DateAdded = child.dateAdded;
            item.DateModified = child.dateModified;
            return item;
        }

        /// <summary>
        /// category and shareType are not sent: the service's AddFolder takes neither.
        /// </summary>
        public WebFolderInfo CreateRootWebFolder(string name, WebFolderCategoryType category, WebFolderItemShareType shareType)
        {
            return CreateFolder(name, RootId, "");
        }

        public WebFolderInfo CreateSubWebFolder(string name, WebFolderInfo parent)
        {
            return CreateFolder(name, parent.ResourceId, parent.Path);
        }

        /// <summary>
        /// API2 keeps the reason of a failed AddFolder to itself; the service refuses a name that is
        /// taken with 403, so a failure is reported as that.
        /// </summary>
        private WebFolderInfo CreateFolder(string name, string parentId, string parentPath)
        {
            string json;
            if (!api.CreateFolder(name, parentId, api.Cid, out json))
                throw new Exception(string.Format("(403) Can't create folder '{0}/{1}'.", parentPath, name));
            return (WebFolderInfo)ToItem(JsonConvert.DeserializeObject<Items.Child>(json), parentPath);
        }

        /// <summary>
        /// Renames item in place and returns it with its new Name and Path.
        /// </summary>
        public WebFolderItemInfo RenameWebFolderItem(WebFolderItemInfo item, string newName)
        {
            api.RenameFile(item.ResourceId, newName);
            item.Path = item.Path.Substring(0, item.Path.LastIndexOf('/') + 1) + newName;
            item.Name = newName;
            return item;
        }

        /// <summary>
        /// Moves item in place into dest (null: the root) and returns it with its new id and Path.
        /// </summary>
        public WebFolderItemInfo MoveWebFolderItem(WebFolderItemInfo item, WebFolderInfo dest)
        {
            string id = item.ResourceId;
            api.MoveFile(api.Cid, dest == null ? RootId : dest.ResourceId, ref id, false);
            item.ResourceId = id;
            item.Path = (dest == null ? "" : dest.Path) + "/" + item.Name;
            return item;
        }

        public void DeleteWebFolder(WebFolderInfo folder, WebFolderItemInfo parent)
        {
            api.DeleteFile(api.Cid, parent == null ? RootId : parent.ResourceId, folder.ResourceId, false);
        }

        public void DeleteWebFile(WebFileInfo file, WebFolderItemInfo parent)
        {
            api.DeleteFile(api.Cid, parent == null ? RootId : parent.ResourceId, file.ResourceId, false);
        }

        /// <summary>
        /// Downloads by the URL of the listing.
        /// </summary>
        public Stream DownloadWebFile(WebFileInfo file)
        {
            return api.DownloadItemByUrl(file.DownloadUrl);
        }

        /// <summary>
        /// Downloads by the item's permanent link.
        /// </summary>
        public Stream DownloadWithAPI2(WebFileInfo file)
        {
            return api.DownloadPermanentLink(file.ResourceId, file.Name);
        }

        /// <summary>
        /// Lists parent (null: the root) again and downloads the file by its fresh URL.
        /// </summary>
        public Stream DownloadItem(WebFolderItemInfo parent, WebFileInfo file)
        {
            WebFolderItemInfo[] items = parent == null ? ListRootWebFolderItems() : ListSubWebFolderItems((WebFolderInfo)parent);
            WebFileInfo fresh = Array.Find(items, i => i.ResourceId == file.ResourceId) as WebFileInfo;
            if (fresh == null)
                throw new Exception(string.Format("(404) Item not found: {0}", file.Path));
            return DownloadWebFile(fresh);
        }

        /// <summary>
        /// Uploads source into folder (null: the root) as fileName, fragment by fragment, raising
        /// UploadWebFileProgress after each one; address is only passed on to the event. A handler
        /// that sets Cancel ends the upload session and the upload throws.
        /// </summary>
        public WebFileInfo UploadWebFileBits(string fileName, string address, WebFolderInfo folder, Stream source, DateTime modified)
        {
            string url = string.Format("https://storage.live.com/items/{0}/{1}", folder == null ? RootId : folder.ResourceId, Uri.EscapeDataString(fileName));
            long total = source.Length;

            HttpWebRequest req = CreateBitsRequest(url, "Create-Session", null);
            req.Headers["BITS-Supported-Protocols"] = BitsProtocol;
            req.Headers["X-Modified"] = modified.ToUniversalTime().ToString("o");
            string sessionId;
            using (HttpWebResponse resp = SendBitsPacket(req, null, 0))
                sessionId = resp.Headers["BITS-Session-Id"];

            byte[] buffer = new byte[BitsFragmentSize];
            long sent = 0;
            int count;
            while ((count = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                req = CreateBitsRequest(url, "Fragment", sessionId);
                req.Headers["Content-Range"] = string.Format("bytes {0}-{1}/{2}", sent, sent + count - 1, total);
                SendBitsPacket(req, buffer, count).Close();
                sent += count;

                UploadWebFileProgressEventArgs e = new UploadWebFileProgressEventArgs(fileName, address, sent, total);
                if (UploadWebFileProgress != null)
                    UploadWebFileProgress(this, e);
                if (e.Cancel)
                {
                    SendBitsPacket(CreateBitsRequest(url, "Cancel-Session", sessionId), null, 0).Close();
                    throw new InvalidOperationException("Upload operation cancelled.");
                }
            }

            using (HttpWebResponse resp = SendBitsPacket(CreateBitsRequest(url, "Close-Session", sessionId), null, 0))
            using (StreamReader reader = new StreamReader(resp.GetResponseStream()))
            {
                string parentPath = folder == null ? "" : folder.Path;
                return ToItem(JsonConvert.DeserializeObject<Items.Child>(reader.ReadToEnd()), parentPath) as WebFileInfo;
            }
        }

        private HttpWebRequest CreateBitsRequest(string url, string packetType, string sessionId)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "BITS_POST";
            req.Headers["BITS-Packet-Type"] = packetType;
            if (sessionId != null)
                req.Headers["BITS-Session-Id"] = sessionId;
            req.CookieContainer = new CookieContainer();
            req.CookieContainer.PerDomainCapacity = 40;
            req.CookieContainer.Add(api.skydriveCookies);
            return req;
        }

        /// <summary>
        /// Sends the packet with count bytes of data; an error answer is thrown with its body.
        /// </summary>
        private HttpWebResponse SendBitsPacket(HttpWebRequest req, byte[] data, int count)
        {
            req.ContentLength = count;
            if (count > 0)
            {
                using (Stream stream = req.GetRequestStream())
                    stream.Write(data, 0, count);
            }
            try
            {
                return (HttpWebResponse)req.GetResponse();
            }
            catch (WebException ex)
            {
                if (ex.Response == null)
                    throw;
                using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream()))
                    throw new Exception(ex.Message + " " + reader.ReadToEnd(), ex);
            }
        }

        public void Dispose()
        {
            ResetSession();
        }
    }
}
