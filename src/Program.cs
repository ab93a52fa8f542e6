/*
 * Finds installed CAD releases in the registry and reads and writes the per-user records that make
 * a CAD load a .NET DLL at startup, plus small window helpers. CadProducts.Detect scans the
 * machine and user hives for supported releases whose install folder holds acad.exe.
 * RequireProduct checks a product key against that scan before LegacyRegistration reads, saves or
 * removes subkeys under that key's Applications subkey in the current-user hive.
 * LegacyRegistration also loads an assembly embedded as a resource and calls a static method on
 * one of its types by reflection to find the current product key. GlassWindow builds a themed
 * title bar and a modal confirm dialog from merged resource dictionaries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;

namespace AutoNetLoadPanel
{
    /// <summary>
    /// One detected CAD installation; ProductKey is the registry path that identifies it in every
    /// backend call.
    /// </summary>
    internal sealed class InstalledCad
    {
        public string Name { get; set; }
        public string ProductKey { get; set; }
        public string Directory { get; set; }
        public string Release { get; set; }
        /// <summary>
        /// Drops one trailing parenthesised suffix, so "Foo 2020 (abc)" becomes "Foo 2020"; a null
        /// name gives an empty string.
        /// </summary>
        public string Label { get { return Regex.Replace(Name ?? "", @"\s*\([^)]*\)$", ""); } }
        public string Details { get { return Name + "\n" + Directory; } }
    }
    internal static class CadProducts
    {
        /// <summary>
        /// Release subkey names accepted by Detect, each mapped to the year used in a fallback
        /// display name; lookups ignore case.
        /// </summary>
        private static readonly Dictionary<string, int> SupportedReleases = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "R20.1", 2016 }, { "R21.0", 2017 }, { "R22.0", 2018 }, { "R23.0", 2019 },
            { "R23.1", 2020 }, { "R24.0", 2021 }, { "R24.1", 2022 }, { "R24.2", 2023 },
            { "R24.3", 2024 }, { "R25.0", 2025 }, { "R25.1", 2026 }, { "R26.0", 2027 }
        };
        internal static List<InstalledCad> Detect()
        {
            // Keyed by product key ignoring case; the machine hive is scanned first, so when both
            // hives list the same product the machine entry is kept.
            var found = new Dictionary<string, InstalledCad>(StringComparer.OrdinalIgnoreCase);
            foreach (var hive in new[] { Microsoft.Win32.Registry.LocalMachine, Microsoft.Win32.Registry.CurrentUser })
                using (var root = hive.OpenSubKey(LegacyRegistration.CadRoot))
                {
                    if (root == null) continue;
                    foreach (var release in root.GetSubKeyNames().Where(SupportedReleases.ContainsKey))
                        using (var releaseKey = root.OpenSubKey(release))
                        {
                            if (releaseKey == null) continue;
                            // Only subkeys beginning with ACAD- are treated as products; other
                            // subkeys under a release are skipped.
                            foreach (var language in releaseKey.GetSubKeyNames().Where(s => s.StartsWith("ACAD-", StringComparison.OrdinalIgnoreCase)))
                                using (var item = releaseKey.OpenSubKey(language))
                                {
                                    var directory = item?.GetValue("AcadLocation") as string;
                                    if (string.IsNullOrWhiteSpace(directory)) continue;
                                    // Surrounding spaces and quotes are stripped and environment
                                    // variables expanded before normalising; a path that cannot be
                                    // normalised skips only this product.
                                    try { directory = Path.GetFullPath(Environment.ExpandEnvironmentVariables(directory.Trim().Trim('"'))); }
                                    catch (ArgumentException) { continue; }
                                    catch (NotSupportedException) { continue; }
                                    // A product counts as installed only if acad.exe exists in
                                    // that folder.
                                    if (!File.Exists(Path.Combine(directory, "acad.exe"))) continue;
                                    // Release R24.0 with subkey ACAD-X gives CadRoot\R24.0\ACAD-X,
                                    // the shape RequireProduct accepts.
                                    var productKey = LegacyRegistration.CadRoot + "\\" + release + "\\" + language;
                                    if (found.ContainsKey(productKey)) continue;
                                    // Without a ProductName the year from SupportedReleases is
                                    // used, so R24.0 and ACAD-X become "AutoCAD 2021 · ACAD-X".
                                    var productName = item.GetValue("ProductName") as string;
                                    found.Add(productKey, new InstalledCad
                                    {
                                        ProductKey = productKey,
                                        Directory = directory,
                                        Release = release,
                                        Name = string.IsNullOrWhiteSpace(productName)
                                            ? "AutoCAD " + SupportedReleases[release] + " · " + language
                                            : productName
                                    });
                                }
                        }
                }
            // Release is always a SupportedReleases key, so dropping the R leaves a parsable
            // version: R25.0 (25.0) sorts before R24.3 (24.3), and equal releases fall back to
            // name order.
            return found.Values.OrderByDescending(item => Version.Parse(item.Release.Substring(1)))
                .ThenBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
        internal static void RequireProduct(string productKey)
        {
            // The key must be exactly CadRoot, one R<major>.<minor> segment and one ACAD- segment
            // with no further backslash, so backend calls only touch keys of that shape.
            if (productKey == null || !Regex.IsMatch(productKey,
                "^" + Regex.Escape(LegacyRegistration.CadRoot) + "\\\\R\\d+\\.\\d+\\\\ACAD-[^\\\\]+$",
                RegexOptions.IgnoreCase))
                throw new InvalidOperationException("请选择要操作的 CAD 版本。");
            // Re-runs the whole Detect scan on each call, so a product whose acad.exe has gone
            // since the list was built is rejected.
            if (!Detect().Any(item => string.Equals(item.ProductKey, productKey, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("所选 CAD 已不可用，请刷新后重新选择。");
        }
    }
    internal static class GlassWindow
    {
        /// <summary>
        /// Merges both dictionaries into the window's own resources, which supply the keys that
        /// Header and Confirm look up by name; Confirm calls this again for its own window.
        /// </summary>
        internal static void Apply(Window window)
        {
            window.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("/AutoNetLoad.Panel;component/PanelGlassResources.xaml", UriKind.Relative) });
            window.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("/AutoNetLoad.Panel;component/InstallerColors.xaml", UriKind.Relative) });
        }
        internal static System.Windows.Controls.Border Header(Window window, string title)
        {
            var root = new System.Windows.Controls.Grid();
            // The three dots are not hit-testable, so pressing them reaches the bar's drag handler
            // instead.
            var buttons = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0), IsHitTestVisible = false };
            string[] colors = { "#FF5F57", "#FEBC2E", "#28C840" };
            for (var i = 0; i < colors.Length; i++)
                buttons.Children.Add(new System.Windows.Shapes.Ellipse { Width = 12, Height = 12,
                    Fill = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(colors[i]),
                    Margin = new Thickness(0, 0, i < 2 ? 6 : 0, 0) });
            root.Children.Add(buttons);
            // Side margins of 70 keep the centred title clear of the dots and the close button;
            // longer titles are trimmed with an ellipsis.
            var label = new System.Windows.Controls.TextBlock { Text = title, FontFamily = new System.Windows.Media.FontFamily("Microsoft YaHei"),
                FontSize = 13, FontWeight = FontWeights.Bold, Margin = new Thickness(70, 0, 70, 0),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis };
            // Resource references resolve at run time, so the merged dictionaries decide colours
            // and styles.
            label.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TitleBarTextBrush");
            root.Children.Add(label);
            var close = new System.Windows.Controls.Button { ToolTip = "关闭" };
            close.SetResourceReference(FrameworkElement.StyleProperty, "PanelTitleBarCloseButton");
            System.Windows.Automation.AutomationProperties.SetName(close, "关闭");
            close.Click += (s, e) => window.Close();
            root.Children.Add(close);
            var bar = new System.Windows.Controls.Border { Height = 34, Child = root };
            bar.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "TitleBarBrush");
            bar.SetResourceReference(System.Windows.Controls.Border.CornerRadiusProperty, "TitleBarCornerRadius");
            // Drags only on a single left press; a double click does nothing.
            bar.MouseLeftButtonDown += (s, e) => { if (e.ChangedButton == System.Windows.Input.MouseButton.Left && e.ClickCount == 1) window.DragMove(); };
            return bar;
        }
        /// <summary>
        /// Returns true only when the action button is clicked; closing through the header's close
        /// button leaves DialogResult unset, so ShowDialog gives null and this returns false.
        /// </summary>
        internal static bool Confirm(Window owner, string title, string message, string action)
        {
            // AllowsTransparency needs WindowStyle.None; with a transparent background the rounded
            // card built below forms the visible shape.
            var window = new Window
            {
                Owner = owner, Title = title, Width = 440, SizeToContent = SizeToContent.Height,
                WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = System.Windows.Media.Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                FontFamily = new System.Windows.Media.FontFamily("Microsoft YaHei"), FontSize = 13, UseLayoutRounding = true
            };
            Apply(window);
            var stack = new System.Windows.Controls.StackPanel();
            stack.Children.Add(Header(window, title));
            var text = new System.Windows.Controls.TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(20, 18, 20, 12) };
            text.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextBrush");
            stack.Children.Add(text);
            var actions = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(20, 4, 20, 18) };
            foreach (var label in new[] { "取消", action })
            {
                // IsCancel lets Escape trigger the cancel button.
                var button = new System.Windows.Controls.Button { Content = label, MinWidth = 84, Height = 32, Padding = new Thickness(12, 0, 12, 0),
                    HorizontalContentAlignment = HorizontalAlignment.Center, Margin = new Thickness(8, 0, 0, 0), IsCancel = label == "取消" };
                button.SetResourceReference(FrameworkElement.StyleProperty, "CapsuleButton");
                // Cancel closes with false, the action button with true.
                button.Click += (s, e) => window.DialogResult = label != "取消";
                actions.Children.Add(button);
            }
            stack.Children.Add(actions);
            var card = new System.Windows.Controls.Border { BorderThickness = new Thickness(1), Child = stack };
            card.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "PanelDefaultBackground");
            card.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "BorderDimBrush");
            card.SetResourceReference(System.Windows.Controls.Border.CornerRadiusProperty, "WindowCornerRadius");
            window.Content = card;
            return window.ShowDialog() == true;
        }
    }
    /// <summary>
    /// One managed load record read from a product's Applications key; Name is the subkey name and
    /// Loader the DLL path.
    /// </summary>
    internal sealed class RegistrationEntry
    {
        public string Name { get; set; }
        public string Loader { get; set; }
        public string Description { get; set; }
        public string DisplayPath { get { return Loader; } }
    }
    internal sealed class LegacyRegistration
    {
        internal const string CadRoot = "Software\\Autodesk\\AutoCAD";
        internal const string OriginalSha256 = "DEA05F6D372E32AF5B25924137AE0E7BECD045F12D748BA9C1892F95D257D9CA";
        /// <summary>
        /// Resolved once when the class is first used: the embedded assembly is loaded and the
        /// named type looked up, throwing if it is missing, which surfaces as a
        /// TypeInitializationException.
        /// </summary>
        private static readonly Type Original = LoadOriginal().GetType("AutoNetLoad.FormAutoLoad", throwOnError: true);

        private static Assembly LoadOriginal()
        {
            // The resource is copied into memory and loaded from bytes; a missing resource throws
            // InvalidDataException.
            using (Stream embedded = typeof(LegacyRegistration).Assembly.GetManifestResourceStream("AutoNetLoad.Original.exe"))
            using (MemoryStream buffer = new MemoryStream())
            {
                if (embedded == null) throw new InvalidDataException("缺少原软件的登记组件。");
                embedded.CopyTo(buffer);
                return Assembly.Load(buffer.ToArray());
            }
        }

        /// <summary>
        /// Calls a public static method of that type by name. Reflection wraps whatever the method
        /// throws in TargetInvocationException, so the inner exception is rethrown to give callers
        /// its original type and message.
        /// </summary>
        private static object Invoke(string method, params object[] args)
        {
            try
            {
                return Original.GetMethod(method, BindingFlags.Public | BindingFlags.Static).Invoke(null, args);
            }
            catch (TargetInvocationException exception)
            {
                throw exception.InnerException ?? exception;
            }
        }

        /// <summary>
        /// Follows CurVer under CadRoot to a release, then CurVer under that release to a product
        /// subkey in the current-user hive, throwing InvalidOperationException at the first missing
        /// link; only when all exist does it ask the embedded type's GetAutoCADKeyName for the key.
        /// RefreshEntries catches exactly that exception type.
        /// </summary>
        internal string CurrentProductKey()
        {
            using (var root = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(CadRoot))
            {
                var release = root?.GetValue("CurVer") as string;
                if (string.IsNullOrEmpty(release))
                    throw new InvalidOperationException("未找到当前 AutoCAD，请先打开一次要使用的 CAD，再点击刷新。");
                using (var releaseKey = root.OpenSubKey(release))
                {
                    var product = releaseKey?.GetValue("CurVer") as string;
                    if (string.IsNullOrEmpty(product))
                        throw new InvalidOperationException("当前 AutoCAD 记录不完整，请先打开一次 CAD，再点击刷新。");
                    using (var productKey = releaseKey.OpenSubKey(product))
                        if (productKey == null)
                            throw new InvalidOperationException("当前 AutoCAD 记录不存在，请先打开一次 CAD，再点击刷新。");
                }
            }
            return (string)Invoke("GetAutoCADKeyName");
        }

        /// <summary>
        /// ProductName comes from the machine hive, else the user hive; Language only from the
        /// machine hive. With no name, CadRoot and its separator are cut off, so
        /// CadRoot\R24.0\ACAD-X gives "AutoCAD · R24.0\ACAD-X", then " · " and the language when
        /// present.
        /// </summary>
        internal string ProductLabel(string productKey)
        {
            using (var machine = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(productKey))
            using (var user = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(productKey))
            {
                var name = machine?.GetValue("ProductName") as string ?? user?.GetValue("ProductName") as string;
                var language = Convert.ToString(machine?.GetValue("Language"));
                return (String.IsNullOrEmpty(name) ? "AutoCAD · " + productKey.Substring(CadRoot.Length + 1) : name) +
                       (String.IsNullOrEmpty(language) ? "" : " · " + language);
            }
        }

        internal List<RegistrationEntry> ReadEntries(string productKey)
        {
            // Reads only the current-user hive; no Applications key yields an empty list.
            CadProducts.RequireProduct(productKey);
            var entries = new List<RegistrationEntry>();
            using (var applications = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(productKey + "\\Applications"))
            {
                if (applications == null) return entries;
                foreach (var name in applications.GetSubKeyNames())
                    using (var record = applications.OpenSubKey(name))
                    {
                        // Subkeys without a MANAGED value are left out of the list, but Save still
                        // refuses their names.
                        if (record?.GetValue("MANAGED") == null) continue;
                        // Missing or non-string LOADER and DESCRIPTION values become empty
                        // strings.
                        entries.Add(new RegistrationEntry
                        {
                            Name = name,
                            Loader = record.GetValue("LOADER") as string ?? "",
                            Description = record.GetValue("DESCRIPTION") as string ?? ""
                        });
                    }
            }
            return entries.OrderBy(entry => entry.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        internal static string ValidateName(string name)
        {
            name = (name ?? "").Trim();
            // The name becomes one registry subkey segment, so slashes and NUL are refused and
            // length is capped at 255: " Tool " returns "Tool", "a\b" throws.
            if (name.Length == 0 || name.Length > 255 || name.IndexOfAny(new[] { '\\', '/', '\0' }) >= 0)
                throw new InvalidOperationException("请输入有效的应用程序名，不要包含斜杠，最多 255 个字符。");
            return name;
        }

        internal static string ValidateLoader(string path)
        {
            // Quotes and spaces are stripped and a relative path resolves against the current
            // directory; an empty path makes GetFullPath throw, which callers report like any
            // other validation error.
            path = Path.GetFullPath((path ?? "").Trim().Trim('"'));
            if (!String.Equals(Path.GetExtension(path), ".dll", StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
                throw new InvalidOperationException("请选择存在的 DLL 文件。");
            return path;
        }

        internal bool Exists(string productKey, string name)
        {
            CadProducts.RequireProduct(productKey);
            // Any subkey of that name counts, managed or not.
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(productKey + "\\Applications\\" + ValidateName(name)))
                return key != null;
        }

        internal void Save(string productKey, string name, string description, string loader, bool overwrite)
        {
            // All inputs and the product are checked before any registry write, so nothing is
            // created for an invalid request.
            name = ValidateName(name);
            loader = ValidateLoader(loader);
            CadProducts.RequireProduct(productKey);
            // A same-named key without MANAGED is a different kind of record and is always
            // refused, even when overwrite is true.
            using (var existing = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(productKey + "\\Applications\\" + name))
                if (existing != null && existing.GetValue("MANAGED") == null)
                    throw new InvalidOperationException("此名称已有其他类型的加载记录，请使用不同的应用程序名。");
            // CreateSubKey opens Applications for writing, creating it if absent.
            using (var root = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(productKey + "\\Applications"))
            {
                // Without overwrite any existing name, compared ignoring case as the registry
                // does, is refused.
                if (!overwrite && root.GetSubKeyNames().Contains(name, StringComparer.OrdinalIgnoreCase))
                    throw new InvalidOperationException("此名称已有加载记录，请选中该记录后更新。");
                // Opens the existing record or creates it; the four values replace earlier ones,
                // and other values in the key are left as they are.
                using (var key = root.CreateSubKey(name))
                {
                    key.SetValue("DESCRIPTION", description ?? "", Microsoft.Win32.RegistryValueKind.String);
                    key.SetValue("LOADCTRLS", 2, Microsoft.Win32.RegistryValueKind.DWord);
                    key.SetValue("LOADER", loader, Microsoft.Win32.RegistryValueKind.String);
                    key.SetValue("MANAGED", 1, Microsoft.Win32.RegistryValueKind.DWord);
                }
            }

            // Reads the record back and compares every written value; DWORD values return as boxed
            // ints, so comparing with 2 and 1 works. A mismatch or missing key throws IOException
            // after the writes have happened.
            using (var created = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(productKey + "\\Applications\\" + name))
                if (created == null || !Object.Equals(created.GetValue("LOADER"), loader)
                    || !Object.Equals(created.GetValue("DESCRIPTION"), description ?? "")
                    || !Object.Equals(created.GetValue("LOADCTRLS"), 2)
                    || !Object.Equals(created.GetValue("MANAGED"), 1))
                    throw new IOException("加载记录未能完整保存，请刷新后检查。");
        }

        internal void Remove(string productKey, string name)
        {
            name = ValidateName(name);
            CadProducts.RequireProduct(productKey);
            // Opened writable; a missing Applications key is reported as IOException.
            using (var root = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(productKey + "\\Applications", true))
            {
                if (root == null) throw new IOException("加载记录已不存在，请刷新后重试。");
                // Deletes the record with all its subkeys; DeleteSubKeyTree throws if no subkey of
                // that name exists.
                root.DeleteSubKeyTree(name);
            }
        }
    }
}
