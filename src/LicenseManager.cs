/*
 * Checks, activates and reports a software licence against a remote JSON API, keeping a signed
 * token in the current user's registry. A token is accepted only after ParseToken verifies its
 * HMAC, keyed with appKey plus the machine fingerprint, and finds the same fingerprint inside its
 * JSON body, so a token is bound to one machine. GetLicenseStatusAsync first decides from the
 * token's local dates and starts a background refresh. It awaits the server only once both the
 * validity and grace dates have passed. All network calls go through PostJsonAsync, and network
 * and parsing failures come back as reason strings or Level values rather than exceptions.
 */
using System;
using a;
using System.Collections.Generic;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Web.Script.Serialization;

namespace App.Licensing
{
    internal static class LicenseManager
    {
        /// <summary>
        /// Adds TLS 1.2 to whatever protocols are already enabled instead of replacing them. The
        /// static constructor runs before the class is first used, so this happens before any
        /// request; a failure here is ignored and the defaults stay.
        /// </summary>
        static LicenseManager()
        {
            try { ServicePointManager.SecurityProtocol = ServicePointManager.SecurityProtocol | SecurityProtocolType.Tls12; } catch { }
        }
        private const string Api = "https://api.vendor.example/api.php";

        private const string userAgent = "KNX IP-Scanner";         // User-Agent
        private const string licRegPath = @"SOFTWARE\KNX2GO\License"; // Lizenz-Registry-Pfad

        /// <summary>
        /// Decoded once when the type loads. PostJsonAsync sends it as a request header, and
        /// ParseToken uses it as the first part of the HMAC key, so a token verifies only if it was
        /// signed with this same value.
        /// </summary>
        private static readonly string appKey = XorDec(new byte[] { 0x00, 0x00, 0x00, 0x00 }, 63);
        /// <summary>
        /// One client is shared by all requests. A call that runs past 12 seconds is cancelled, and
        /// the resulting exception is caught in PostAsync or QueryLicenseAsync.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
        private static readonly JavaScriptSerializer _js = new JavaScriptSerializer();

        // ---- oeffentlich ---------------------------------------------------------
        public static async Task<ScanRecord> GetLicenseStatusAsync()
        {
            string fingerprint = GetMachineFingerprint();
            string token = LocalSlot();
            // A missing registry token, a bad signature or a fingerprint mismatch all give null
            // here and end in Level.Unknown.
            var parsed = token != null ? ParseToken(token, fingerprint) : null;
            if (!parsed.HasValue)
            {
                var none = new ScanRecord();
                none.Mode(Level.Unknown);
                return none;
            }

            var info = parsed.Value;
            DateTime today = DateTime.UtcNow.Date;
            // Dates are compared by calendar day in UTC. Example: with validUntil parsed as day 10
            // and graceUntil as day 17, day 10 returns Valid, day 12 returns Grace, and day 18
            // falls through to the awaited server check.
            if (today <= info.validUntil)
            {
                // Fire-and-forget: the status comes from the local token at once, and the refresh
                // may replace the stored token later. CheckLicenseAsync catches its own
                // exceptions, so the discarded task does not fault.
                _ = RefreshLicenseAsync(info.licenseKey, fingerprint);
                var valid = new ScanRecord();
                valid.Mode(Level.Valid);
                valid.Mode(info.validUntil);
                valid.Name(info.graceUntil);
                valid.Started(info.started);
                return valid;
            }
            if (today <= info.graceUntil)
            {
                _ = RefreshLicenseAsync(info.licenseKey, fingerprint);
                var grace = new ScanRecord();
                grace.Mode(Level.Grace);
                grace.Mode(Strings.auk() + string.Format(Strings.aul(), info.graceUntil));
                grace.Mode(info.validUntil);
                grace.Name(info.graceUntil);
                grace.Started(info.started);
                return grace;
            }

            // Both local dates have passed, so only the server can extend the licence. A
            // successful check has already stored the new token, which the next call reads.
            var (level, started) = await CheckLicenseAsync(info.licenseKey, fingerprint);
            if (level == Level.Valid)
            {
                var ok = new ScanRecord();
                ok.Mode(Level.Valid);
                ok.Started(started);
                return ok;
            }
            if (level == Level.Expired)
            {
                var expired = new ScanRecord();
                expired.Mode(Level.Expired);
                expired.Mode(Strings.aum());
                return expired;
            }
            // Level.Unknown from the server check, such as after a network error, is also reported
            // as Level.Expired. It differs from the server's own expiry only in its message.
            var failed = new ScanRecord();
            failed.Mode(Level.Expired);
            failed.Mode(Strings.aun());
            return failed;
        }

