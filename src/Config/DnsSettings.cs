using System;
using System.Net;
using System.Text.RegularExpressions;

namespace CyleNor.Config
{
    /// <summary>
    /// مدل تنظیمات DNS. منطق همسو با sing-box 1.12:
    /// نوع سرور از dns.type ("https" یا "udp") تعیین می‌شود.
    ///
    /// ورودی هر دو فیلد (ریموت و لوکال) می‌تواند IP ساده باشد یا URL کامل https.
    ///   • https://...  →  DoH
    ///   • IP خام       →  نوع از تنظیمات (پیش‌فرض ریموت DoH، لوکال UDP)
    /// </summary>
    public static class DnsSettings
    {
        /// <summary>مقدار فعال dns.type (sing-box 1.12+): فقط "https" یا "udp".</summary>
        public const string TypeDoH = "https";
        public const string TypeUdp = "udp";

        /// <summary>IPv4 یا IPv6 خالص (نه هاست).</summary>
        public static bool IsIP(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return false;
            s = s.Trim();
            IPAddress a;
            if (s.Contains(":"))
            {
                // IPv6 candidates must be bare, so a bracketed "[::1]" is rejected here; callers
                // strip brackets from Uri.Host before testing.
                return s.IndexOfAny(new[] { '[', ']' }) < 0
                    && IPAddress.TryParse(s, out a)
                    && a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6;
            }
            // The dotted-quad check comes first because IPAddress.TryParse also accepts short
            // forms such as "1" or "1.2.3", which must not count as an IP here.
            return DottedQuad.IsMatch(s) && IPAddress.TryParse(s, out a);
        }

        private static readonly Regex HostLabel = new Regex(
            @"^[A-Za-z0-9]([A-Za-z0-9\-]{0,61}[A-Za-z0-9])?$",
            RegexOptions.Compiled);

        private static readonly Regex DottedQuad = new Regex(
            @"^\d{1,3}(\.\d{1,3}){3}$",
            RegexOptions.Compiled);

        /// <summary>نام میزبان عمومی، مثل dns.google.</summary>
        public static bool IsHostName(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return false;
            s = s.Trim();
            // 253 is the longest allowed host name; each dot-separated label must be 1 to 63
            // characters and at least two labels are required, so "localhost" is rejected.
            if (s.Length > 253) return false;
            var labels = s.Split('.');
            if (labels.Length < 2) return false;
            foreach (var lab in labels)
            {
                if (lab.Length == 0 || lab.Length > 63) return false;
                if (!HostLabel.IsMatch(lab)) return false;
            }
            return true;
        }

        /// <summary>نوع خام (تنظیمات/JSON) را به https|udp نگاشت می‌کند.</summary>
        public static string NormalizeType(string raw, string fallback)
        {
            var t = (raw ?? "").Trim().ToLowerInvariant();
            // "doh" is still accepted so stored settings in the older spelling map to "https"; any
            // other value yields the fallback.
            if (t == TypeDoH || t == "doh") return TypeDoH;   // دیسک و سازگاری قدیمی
            if (t == TypeUdp) return TypeUdp;
            return fallback;
        }

