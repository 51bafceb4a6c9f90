namespace MelreLin.Communication.UI.Controllers
{
    using System;
    using System.Collections.Specialized;
    using System.IO;
    using System.Net;
    using System.Text;

    using MelreLin.Communication.UI.Model;

    /// <summary>
    /// Talks to the product site: its customer service gives the customer ticket that
    /// ConfigDataModelBase stores, and its feedback takes the error reports of the status window.
    /// </summary>
    internal static class FeedbackController
    {
        /// <summary>
        /// Host (and port) that replaces Constants.ProductSite in the addresses below, e.g.
        /// "127.0.0.1:61300" for the stand-in; unset, the addresses stay as they are.
        /// </summary>
        internal const string ProductSiteVariable = "MELRELIN_PRODUCT_SITE";

        private static readonly string CustomerUrl = "http://" + Constants.ProductSite + "/customer";

        /// <summary>
        /// Asks the customer service for a ticket for the account. Throws when it cannot be had,
        /// and ConfigDataModelBase then tries again later.
        /// </summary>
        internal static string CreateCustomer(ConfigDataModel config)
        {
            var form = new NameValueCollection();
            form["login"] = config.Username;
            form["product"] = Constants.ProductId;
            form["version"] = Constants.ProductVersionLabel;
            return Post(CustomerUrl, form).Trim();
        }

        /// <summary>
        /// Sends the message with the customer ticket and the service's log to the feedback
        /// address.
        /// </summary>
        internal static void ReportError(ConfigDataModel config, string message)
        {
            var form = new NameValueCollection();
            form["ticket"] = config.CustomerTicket;
            form["version"] = Constants.ProductVersionLabel;
            form["message"] = message;
            form["log"] = ReadLog(FileUtils.GetAbsolutePath(config.LogFile));
            Post(Constants.FeedbackUrl, form);
        }

        private static string ReadLog(string fileName)
        {
            if (String.IsNullOrEmpty(fileName) || !File.Exists(fileName))
                return "";

            // The service keeps its log open for writing.
            using (var reader = new StreamReader(new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }

        private static string Post(string url, NameValueCollection form)
        {
            var site = Environment.GetEnvironmentVariable(ProductSiteVariable);
            if (!String.IsNullOrEmpty(site))
                url = url.Replace(Constants.ProductSite, site);

            using (var client = new WebClient())
                return Encoding.UTF8.GetString(client.UploadValues(url, form));
        }
    }
}
