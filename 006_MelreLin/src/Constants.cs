/*
 * Gathers the fixed names, identifiers, file names and registry paths the program shares across
 * its parts. Most values are const and are compiled into callers; RegistryRoot, OptionsRoot and
 * FeedbackUrl are static fields that are set when the type is initialised.
 */
using MelreLin;

namespace MelreLin
{
    internal class Constants
    {
        public const string ProductVersionLabel = "2.3.0";
        public const string ProductId = "CAC9C15F-35E5-4a92-9C80-D710D566F5D0";
        /// <summary>
        /// One string of identifiers separated by commas with no spaces, so callers that split it
        /// on commas get each identifier whole.
        /// </summary>
        public const string ProductIdHistory = "61A7896D-937F-4903-8E76-BA2631B4D7C1," +
                                               "38E2F9A0-24A5-4c78-A69A-C9DF8E620279," +
                                               "FB458330-9773-46ea-A179-8AF6F2DF2E6F," +
                                               "E3CDEA71-BC16-4ee8-B4BD-A8259791AB30," +
                                               "B9651545-EDA3-47bb-886E-67F4D64549A2," +
                                               "A4A08480-AB38-4c78-947F-07FD80FB2FDD," +
                                               "5FC2A2DC-E7B7-461a-84AA-8C9A518512C4," +
                                               "E19763F5-8626-4a28-8286-8A0BEBDDF02C," +
                                               "8EC8836D-2F18-4b46-90F8-62836580509C," +
                                               "FC872D71-0795-46fd-A1E3-5649DE712005," +
                                               "770A82D5-6DCC-4534-A837-6BB656C96C47," +
                                               "078B6814-461A-4226-9389-BCF501A99F62," +
                                               "375DFC85-0585-4399-8CA7-ACE266FDC4AA," +
                                               "240535A3-4AB7-42ca-831B-6D7DB9F5423B," +
                                               "A755175C-15F5-44b4-A20B-085BF8895AE2," +
                                               "55828066-1279-464b-B8B5-13224FFA1188," +
                                               "DC1119ED-21C6-4c00-93CF-F87175D6AF0A";
        public const string ProductSite = "melrelin.example";
        public const string CompanyName = "melreLin";
        public const string ProductName = "melreLin for OneDrive";
        public const string ApplicationName = "melreLin";
        public const string Description = "Provides melreLin for OneDrive connectivity and administration";
        /// <summary>
        /// File names of the service and tray icon configuration files; ConfigDataModelBase
        /// instances are built with a path to such a file.
        /// </summary>
        public const string ServiceConfigFile = "MelreLin.Service.exe.config";
        public const string UIConfigFile = "MelreLin.TrayIcon.exe.config";
        /// <summary>
        /// RegistryRoot repeats CompanyName in both segments under Software, while OptionsRoot puts
        /// ProductName in the second segment.
        /// </summary>
        public static string RegistryRoot = string.Format(@"Software\{0}\{1}", CompanyName, CompanyName);
        public static string OptionsRoot = string.Format(@"Software\{0}\{1}", CompanyName, ProductName);
        public const string VerbHelpText = "Drop a link to your OneDrive folder";
        public const string MenuText = "Link to &OneDrive";
        public static string FeedbackUrl = "http://melrelin.example/feedback/onedrive/windows";
    }
}