        /// <summary>
        /// Returns null on success and a user-facing message from Msg on failure. ParseToken later
        /// accepts the returned token only if it carries this same fingerprint.
        /// </summary>
        public static async Task<string> ActivateLicenseAsync(string licenseKey, string owner, string contact)
        {
            string machine = GetMachineFingerprint();
            var payload = new Dictionary<string, object>
            {
                [Strings.are()] = licenseKey, [Strings.atf()] = machine, [Strings.atg()] = owner, [Strings.ath()] = contact,
                [Strings.ati()] = MachineDevicePayload(), [Strings.atj()] = Strings.atk(),
                [Strings.atl()] = Environment.MachineName, [Strings.atm()] = Environment.UserName
            };
            var r = await PostAsync(Strings.atn(), payload);

            if (!r.ok) return Msg(r.reason);
            // When the server reports success without a token, Strings.abc() is stored in its
            // place, and ParseToken decides on the next read whether that value is usable.
            StoreLocal(r.token ?? Strings.abc());
            return null; // Erfolg
        }

        /// <summary>
        /// Follows the same flow as ActivateLicenseAsync but posts to another endpoint. The email
        /// goes under the key that ActivateLicenseAsync uses for contact, and contact moves to its
        /// own key.
        /// </summary>
        public static async Task<string> SubmitLicenseKeyAsync(string licenseKey, string owner, string contact, string email)
        {
            var payload = new Dictionary<string, object>
            {
                [Strings.atw()] = licenseKey, [Strings.atx()] = owner, [Strings.aty()] = contact, [Strings.ath()] = email,
                [Strings.atf()] = GetMachineFingerprint(), [Strings.ati()] = MachineDevicePayload(), [Strings.atj()] = Strings.atk(),
                [Strings.atl()] = Environment.MachineName, [Strings.atm()] = Environment.UserName
            };
            var r = await PostAsync(Strings.atz(), payload);

            if (!r.ok) return Msg(r.reason);
            StoreLocal(r.token ?? Strings.abc());
            return null; // Erfolg
        }

        public static async Task<bool> SendFeedbackAsync(int rating, string comment, string name)
        {
            // This try also covers building the payload, so any local or remote failure becomes
            // false. Without a readable stored token, the licence key is sent as Strings.abc().
            try
            {
                var payload = new Dictionary<string, object>
                {
                    [Strings.aua()] = Strings.aoq(), [Strings.are()] = GetStoredLicenseKey() ?? Strings.abc(),
                    [Strings.atf()] = GetMachineFingerprint(), [Strings.aub()] = name,
                    [Strings.auf()] = rating, [Strings.aug()] = comment ?? Strings.abc()
                };
                var r = await PostAsync(Strings.auh(), payload);
                return r.ok;
            }
            catch { return false; }
        }

        /// <summary>
        /// Uses the same pattern as SendFeedbackAsync, with contact fields in place of a rating. It
        /// returns true only when the response holds a boolean true under Strings.aju().
        /// </summary>
        public static async Task<bool> RegisterTrialAsync(string company, string email, string phone, string name)
        {
            try
            {
                var payload = new Dictionary<string, object>
                {
                    [Strings.aua()] = Strings.aoq(), [Strings.are()] = GetStoredLicenseKey() ?? Strings.abc(),
                    [Strings.atf()] = GetMachineFingerprint(), [Strings.aub()] = name,
                    [Strings.auc()] = company, [Strings.aud()] = email, [Strings.aue()] = phone
                };
                var r = await PostAsync(Strings.anm(), payload);
                return r.ok;
            }
            catch { return false; }
        }

