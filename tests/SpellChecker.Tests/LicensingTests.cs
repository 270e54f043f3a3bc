/*
 * Pins the trial store's clock and record rules and the licence key codec. TrialStoreTests inherit
 * StoreTestBase, which aims TrialStore at a temporary folder, registry key and movable clock, so
 * each test starts with Reload to read those places. LicenseCodecTests work on strings and bytes
 * alone and need none of that shared state.
 */
using System;
using System.IO;
using System.Text;
using SpellChecker.Licensing;
using Xunit;

namespace SpellChecker.Tests
{
    [Collection("Stores")]
    public class TrialStoreTests : StoreTestBase
    {
        [Fact]
        public void FreshStoreStartsAFullTrial()
        {
            TrialStore.Reload();

            // Reloading from empty places starts a full trial and writes the local record straight
            // away.
            Assert.Equal(TrialStore.TrialDays, TrialStore.TrialDaysRemaining);
            Assert.False(TrialStore.IsTrialExpired);
            Assert.True(TrialStore.IsUsable);
            Assert.True(File.Exists(TrialStore.LocalPathOverride));
        }

        [Fact]
        public void TrialExpiresAfterFourteenDays()
        {
            TrialStore.Reload();
            // At 13.9 days the trial is still usable; adding 0.1 reaches exactly 14 days, and from
            // then on it counts as expired.
            Now = Now.AddDays(13.9);
            Assert.True(TrialStore.IsUsable);
            Now = Now.AddDays(0.1);

            Assert.True(TrialStore.IsTrialExpired);
            Assert.False(TrialStore.IsUsable);
        }

        [Fact]
        public void ClockSetBackIsDetected()
        {
            TrialStore.Reload();
            Now = Now.AddDays(3);
            // A heartbeat on day 3 followed by one on day 1 shows time running backwards; the
            // store flags it and stops being usable.
            TrialStore.RecordHeartbeat();
            Now = Now.AddDays(-2);
            TrialStore.RecordHeartbeat();

            Assert.True(TrialStore.ClockRollbackDetected);
            Assert.False(TrialStore.IsUsable);
        }

        [Fact]
        public void UnreadableStoreBlocksTheTrial()
        {
            // A roaming record that cannot be parsed blocks the trial outright rather than
            // starting a new one.
            File.WriteAllText(TrialStore.PathOverride, "not a record");
            TrialStore.Reload();

            Assert.True(TrialStore.IsIntegrityBlocked);
            Assert.False(TrialStore.IsUsable);
        }

        [Fact]
        public void BadlySignedKeyIsRefused()
        {
            TrialStore.Reload();
            string payload = LicenseCodec.BuildPayload("Test", Now, null);
            string key = LicenseCodec.Encode(Encoding.UTF8.GetBytes(payload), new byte[256]);

            // A decodable key whose signature fails and an undecodable one are both refused, each
            // with an error message and with nothing stored.
            Assert.False(TrialStore.TrySetLicenseKey(key, out LicenseInfo info, out string error));
            Assert.NotEmpty(error);
            Assert.False(TrialStore.TrySetLicenseKey("LTSP1-garbage", out info, out error));
            Assert.False(TrialStore.IsLicensed);
            Assert.Equal("", TrialStore.LicenseKeyText);
        }
    }

    public class LicenseCodecTests
    {
        /// <summary>
        /// Decoding takes payload and signature as two base64 parts split by a dot; the prefix is
        /// optional and case-insensitive, and outer spaces and inner line breaks are ignored. A
        /// missing part, a stray character or empty text fails.
        /// </summary>
        [Theory]
        [InlineData("LTSP1-AAEC.AwQ=", true)]
        [InlineData("  ltsp1-AA\r\nEC.AwQ= ", true)]
        [InlineData("AAEC.AwQ=", true)]
        [InlineData("AAEC", false)]
        [InlineData(".AwQ=", false)]
        [InlineData("AAEC.", false)]
        [InlineData("AA*C.AwQ=", false)]
        [InlineData("", false)]
        public void DecodesOnlyWellFormedKeys(string text, bool ok)
        {
            Assert.Equal(ok, LicenseCodec.TryDecode(text, out byte[] payload, out byte[] signature));
            if (ok)
            {
                Assert.Equal(new byte[] { 0, 1, 2 }, payload);
                Assert.Equal(new byte[] { 3, 4 }, signature);
            }
        }

        [Fact]
        public void PayloadRoundTripsAndExpires()
        {
            var issued = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // A '|' in the licensee becomes '/', since the payload's fields are separated by '|'.
            string payload = LicenseCodec.BuildPayload("A|B", issued, issued.AddDays(30));

            Assert.True(LicenseCodec.TryParsePayload(payload, out LicenseInfo info));
            Assert.Equal("A/B", info.Licensee);
            // The expiry day counts in full: 30 days and 23 hours after issue is still valid, 31
            // days is not.
            Assert.False(info.IsExpired(issued.AddDays(30).AddHours(23)));
            Assert.True(info.IsExpired(issued.AddDays(31)));

            Assert.True(LicenseCodec.TryParsePayload(LicenseCodec.BuildPayload("C", issued, null), out info));
            // A null expiry never expires, even at DateTime.MaxValue.
            Assert.False(info.IsExpired(DateTime.MaxValue));
            // An unknown leading tag or an impossible month makes the payload unparsable.
            Assert.False(LicenseCodec.TryParsePayload("LTSP2|C|2030-01-01|PERPETUAL", out info));
            Assert.False(LicenseCodec.TryParsePayload("LTSP1|C|2030-13-01|PERPETUAL", out info));
        }
    }
}
