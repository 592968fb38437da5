using System;
using System.IO;
using System.Linq;
using App.Licensing;
using Xunit;
using static a.Strings;
using static KnxScanner.Tests.Ui;

namespace KnxScanner.Tests
{
    public class LicensingTests
    {
        /// <summary>
        /// Starts each test in the first language, whatever window ran before it.
        /// </summary>
        public LicensingTests() => Localizer.Variant = SlotKind.Primary;

        [Fact]
        public void LicenseStorageSavesLoadsDeletesAndRejectsMalformedFiles()
        {
            // Starts with no stored licence, so Load must return null.
            Fresh();
            Assert.Null(LicenseStorage.Load());
            LicenseStorage.Save(new LicenseInfo("KEY-1", "Jane", "Pro", new DateTime(2027, 3, 1)));

            LicenseInfo loaded = LicenseStorage.Load();
            Assert.Equal(("KEY-1", "Jane", "Pro"), (loaded.LicenseKey, loaded.Owner, loaded.Product));
            // The expiry comes back in another kind of time, so it is converted to local and
            // compared by date.
            Assert.Equal(new DateTime(2027, 3, 1), loaded.ExpiryDate?.ToLocalTime().Date);

            LicenseStorage.Delete();
            Assert.Null(LicenseStorage.Load());
            // A malformed file loads as null instead of throwing.
            File.WriteAllText(Path.Combine(SettingsStore.Folder, asx()), "{ not json");
            Assert.Null(LicenseStorage.Load());
        }

        [Fact]
        public void TranslatePicksTheVariantAndFormatsArguments()
        {
            try
            {
                Localizer.Variant = SlotKind.Primary;
                Assert.Equal(aee(), Localizer.Translate(aed()));
                // An unknown key comes back unchanged, yet its arguments are still formatted.
                Assert.Equal("no such key", Localizer.Translate("no such key"));
                Assert.Equal("3 devices", Localizer.Translate("{0} devices", 3));
                Localizer.Variant = SlotKind.Secondary;
                Assert.Equal(aef(), Localizer.Translate(aed()));
                // A placeholder beyond the given arguments throws instead of being returned
                // unchanged.
                Assert.Throws<FormatException>(() => Localizer.Translate("{1}", 3));
            }
            finally { Localizer.Variant = SlotKind.Primary; }
        }

        [Fact]
        public void TranslateMatchedTakesTheFirstFragmentFound()
        {
            // acd is found although acf comes first in the text, so acd is checked before acf.
            Assert.Equal(acd(), Localizer.TranslateMatched("x" + acf() + acd()));
            Assert.Equal(acf(), Localizer.TranslateMatched(acf() + "x"));
            Assert.Equal(acg(), Localizer.TranslateMatched("other"));
            // The upper-cased fragment falls back to acg, so matching respects case.
            Assert.Equal(acg(), Localizer.TranslateMatched(acd().ToUpperInvariant()));
        }

        [Fact]
        public void TranslateAliasKnowsTheFourMedia()
        {
            // acq maps to itself; the other three media map to aio, aip and aiq.
            Assert.Equal(new[] { aio(), aip(), aiq(), acq() },
                new[] { ada(), adb(), adc(), acq() }.Select(Localizer.TranslateAlias));
            Assert.Null(Localizer.TranslateAlias("xyz"));
            Assert.Null(Localizer.TranslateAlias(null));
        }
    }
}