        public static bool IsHttpsUrl(string raw)
        {
            return (raw ?? "").Trim().StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>فرمت ورودی ریموت → server/path/type فعال (sing-box 1.12).</summary>
        public static bool ParseRemote(string input, string typeIn, out string server, out string path, out string type)
        {
            server = "1.1.1.1"; path = "/dns-query"; type = NormalizeType(typeIn, TypeDoH);
            string t = (input ?? "").Trim();
            if (t.Length == 0) return false;

            // URL کامل → همیشه DoH
            if (IsHttpsUrl(t))
            {
                Uri u;
                if (!Uri.TryCreate(t, UriKind.Absolute, out u)) return false;
                string host = u.Host.Trim('[', ']');
                if (!IsIP(host) && !IsHostName(host)) return false;
                server = IsIP(host) ? CompactIP(host) : host;
                path = (string.IsNullOrEmpty(u.AbsolutePath) || u.AbsolutePath == "/") ? "/dns-query" : u.AbsolutePath;
                type = TypeDoH; return true;
            }

            // IP خام → نوع از تنظیمات
            if (!IsIP(t)) return false;
            // A bare IP keeps the type passed in (default DoH) and the default path; it is not
            // compacted, unlike a URL host.
            server = t; path = "/dns-query"; return true;
        }

        /// <summary>فرمت ورودی لوکال → server/path/type فعال.</summary>
        public static bool ParseLocal(string input, string typeIn, out string server, out string path, out string type)
        {
            server = "223.5.5.5"; path = "/dns-query"; type = NormalizeType(typeIn, TypeUdp);
            string t = (input ?? "").Trim();
            // On every failure the type is forced to UDP while server and path keep their
            // defaults, so callers get a usable local entry even when false is returned.
            if (t.Length == 0) { type = TypeUdp; return false; }   // پیش‌فرض

            if (IsHttpsUrl(t))
            {
                Uri u;
                if (!Uri.TryCreate(t, UriKind.Absolute, out u)) { type = TypeUdp; return false; }
                string host = u.Host.Trim('[', ']');
                // A local DoH entry is accepted only when its host is an IP literal; a hostname
                // here fails and falls back to UDP.
                if (!IsIP(host)) { type = TypeUdp; return false; } // DoH باید روی IP باشد
                server = CompactIP(host);
                path = (string.IsNullOrEmpty(u.AbsolutePath) || u.AbsolutePath == "/") ? "/dns-query" : u.AbsolutePath;
                type = TypeDoH; return true;
            }

            if (!IsIP(t)) { type = TypeUdp; return false; }
            server = t; return true; // IP خام؛ نوع از تنظیمات
        }
        public static bool IsValidLocal(string raw, string type)
        {
            string t = (raw ?? "").Trim();
            // DoH نیاز به URL کامل دارد؛ UDP با IP خام مجاز است.
            if (NormalizeType(type, TypeUdp) == TypeDoH)
            {
                string s, p, ty;
                // For DoH a bare IP is not enough; only a full https URL that ParseLocal accepts
                // counts as valid.
                return IsHttpsUrl(t) && ParseLocal(t, TypeDoH, out s, out p, out ty);
            }
            return IsIP(t);
        }

        /// <summary>تولید URL کامل DoH از IP خام؛ ورودی غیر IP همان فیلد خام می‌ماند.</summary>
        public static string DohInput(string raw)
        {
            string t = (raw ?? "").Trim();
            // Anything that is not an IP, including a hostname or an existing URL, is returned
            // unchanged so the user's text is not lost.
            if (!IsIP(t)) return raw ?? "";
            string host = t.Contains(":") ? "[" + t + "]" : t;
            return "https://" + host + "/dns-query";
        }

        /// <summary>تولید فورمت ساده IP از URL ذخیره‌شده؛ هاست عمومی همان فیلد خام می‌ماند.</summary>
        public static string UdpInput(string raw)
        {
            string t = (raw ?? "").Trim();
            Uri u;
            if (!IsHttpsUrl(t) || !Uri.TryCreate(t, UriKind.Absolute, out u)) return raw ?? "";
            string host = u.Host.Trim('[', ']');
            // A URL with a named host cannot be reduced to a plain IP, so the raw field is
            // returned as is.
            return IsIP(host) ? CompactIP(host) : raw;
        }
        /// <summary>يک آدرس معتبر برای IPv6 نباید صفر پشت سر هم بماند.</summary>
        private static string CompactIP(string ip)
        {
            IPAddress a;
            return IPAddress.TryParse(ip, out a) ? a.ToString() : ip;
        }


        /// <summary>بدنه شیء DNS لوکال (UDP یا DoH)</summary>
        public static string BuildLocalServerObject(string server, string path, string type)
        {
            var o = "{ \"type\": \"" + type + "\", \"tag\": \"dns_local\", \"server\": \"" + server + "\"";
            // Only DoH entries carry a path; an empty path falls back to "/dns-query".
            if (type == TypeDoH) o += ", \"path\": \"" + (string.IsNullOrEmpty(path) ? "/dns-query" : path) + "\"";
            return o + " }";
        }

        /// <summary>بدنه شیء DNS ریموت (detour به تگ داده‌شده، resolver به لوکال) — سینتکس ۱.۱۲.</summary>
        public static string BuildRemoteServerObject(string server, string path, string type, string detourTag)
        {
            var o = "{ \"type\": \"" + type + "\", \"tag\": \"dns_remote\", \"server\": \"" + server + "\"";
            if (type == TypeDoH) o += ", \"path\": \"" + (string.IsNullOrEmpty(path) ? "/dns-query" : path) + "\"";
            // The remote server reaches out through the given detour tag and resolves its own host
            // name via the "dns_local" entry, so both objects must be emitted together.
            return o + ", \"detour\": \"" + detourTag + "\", \"domain_resolver\": \"dns_local\" }";
        }
    }
}
