/*
 * Provides localized strings through a single shared instance. Setting Language normalizes the
 * code, loads or reuses the tables for that language and for English, increments Version and
 * raises PropertyChanged for "Version". T looks a key up in the current table, then in English
 * unless the language is zh-CN, then falls back to the key itself. F runs T and fills printf-style
 * placeholders, and WFTextConverter exposes T to XAML through ConverterParameter.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Data;
using Newtonsoft.Json.Linq;

namespace CyleNor.UI {
    /// <summary>
    /// 本地化文本源。词表来自资源：lang.design.mac.*.json 为主词表，
    /// lang.design.win*.json 按语言分列并覆盖同名键；切换语言走整包替换。
    /// 当前语言没有的键，非中文时回退英文，再找不到就显示键本身。
    /// </summary>
    public sealed class WFText : INotifyPropertyChanged {
        /// <summary>
        /// The constructor runs when this field is initialized and sets zh-CN, so the tables are
        /// loaded before the first lookup.
        /// </summary>
        public static readonly WFText Instance = new WFText();

        /// <summary>
        /// Raised only with the property name "Version".
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>语言切换计数（绑定与通知订阅依赖它）。</summary>
        public int Version { get; private set; }

        public string Language {
            get { return language; }
            set {
                string normalized = Normalize(value);
                // If the normalized code equals the current one, nothing is reloaded and Version
                // is not incremented.
                if (normalized == language) return;
                language = normalized;
                current = Table(normalized);
                english = Table("en-US");
                Version++;
                PropertyChangedEventHandler handler = PropertyChanged;
                if (handler != null) handler(this, new PropertyChangedEventArgs("Version"));
            }
        }

        /// <summary>
        /// Tries an exact case-insensitive match first. Failing that, it takes the first supported
        /// code that starts with the language part, so "ja" or "EN-GB" become ja-JP or en-US.
        /// Anything else, including null or empty input, becomes zh-CN.
        /// </summary>
        private static string Normalize(string code) {
            if (string.IsNullOrEmpty(code)) return "zh-CN";
            string[] supported = { "zh-CN", "en-US", "de-DE", "fr-FR", "ja-JP", "ko-KR" };
            return supported.FirstOrDefault(delegate (string k) { return k.Equals(code, StringComparison.OrdinalIgnoreCase); }) ??
                   supported.FirstOrDefault(delegate (string k) { return k.StartsWith(code.Split('-')[0], StringComparison.OrdinalIgnoreCase); }) ?? "zh-CN";
        }

        private WFText() { Language = "zh-CN"; }

        /// <summary>
        /// Caches one table per language, including empty or partial tables left by a failed load,
        /// so a load is not retried.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> tables = new Dictionary<string, Dictionary<string, string>>();
        private Dictionary<string, string> current = new Dictionary<string, string>();
        private Dictionary<string, string> english = new Dictionary<string, string>();
        private string language = "";

        /// <summary>
        /// Reads the mac resource as flat key/value pairs. Then every win resource is read as key →
        /// {language → text}, and its entries overwrite same-named keys. Where several win
        /// resources hold the same key, the later one in manifest order wins.
        /// </summary>
        private Dictionary<string, string> Table(string code) {
            Dictionary<string, string> loaded;
            if (tables.TryGetValue(code, out loaded)) return loaded;
            loaded = new Dictionary<string, string>();
            try {
                Assembly assembly = Assembly.GetExecutingAssembly();
                // 主词表：资源里携带的 lang.design.mac.*.json。
                string macKey = assembly.GetManifestResourceNames()
                    .FirstOrDefault(delegate (string n) { return n.EndsWith(".lang.design.mac." + code + ".json"); });
                if (macKey != null) {
                    foreach (JProperty p in JObject.Parse(Read(assembly, macKey)).Properties()) loaded[p.Name] = (string)p.Value;
                }
                // lang.design.win*.json：每个键下按语言分列，覆盖同名键。
                foreach (string key in assembly.GetManifestResourceNames().Where(delegate (string n) { return n.Contains(".lang.design.win") && n.EndsWith(".json"); })) {
                    foreach (JProperty property in JObject.Parse(Read(assembly, key)).Properties()) {
                        JToken value = property.Value[code];
                        if (value != null) loaded[property.Name] = (string)value;
                    }
                }
            } catch (Exception) {
                // 词表缺失不应让整个客户端变成失败状态，原文按键回退仍然可用。
            }
            // Tables are cached even after an exception, keeping whatever entries were read before
            // it.
            tables[code] = loaded;
            return loaded;
        }

        private static string Read(Assembly assembly, string name) {
            // Resources are decoded as UTF-8.
            using (Stream stream = assembly.GetManifestResourceStream(name)) using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) return reader.ReadToEnd();
        }

        /// <summary>
        /// 取文本：当前语言词表 → 非中文时回退英文 → 键本身。
        /// </summary>
        public static string T(string key) {
            // A null or empty key gives "", so the converter returns "" when its parameter is not
            // a string.
            if (string.IsNullOrEmpty(key)) return "";
            string value;
            // An empty translation counts as missing, so the lookup falls through to the next
            // source.
            if (Instance.current.TryGetValue(key, out value) && !string.IsNullOrEmpty(value)) return value;
            // zh-CN never falls back to English; a missing key such as "gateway.locked_hint" is
            // shown literally.
            if (Instance.language != "zh-CN" && Instance.english.TryGetValue(key, out value) && !string.IsNullOrEmpty(value)) return value;
            return key;
        }

        /// <summary>原始红线按 %s / %d 位置替换，参数数量少于占位符时原样保留该占位。</summary>
        private static readonly Regex Specifier = new Regex(@"%(\d+\$)?(\.\d+)?(l{0,2}[dif]|@|s)|%%");

        /// <summary>
        /// 格式文本：按 %d / %s / %1$s 这类占位符替换参数。占位符写在词表里、
        /// 数据由调用处传入，不同语言可以有不同的顺序与写法。
        /// </summary>
        public static string F(string key, params object[] args) {
            // Unnumbered placeholders take arguments in turn, and numbered ones such as %2$s use a
            // 1-based index without advancing that count. For example, "%2$s/%s" with ("x", "y")
            // gives "y/x". A precision like %.2f formats a number with "F2" using invariant
            // culture.
            int next = 0;
            return Specifier.Replace(T(key), delegate(Match m) {
                if (m.Value == "%%") return "%";
                int index;
                if (!m.Groups[1].Success) { index = next++; }
                else index = int.Parse(m.Groups[1].Value.TrimEnd('$')) - 1;
                // Placeholders whose index falls outside the argument list, including %0$s, which
                // parses to -1, are left unchanged in the output.
                if (index < 0 || index >= args.Length) return m.Value;
                object value = args[index];
                if (m.Groups[2].Success && value is IFormattable) {
                    return ((IFormattable)value).ToString("F" + m.Groups[2].Value.Substring(1), CultureInfo.InvariantCulture);
                }
                // Invariant culture keeps 1.5 as "1.5" whatever the UI culture; a null argument
                // becomes "".
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            });
        }
    }

    /// <summary>XAML 转换器：<Binding ... Converter={x:Static converters:WFTextConverter.Instance} ConverterParameter="中文原文"/></summary>
    public sealed class WFTextConverter : IValueConverter {
        public static readonly WFTextConverter Instance = new WFTextConverter();
        /// <summary>
        /// Ignores the bound value and translates ConverterParameter only.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) { return WFText.T(parameter as string); }
        /// <summary>
        /// One-way only; binding back to the source throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) { throw new NotSupportedException(); }
    }
}
