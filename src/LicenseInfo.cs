/*
 * Holds one license record (key, owner, product and optional expiry), with a parameterless
 * constructor used when JSON is deserialized and one that sets all four values.
 */
using System;
namespace App.Licensing
{
    internal sealed class LicenseInfo
    {
        public string LicenseKey { get; set; } = a.Strings.abc();

        public string Owner { get; set; } = a.Strings.abc();

        public string Product { get; set; } = a.Strings.asw();

        /// <summary>
        /// Null when no expiry date is set.
        /// </summary>
        public DateTime? ExpiryDate { get; set; }

        public LicenseInfo()
        {
        }

        public LicenseInfo(string licenseKey, string owner, string product, DateTime? expiryDate)
        {
            LicenseKey = licenseKey;
            Owner = owner;
            Product = product;
            ExpiryDate = expiryDate;
        }
    }
}