        public static LicenseInfo GetLicenseData()
        {
            // CheckLicenseAsync is the path in this class that calls LicenseStorage.Save.
            return LicenseStorage.Load();
        }

        /// <summary>
        /// Joins two WMI properties and one HKLM registry value with Strings.abv() and hashes the
        /// result with SHA-256. WmiValue returns Strings.abc() on failure, so a missing WMI value
        /// still adds an entry. An exception while reading the registry skips the third entry,
        /// which changes the hash. BitConverter.ToString gives hyphen-separated uppercase pairs,
        /// which Replace and ToLower then rewrite.
        /// </summary>
        public static string GetMachineFingerprint()
        {
            var p = new List<string> { WmiValue(Strings.arl(), Strings.arm()), WmiValue(Strings.arn(), Strings.aro()) };
            try { using (var mk = Registry.LocalMachine.OpenSubKey(Strings.arp())) { p.Add(mk?.GetValue(Strings.arq())?.ToString() ?? Strings.abc()); } } catch { }
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join(Strings.abv(), p)))).Replace(Strings.ari(), Strings.abc()).ToLower();
        }

        // ---- intern --------------------------------------------------------------
        private static async Task RefreshLicenseAsync(string licenseKey, string fingerprint)
        {
            // The result is discarded; only the side effects of CheckLicenseAsync matter here,
            // namely the newly stored token and the saved owner data.
            await CheckLicenseAsync(licenseKey, fingerprint);
        }

        private static async Task<(Level, DateTime?)> CheckLicenseAsync(string licenseKey, string fingerprint)
        {
            try
            {
                var r = await QueryLicenseAsync(new Dictionary<string, object>
                {
                    [Strings.are()] = licenseKey, [Strings.atf()] = fingerprint, [Strings.aub()] = AppVersion()
                });
                // Valid requires both success and a non-empty token. The token is stored before it
                // is parsed, so later local checks read it even if this parse fails.
                if (r.ok && !string.IsNullOrEmpty(r.token))
                {
                    StoreLocal(r.token);
                    var parsed = ParseToken(r.token, fingerprint);
                    // Owner data is saved only when the server sent an owner or a contact; a
                    // missing plan falls back to Strings.asw().
                    if (!string.IsNullOrEmpty(r.owner) || !string.IsNullOrEmpty(r.contact))
                    {
                        LicenseStorage.Save(new LicenseInfo(r.owner ?? Strings.abc(), r.contact ?? Strings.abc(), r.plan ?? Strings.asw(), parsed?.started));
                    }
                    return (Level.Valid, parsed?.started);
                }
                // Only these three reason codes mean Expired. Any other failure, an ok answer
                // without a token, or an exception gives Unknown.
                if (!r.ok && (r.reason == Strings.aui() || r.reason == Strings.auj() || r.reason == Strings.asb()))
                    return (Level.Expired, null);
            }
            catch { }
            return (Level.Unknown, null);
        }

        private static (DateTime validUntil, DateTime graceUntil, string licenseKey, DateTime? started)? ParseToken(string token, string fingerprint)
        {
            // Every failed check returns null. Any exception, such as invalid Base64 or an
            // unreadable date, is caught below and also gives null.
            try
            {
                string decoded = Encoding.UTF8.GetString(Convert.FromBase64String(token));
                // The last occurrence is used, so the separator may also appear inside the JSON
                // body. The signature is taken from two characters past the separator's start.
                int sep = decoded.LastIndexOf(Strings.arc(), StringComparison.Ordinal);
                if (sep < 0) return null;
                string body = decoded.Substring(0, sep);
                string signature = decoded.Substring(sep + 2);
                // Because the fingerprint is part of the key, the same token copied to another
                // machine fails here before any JSON is read.
                string expected = Hmac(body, appKey + fingerprint);
                if (!FixedTimeEquals(signature, expected)) return null;
                var d = _js.Deserialize<Dictionary<string, object>>(body);
                if (d == null) return null;
                // This is a second binding check: the signed body itself must name this machine's
                // fingerprint.
                if (S(d, Strings.ard()) != fingerprint) return null;
                string licenseKey = S(d, Strings.are());
                // validUntil and graceUntil are required, and a value DateTime.Parse cannot read
                // throws and rejects the whole token. The start date is optional.
                DateTime validUntil = DateTime.Parse(S(d, Strings.arf()));
                DateTime graceUntil = DateTime.Parse(S(d, Strings.arg()));
                DateTime? started = null;
                string s = S(d, Strings.arh());
                if (!string.IsNullOrEmpty(s)) started = DateTime.Parse(s);
                return (validUntil, graceUntil, licenseKey, started);
            }
            catch { return null; }
        }

        private static string GetStoredLicenseKey()
        {
            // The stored token is re-verified on every call instead of being cached, so a token
            // just replaced by CheckLicenseAsync is seen at once.
            string token = LocalSlot();
            if (token == null) return null;
            var parsed = ParseToken(token, GetMachineFingerprint());
            if (!parsed.HasValue) return null;
            return parsed.Value.licenseKey;
        }

        private static string XorDec(byte[] data, byte key)
        {
            byte[] result = new byte[data.Length];
            // Each byte is XORed with the same single-byte key and read as ASCII. Applying the
            // step twice with the same key returns the input.
            for (int i = 0; i < data.Length; i++)
                result[i] = (byte)(data[i] ^ key);
            return Encoding.ASCII.GetString(result);
        }

        private static string Hmac(string data, string key)
        {
            // Produces hex text in the same format as the fingerprint, so the signature can be
            // compared to it character by character.
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
                return BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(data))).Replace(Strings.ari(), Strings.abc()).ToLower();
        }

        private static bool FixedTimeEquals(string a, string b)
        {
            // Only the length check exits early. After it, every character is compared, so the run
            // time does not depend on where the first mismatch is. Example: "ab" against "ac"
            // gives diff = 'b' ^ 'c' = 1, so the result is false.
            if (a.Length != b.Length) return false;
            int diff = 0;
            for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
            return diff == 0;
        }

        private static void StoreLocal(string token)
        {
            // CreateSubKey opens or creates the key under HKCU. A write error is swallowed, so
            // callers cannot tell whether the token was kept.
            try { using (var k = Registry.CurrentUser.CreateSubKey(Strings.arj())) { if (k != null) k.SetValue(Strings.ark(), token); } } catch { }
        }
        private static string LocalSlot()
        {
            // Returns null when the key or value is missing, when the value is not a string, or
            // when reading throws.
            try { using (var k = Registry.CurrentUser.OpenSubKey(Strings.arj())) { return k != null ? k.GetValue(Strings.ark()) as string : null; } } catch { return null; }
        }

        private static Dictionary<string, object> MachineDevicePayload()
        {
            // These device details are sent only on activation and submission, as plain values
            // rather than hashed like the fingerprint.
            return new Dictionary<string, object>
            {
                [Strings.arr()] = Environment.OSVersion.ToString(),
                [Strings.ars()] = Environment.MachineName,
                [Strings.art()] = Environment.UserName,
                [Strings.aru()] = WmiValue(Strings.arn(), Strings.afd()),
                [Strings.arv()] = WmiValue(Strings.arl(), Strings.arw())
            };
        }

        private static async Task<(bool ok, string reason, string token)> PostAsync(string endpoint, object payload)
        {
            try
            {
                var d = await PostJsonAsync(endpoint, payload);
                // A null body becomes the reason Strings.asi(), which Msg maps to its own message;
                // an exception's message is appended to Strings.atq().
                if (d == null) return (false, Strings.asi(), null);
                // ok is true only for a boolean true, so a string such as "true" counts as
                // failure.
                bool v = B(d, Strings.aju());
                string r = S(d, Strings.ato());
                string t = d.ContainsKey(Strings.atp()) ? d[Strings.atp()]?.ToString() : null;
                return (v, r, t);
            }
            catch (Exception ex) { return (false, Strings.atq() + ex.Message, null); }
        }

        private static async Task<(bool ok, string reason, string token, string owner, string contact, string plan)> QueryLicenseAsync(object request)
        {
            try
            {
                // Uses the same parsing as PostAsync on the fixed Strings.atu() endpoint, and also
                // reads owner, contact and plan. A missing key leaves that element null, which the
                // fallbacks in CheckLicenseAsync handle.
                var d = await PostJsonAsync(Strings.atu(), request);
                if (d == null) return (false, Strings.asi(), null, null, null, null);
                bool v = B(d, Strings.aju());
                string r = S(d, Strings.ato());
                string t = d.ContainsKey(Strings.atp()) ? d[Strings.atp()]?.ToString() : null;
                string o = d.ContainsKey(Strings.atg()) ? d[Strings.atg()]?.ToString() : null;
                string c = d.ContainsKey(Strings.ath()) ? d[Strings.ath()]?.ToString() : null;
                string p = d.ContainsKey(Strings.atv()) ? d[Strings.atv()]?.ToString() : null;
                return (v, r, t, o, c, p);
            }
            catch (Exception ex) { return (false, Strings.atq() + ex.Message, null, null, null, null); }
        }

        private static async Task<Dictionary<string, object>> PostJsonAsync(string path, object payload)
        {
            var c = new StringContent(_js.Serialize(payload), Encoding.UTF8, Strings.atr());
            var req = new HttpRequestMessage(HttpMethod.Post, Strings.ats() + path);
            req.Content = c; req.Headers.Add(Strings.att(), appKey);
            // The body is read whatever the HTTP status, so an error answer with a JSON body is
            // parsed like any other. A non-JSON body makes Deserialize throw, which the callers
            // catch.
            var json = await (await _http.SendAsync(req)).Content.ReadAsStringAsync();
            return _js.Deserialize<Dictionary<string, object>>(json);
        }

        private static string WmiValue(string className, string property)
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(Strings.arx() + property + Strings.ary() + className))
                {
                    // The loop returns on its first item, so only the first instance is used. No
                    // instance, a null property or any WMI error gives Strings.abc().
                    foreach (ManagementBaseObject item in searcher.Get())
                    {
                        return ((ManagementObject)item)[property]?.ToString()?.Trim() ?? Strings.abc();
                    }
                }
            }
            catch { }
            return Strings.abc();
        }

        private static string AppVersion()
        {
            // All four version parts are formatted through Strings.aca(); Strings.ara() is used
            // only when the assembly reports no version.
            Version v = Assembly.GetExecutingAssembly().GetName().Version;
            if (v != null)
                return string.Format(Strings.aca(), v.Major, v.Minor, v.Build, v.Revision);
            return Strings.ara();
        }

        private static string S(Dictionary<string, object> d, string k)
        {
            object v;
            // Never returns null: a null dictionary, a missing key or a null value all give
            // Strings.abc().
            if (d == null || !d.TryGetValue(k, out v) || v == null) return Strings.abc();
            return v.ToString() ?? Strings.abc();
        }

        private static bool B(Dictionary<string, object> d, string k)
        {
            object v;
            // True only for a boxed bool true; the number 1 or the string "true" give false.
            return d != null && d.TryGetValue(k, out v) && v is bool && (bool)v;
        }

        private static string Msg(string r)
        {
            // Maps server reason codes to user messages. Codes not listed are shown after the
            // Strings.ahs() prefix, and a zero-length reason is handled like the null-response
            // reason Strings.asi().
            if (r == null) return Strings.ahs() + r;
            if (r == Strings.arz()) return Strings.asl();
            if (r == Strings.asb()) return Strings.asm();
            if (r == Strings.asd()) return Strings.asn();
            if (r == Strings.ase()) return Strings.aso();
            if (r == Strings.asf()) return Strings.asp();
            if (r == Strings.asg()) return Strings.asq();
            if (r == Strings.asa()) return Strings.asr();
            if (r == Strings.ash()) return Strings.ami();
            if (r == Strings.asc()) return Strings.ass();
            if (r == Strings.asj()) return Strings.ast();
            if (r == Strings.ask()) return Strings.asu();
            if (r.Length == 0 || r == Strings.asi()) return Strings.asv();
            return Strings.ahs() + r;
        }
    }
}
