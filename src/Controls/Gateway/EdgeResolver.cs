using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using CyleNor.Functions;
using CyleNor.UI;

// Two-level routing model over one flat VPN list: the flat items are GROUPED by saas_id
// into EDGE services (plan-name / nickname / bandwidth) and their EXITS (the existing
// VPNClass entries). Resolution stays inside the flat list, so callers always receive a
// real list entry.

namespace CyleNor.Controls.Gateway
{
    /// <summary>One edge service = one saas_id.</summary>
    public sealed class EdgeService
    {
        public string Id;          // = saas_id
        public string Name;        // preferred display name: saas_nickname, else plan_name
        public string Bandwidth;   // service member's plan_bandwidth
        public string DisplayName
        {
            get { return string.IsNullOrEmpty(Name) ? WFText.T("gateway.accel.default_name") : Name; }
        }

        /// <summary>Exit ids in this service (for matching a stored exit / signatures).</summary>
        public List<string> ExitIds = new List<string>();
    }

    public static class EdgeCatalog
    {
        public static List<EdgeService> Services = new List<EdgeService>();

        /// <summary>
        /// Build the grouping from the flat list, per entry: iterate its SaasIds (each server
        /// is a member of every plan it has a SaaS instance for); an entry without SaasIds uses
        /// its single Saas_Id. Entries without any id are skipped.
        /// Name/bandwidth first-wins; exits dedup.
        /// </summary>
        public static void Rebuild()
        {
            var services = new List<EdgeService>();
            var byId = new Dictionary<string, EdgeService>();
            // Iterates over a copy, so a change to VpnList during the loop cannot break the
            // enumeration.
            foreach (VPNClass exit in Service.VpnList.ToList())
            {
                // Lists are matched by index. SaasIds[m] goes with SaasNicknames[m], PlanNames[m]
                // and PlanBandwidths[m].
                List<string> ids = (exit.SaasIds != null && exit.SaasIds.Count > 0)
                    ? exit.SaasIds
                    : new List<string> { exit.Saas_Id ?? "" };
                for (int m = 0; m < ids.Count; m++)
                {
                    string id = ids[m];
                    if (string.IsNullOrEmpty(id)) continue;
                    // Element never returns null, so Trim is always safe here.
                    string nick = Element(exit.SaasNicknames, m).Trim();
                    string name = !string.IsNullOrEmpty(nick)
                        ? nick
                        : Element(exit.PlanNames, m, exit.Plan_Name).Trim();
                    string bw = Element(exit.PlanBandwidths, m, exit.Plan_Bandwidth);
                    EdgeService svc;
                    if (!byId.TryGetValue(id, out svc))
                    {
                        svc = new EdgeService { Id = id, Name = name, Bandwidth = bw };
                        byId[id] = svc;
                        services.Add(svc);
                    }
                    else
                    {
                        // The first non-empty name or bandwidth wins. Later members fill a gap but
                        // never overwrite.
                        if (string.IsNullOrEmpty(svc.Name)) svc.Name = name;
                        if (string.IsNullOrEmpty(svc.Bandwidth)) svc.Bandwidth = bw;
                    }
                    // One exit can sit in several services, but only once in each.
                    if (!svc.ExitIds.Contains(exit.Id)) svc.ExitIds.Add(exit.Id);
                }
            }
            // The list is replaced whole rather than changed in place, so readers holding the old
            // list never see a half-built one.
            Services = services;
            Loaded = true;
        }

        static string Element(List<string> list, int index, string fallback = "")
        {
            // The fallback applies only when the list is null or empty. A list that is present but
            // short or blank at the index gives "". For example, PlanNames ["A"] at index 1 gives
            // "", not Plan_Name.
            return list != null && index < list.Count && !string.IsNullOrEmpty(list[index])
                ? list[index] : (list != null && list.Count > 0 ? "" : fallback ?? "");
        }

        /// <summary>True once Rebuild has run.</summary>
        public static bool Loaded;

        // Edge choice is per-account: recorded in HKCU\Software\CyleNor\Gateway,
        // value saas_<username> = saas_id.
        // The exit (server_id) is already carried by the credential file.
        const string RegistryPath = @"Software\CyleNor\Gateway";

        public static EdgeService Find(string serviceId)
        {
            return Services.FirstOrDefault(s => s.Id == serviceId);
        }

        /// <summary>Exits of one service, as its UI candidates — flat-list entries.</summary>
        public static List<VPNClass> ExitsIn(string serviceId)
        {
            var svc = Find(serviceId);
            if (svc == null) return new List<VPNClass>();
            // Exit ids no longer in VpnList are dropped. Each entry goes through InService with
            // this service's id, name and bandwidth.
            return svc.ExitIds.Select(id => Service.VpnList.FirstOrDefault(v => v.Id == id))
                              .Where(v => v != null)
                              .Select(v => v.InService(svc.Id, svc.Name, svc.Bandwidth))
                              .ToList();
        }

