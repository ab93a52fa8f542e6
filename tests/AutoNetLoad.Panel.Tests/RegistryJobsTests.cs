/*
 * Tests that the panel finds installed AutoCAD products and reads and writes the load entries
 * under a product's Applications key. Each test builds throwaway products with TestCad, which
 * writes a product key and a temporary install folder, and disposes them to delete both. The
 * assertions filter down to the test's own keys because real installs on the machine are also
 * visible. Tests that set CurVer write to the real current-user AutoCAD root, so they clear those
 * values in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using AutoNetLoadPanel;
using Microsoft.Win32;
using Xunit;

namespace AutoNetLoad.Panel.Tests
{
    /// <summary>
    /// A CAD product of the test's own under one hive, with a folder holding acad.exe and Tool.dll.
    /// Mono's registry returns subkey names in lower case, so names are compared ignoring case.
    /// </summary>
    internal sealed class TestCad : IDisposable
    {
        /// <summary>
        /// Key is the product path relative to the hive, Folder is its AcadLocation, and Dll is an
        /// empty file there for Save to accept.
        /// </summary>
        internal readonly string Key, Folder, Dll;
        private readonly RegistryKey hive;

        /// <summary>
        /// With language null, a random GUID product segment keeps keys from clashing with real
        /// installs. Passing the same language to two instances makes them share one product key in
        /// different hives.
        /// </summary>
        internal TestCad(string release = "R24.3", string productName = null, bool acad = true, RegistryKey hive = null, string language = null)
        {
            this.hive = hive ?? Registry.CurrentUser;
            Key = LegacyRegistration.CadRoot + "\\" + release + "\\" + (language ?? "ACAD-" + Guid.NewGuid().ToString("N"));
            Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            Dll = Path.Combine(Folder, "Tool.dll");
            File.WriteAllBytes(Dll, new byte[0]);
            // Passing acad false leaves the folder without acad.exe, which the tests expect to
            // make the product count as uninstalled.
            if (acad) File.WriteAllBytes(Path.Combine(Folder, "acad.exe"), new byte[0]);
            using (var key = this.hive.CreateSubKey(Key))
            {
                key.SetValue("AcadLocation", Folder);
                if (productName != null) key.SetValue("ProductName", productName);
            }
        }

        public void Dispose()
        {
            // Only the product subkey is removed, and the false argument keeps a missing key from
            // throwing. The release key above it stays.
            hive.DeleteSubKeyTree(Key, false);
            Directory.Delete(Folder, true);
        }
    }

    // One class, so the tests that set or clear CurVer never run beside another.
    public class RegistryJobsTests
    {
        /// <summary>
        /// xUnit makes a new class instance per test, so each test gets its own backend.
        /// </summary>
        private readonly LegacyRegistration backend = new LegacyRegistration();

        [Fact]
        public void DetectListsInstalledSupportedReleasesNewestFirst()
        {
            var language = "ACAD-" + Guid.NewGuid().ToString("N");
            using (var old = new TestCad("R20.1"))
            using (var labelled = new TestCad("R25.1", "AutoCAD 2026 (x64)"))
            using (var unsupported = new TestCad("R19.1"))
            using (var uninstalled = new TestCad("R24.2", acad: false))
            using (var machine = new TestCad("R24.3", "machine", hive: Registry.LocalMachine, language: language))
            using (var user = new TestCad("R24.3", "user", language: language))
            {
                // machine.Key equals user.Key, so listing it covers both hives.
                var keys = new[] { old, labelled, unsupported, uninstalled, machine }.Select(cad => cad.Key).ToList();
                var found = CadProducts.Detect().Where(item => keys.Contains(item.ProductKey, StringComparer.OrdinalIgnoreCase)).ToList();
                // Newest release first, R25.1, R24.3, R20.1. R19.1 is unsupported, R24.2 has no
                // acad.exe, and the key shared by both hives appears once, taken from
                // LocalMachine.
                Assert.Equal(new[] { labelled.Key, machine.Key, old.Key }, found.Select(item => item.ProductKey), StringComparer.OrdinalIgnoreCase);
                // The expected label drops the " (x64)" suffix of ProductName.
                Assert.Equal("AutoCAD 2026", found[0].Label);
                Assert.Equal("machine", found[1].Name);
                Assert.Equal(machine.Folder, found[1].Directory);
                // With no ProductName, the name is built from the release's year (R20.1 as 2016)
                // and the product segment.
                Assert.Equal("AutoCAD 2016 · " + old.Key.Split('\\').Last(), found[2].Name, StringComparer.OrdinalIgnoreCase);
            }
        }

        [Fact]
        public void CurrentProductKeyNamesTheCadLastRun()
        {
            using (var cad = new TestCad())
            using (var root = Registry.CurrentUser.CreateSubKey(LegacyRegistration.CadRoot))
            {
                // Index 3 is the release and index 4 the product, given a three-segment CadRoot.
                var parts = cad.Key.Split('\\');
                root.SetValue("CurVer", parts[3]);
                using (var release = root.CreateSubKey(parts[3]))
                    try
                    {
                        release.SetValue("CurVer", parts[4]);
                        var current = backend.CurrentProductKey();
                        Assert.Equal(cad.Key, current, StringComparer.OrdinalIgnoreCase);
                        Assert.Contains(CadProducts.Detect(), item => string.Equals(item.ProductKey, current, StringComparison.OrdinalIgnoreCase));
                    }
                    finally
                    {
                        // Both CurVer values are cleared, whether or not the asserts passed, so
                        // the next call below has nothing to follow.
                        release.DeleteValue("CurVer", false);
                        root.DeleteValue("CurVer", false);
                    }
                // With CurVer gone, CurrentProductKey is expected to throw rather than return
                // null.
                var error = Assert.Throws<InvalidOperationException>(() => backend.CurrentProductKey());
                Assert.Equal("未找到当前 AutoCAD，请先打开一次要使用的 CAD，再点击刷新。", error.Message);
            }
        }

        [Fact]
        public void ReadEntriesListsOnlyManagedEntriesByName()
        {
            using (var cad = new TestCad())
            {
                // The entries are saved out of order to show that ReadEntries sorts them by name.
                backend.Save(cad.Key, "Zeta", "", cad.Dll, false);
                backend.Save(cad.Key, "Alpha", "", cad.Dll, false);
                // Beta has only LOADER, without the MANAGED value Save writes, and is expected to
                // be left out.
                using (var native = Registry.CurrentUser.CreateSubKey(cad.Key + "\\Applications\\Beta"))
                    native.SetValue("LOADER", "Beta.arx");
                Assert.Equal(new[] { "Alpha", "Zeta" }, backend.ReadEntries(cad.Key).Select(entry => entry.Name), StringComparer.OrdinalIgnoreCase);
            }
        }

        [Fact]
        public void RequireProductRefusesOtherKeysAndUninstalledCad()
        {
            using (var cad = new TestCad())
            {
                // A path below a product key is not accepted as a product.
                var nested = Assert.Throws<InvalidOperationException>(() => CadProducts.RequireProduct(cad.Key + "\\Applications"));
                Assert.Equal("请选择要操作的 CAD 版本。", nested.Message);
                CadProducts.RequireProduct(cad.Key);
                // Once acad.exe is gone, the same key that passed just above is refused.
                File.Delete(Path.Combine(cad.Folder, "acad.exe"));
                var gone = Assert.Throws<InvalidOperationException>(() => CadProducts.RequireProduct(cad.Key));
                Assert.Equal("所选 CAD 已不可用，请刷新后重新选择。", gone.Message);
            }
        }

        [Fact]
        public void SaveAddsManagedEntry()
        {
            using (var cad = new TestCad())
            {
                Assert.False(backend.Exists(cad.Key, "Tool"));
                // The name is expected to be trimmed to "Tool" and the quotes stripped from the
                // loader path.
                backend.Save(cad.Key, " Tool ", "工具", "\"" + cad.Dll + "\"", false);
                using (var key = Registry.CurrentUser.OpenSubKey(cad.Key + "\\Applications\\Tool"))
                {
                    Assert.Equal("工具", key.GetValue("DESCRIPTION"));
                    // LOADCTRLS and MANAGED are expected as integers, not strings.
                    Assert.Equal(2, key.GetValue("LOADCTRLS"));
                    Assert.Equal(cad.Dll, key.GetValue("LOADER"));
                    Assert.Equal(1, key.GetValue("MANAGED"));
                }
            }
        }

        [Fact]
        public void SaveRefusesBadInputAndClashingNames()
        {
            using (var cad = new TestCad())
            {
                // An empty name and names holding either slash are refused.
                foreach (var name in new[] { "", "a/b", "a\\b" })
                    Assert.Throws<InvalidOperationException>(() => backend.Save(cad.Key, name, "", cad.Dll, false));
                // A non-DLL file and a missing file are both refused as loaders.
                foreach (var path in new[] { Path.Combine(cad.Folder, "acad.exe"), Path.Combine(cad.Folder, "Missing.dll") })
                    Assert.Throws<InvalidOperationException>(() => backend.Save(cad.Key, "Tool", "", path, false));
                backend.Save(cad.Key, "Tool", "", cad.Dll, false);
                // Names clash regardless of case.
                var same = Assert.Throws<InvalidOperationException>(() => backend.Save(cad.Key, "TOOL", "", cad.Dll, false));
                Assert.Equal("此名称已有加载记录，请选中该记录后更新。", same.Message);
                using (var native = Registry.CurrentUser.CreateSubKey(cad.Key + "\\Applications\\Native"))
                    native.SetValue("LOADER", "Native.arx");
                // Even with overwrite true, an entry Save did not create is not replaced.
                var other = Assert.Throws<InvalidOperationException>(() => backend.Save(cad.Key, "Native", "", cad.Dll, true));
                Assert.Equal("此名称已有其他类型的加载记录，请使用不同的应用程序名。", other.Message);
            }
        }

        [Fact]
        public void SaveWithOverwriteUpdatesEntry()
        {
            using (var cad = new TestCad())
            {
                backend.Save(cad.Key, "Tool", "old", cad.Dll, false);
                var newer = Path.Combine(Directory.CreateDirectory(Path.Combine(cad.Folder, "new")).FullName, "Tool.dll");
                File.WriteAllBytes(newer, new byte[0]);
                Assert.True(backend.Exists(cad.Key, "Tool"));
                // Overwrite replaces the loader and description in place.
                backend.Save(cad.Key, "Tool", "new", newer, true);
                // Single shows the update left one entry rather than adding a second.
                var entry = Assert.Single(backend.ReadEntries(cad.Key));
                Assert.Equal(newer, entry.Loader);
                Assert.Equal("new", entry.Description);
            }
        }

        [Fact]
        public void RemoveDeletesEntryAndNeedsApplicationsKey()
        {
            using (var cad = new TestCad())
            {
                // A fresh product has no Applications key, so Remove is expected to throw
                // IOException.
                Assert.Throws<IOException>(() => backend.Remove(cad.Key, "Tool"));
                backend.Save(cad.Key, "Tool", "", cad.Dll, false);
                backend.Remove(cad.Key, "Tool");
                Assert.Empty(backend.ReadEntries(cad.Key));
            }
        }
    }
}
