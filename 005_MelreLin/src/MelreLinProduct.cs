/*
 * Supplies fixed product metadata through the IProductInfo interface, such as names, identifier,
 * version, product and build type, culture and storage locations. Each property returns a literal,
 * a value from Constants, or a path built from other properties, and no state is kept between
 * calls.
 */
using MelreLin.Interfaces.Common;
using System;
using System.Drawing;
using System.IO;

namespace MelreLin
{
    class MelreLinProduct : IProductInfo
    {
        public string ApplicationName
        {
            get { return "melreLin Service"; }
        }

        public string Description
        {
            get { return "Provides melreLin connectivity and administration"; }
        }

        public string ProductId
        {
            get { return "F75EA074-FE7F-4c10-AD61-F132BC4B2292"; }
        }

        public Version ProductVersion
        {
            // A new Version is parsed on each read, so callers comparing versions should rely on
            // value equality rather than reference identity.
            get { return new Version("1.1.0"); }
        }

        public ProductType ProductType
        {
            get { return ProductType.WDSync; }
        }

        public BuildType BuildType
        {
            get { return BuildType.Public; }
        }

        public Icon ApplicationIcon
        {
            // Every read throws NotSupportedException, so callers must not ask this product for an
            // icon.
            get { throw new NotSupportedException(); }
        }

        public string CultureName
        {
            get { return "en-US"; }
        }

        public string CompanyName
        {
            get { return "melreLin"; }
        }

        public string ProductName
        {
            get { return "melreLin for SkyDrive"; }
        }

        public string Edition
        {
            get { return "Standard"; }
        }

        public string RegistryRoot
        {
            // Delegates to Constants so the registry location matches wherever else that constant
            // is read.
            get { return Constants.RegistryRoot; }
        }

        public string OptionsRoot
        {
            get { return Constants.OptionsRoot; }
        }

        public string ConfigFolder
        {
            // Resolves to the relative path "melreLin\melreLin Service"; callers must supply the
            // base folder.
            get { return Path.Combine(CompanyName, ApplicationName); }
        }

        public string DataFolder
        {
            // Just the company name, so the data folder sits one level above ConfigFolder's
            // combined path.
            get { return CompanyName; }
        }

        public string GetInfoString(string type)
        {
            // Returns null for every type argument, including null.
            return null;
        }
    }
}