        /// <summary>
        /// Resolve one (service, exit) to the REAL flat-list entry. Fallbacks: the exit within
        /// the given service → (unknown service) the service holding the exit → the first exit
        /// of the given service → the first service with exits. Never fabricates an entry.
        /// </summary>
        public static VPNClass Resolve(string serviceId, string exitId)
        {
            EdgeService svc = Find(serviceId);
            EdgeService owner = null;
            string exit = null;
            // The order matters. The service is tried first; only an unknown service lets the exit
            // choose its owner. A known service without that exit falls back to its own first
            // exit.
            if (svc != null && svc.ExitIds.Contains(exitId)) { owner = svc; exit = exitId; }
            else if (svc == null && !string.IsNullOrEmpty(exitId) &&
                     Services.Any(s => s.ExitIds.Contains(exitId)))
            {
                owner = Services.First(s => s.ExitIds.Contains(exitId)); exit = exitId;
            }
            else if (svc != null && svc.ExitIds.Count > 0) { owner = svc; exit = svc.ExitIds[0]; }
            else if (Services.Any(s => s.ExitIds.Count > 0))
            {
                owner = Services.First(s => s.ExitIds.Count > 0); exit = owner.ExitIds[0];
            }
            // Null only when no service has any exit, for example before Rebuild or after an empty
            // list.
            if (owner == null) return null;
            // The result comes from ExitsIn, so it is the entry after InService for the resolved
            // owner.
            return ExitsIn(owner.Id).FirstOrDefault(v => v.Id == exit);
        }

        public static string SavedServiceId
        {
            get
            {
                try
                {
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath))
                        return key == null ? "" : key.GetValue("saas_" + Service.username) as string ?? "";
                }
                catch { return ""; }
            }
            set
            {
                try
                {
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath))
                        key.SetValue("saas_" + Service.username, value ?? "");
                }
                catch (Exception) { }
            }
        }

        /// <summary>Select one flat-list entry: edge + exit persisted per user.</summary>
        public static void Select(VPNClass server)
        {
            Service.SelectVPN = server;
            Service.lc_select_server_id = server.Id;
            if (string.IsNullOrEmpty(Service.username)) return;
            // Persisted only for a signed-in user. Credential errors are swallowed, so selection
            // in memory still succeeds.
            SavedServiceId = server.Saas_Id;
            try
            {
                CredentialItem cred = CredentialStore.LoadUserCredential(Service.username);
                cred.Server = server.Id;
                CredentialStore.SaveUserCredential(cred);
            }
            catch (Exception) { }
        }

        // ---- Country formatting ----

        /// <summary>
        /// Common country names (English / Chinese) mapped to their ISO alpha-2 codes.
        /// </summary>
        static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>(
            StringComparer.OrdinalIgnoreCase)
        {
            { "china", "CN" }, { "中国", "CN" },
            { "usa", "US" }, { "united states", "US" }, { "美国", "US" },
            { "hongkong", "HK" }, { "hong kong", "HK" }, { "香港", "HK" },
            { "japan", "JP" }, { "日本", "JP" },
            { "singapore", "SG" }, { "新加坡", "SG" },
            { "korea", "KR" }, { "south korea", "KR" }, { "韩国", "KR" },
            { "taiwan", "TW" }, { "台湾", "TW" },
            { "uk", "GB" }, { "united kingdom", "GB" }, { "英国", "GB" },
            { "germany", "DE" }, { "德国", "DE" },
        };

        /// <summary>Country line norm: ISO alpha-2 (incl. aliases), "" when unrecognized.</summary>
        public static string Country(VPNClass server)
        {
            string raw = (server.Location ?? "").Trim();
            // Placeholder locations are treated as no country.
            if (raw.Length == 0 || new[] { "global", "default", "unknown" }.Contains(raw.ToLowerInvariant()))
                return "";
            string iso;
            if (!Aliases.TryGetValue(raw, out iso))
                iso = raw.ToUpperInvariant();
            // RegionInfo also accepts longer names, so the length check keeps only two-letter
            // codes. Anything it rejects gives "".
            try { new RegionInfo(iso); return iso.Length == 2 ? iso : ""; }
            catch { return ""; }
        }

        /// <summary>English, native and localized names of the normalized country, to strip from
        /// a Details line that repeats the country already shown in the column above it.</summary>
        public static IEnumerable<string> CountryNames(VPNClass server)
        {
            string iso = Country(server);
            if (iso.Length == 0) yield break;
            RegionInfo region;
            try { region = new RegionInfo(iso); }
            catch { yield break; }
            yield return region.EnglishName;
            yield return region.NativeName;
            yield return region.DisplayName;
        }

        /// <summary>
        /// Single formatting rule for an entry's subtitle: country line norm + the segments of
        /// the details line, with the country (in any language, any case) removed,
        /// separator " · " kept.
        /// </summary>
        public static string Subtitle(VPNClass server)
        {
            string iso = Country(server);
            string detail = (server.Info ?? "").Trim();
            if (detail.Length == 0)
                return iso.Length > 0 ? iso
                     : server.Of_type == "default" ? WFText.T("服务默认出口") : "";
            if (iso.Length == 0) return detail;
            // Labels cover the ISO code, the raw Location, and the English, native and display
            // names. For example, Location "Japan" with Info "日本 · Tokyo" gives "JP · Tokyo".
            var labels = new[] { iso, server.Location ?? "" }.Concat(CountryNames(server)).ToList();
            // Splits only on the exact " · " separator. Segments are trimmed just for comparison,
            // and kept segments keep their spacing.
            IEnumerable<string> parts = detail.Split(new[] { " · " }, StringSplitOptions.None)
                .Where(p => !labels.Any(l => string.Equals(l, p.Trim(), StringComparison.OrdinalIgnoreCase)));
            return string.Join(" · ", new[] { iso }.Concat(parts));
        }
    }
}
