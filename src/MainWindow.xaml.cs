/*
 * Drives a window that lists the .NET DLL auto-load records of one detected CAD installation and
 * lets the user add, update and remove them. RefreshEntries fills the CAD selector from
 * CadProducts.Detect and then calls LoadSelectedProduct, which reads records through the
 * LegacyRegistration backend into the Entries list. Picking a record copies it into the editor
 * fields. Save and Remove write through the backend and then refresh, setting the status text last
 * because loading overwrites it. The productKey field carries the chosen CAD into every backend
 * call, and the detecting flag stops the selector's change event from reloading while the list is
 * rebuilt.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace AutoNetLoadPanel
{
    internal partial class MainWindow : Window
    {
        private readonly LegacyRegistration backend = new LegacyRegistration();
        /// <summary>
        /// Registry key of the CAD now shown, or null when none is selected; RefreshEntries uses it
        /// as the preferred choice, so a refresh stays on the same CAD.
        /// </summary>
        private string productKey;
        /// <summary>
        /// True only while RefreshEntries reassigns the selector, so Cad_SelectionChanged skips its
        /// reload; RefreshEntries then loads once itself and passes selectName through.
        /// </summary>
        private bool detecting;

        internal MainWindow()
        {
            InitializeComponent();
            GlassWindow.Apply(this);
            Header.Content = GlassWindow.Header(this, "CAD助手 · DLL 自动加载");
            Loaded += (s, e) => RefreshEntries();
        }
        internal void RefreshEntries(string selectName = null)
        {
            try
            {
                // On first load productKey is null, so the CAD marked current in the user's
                // registry is preferred. If that record is missing, its InvalidOperationException
                // is ignored and the newest detected CAD is used instead; any other failure
                // reaches the outer catch.
                var preferred = productKey;
                if (preferred == null) try { preferred = backend.CurrentProductKey(); }
                    catch (InvalidOperationException) { }
                var products = CadProducts.Detect();
                detecting = true;
                try
                {
                    CadSelector.ItemsSource = products;
                    // Matching ignores case. With no match the first item wins, which is the
                    // newest release because Detect sorts that way; an empty list gives null,
                    // which LoadSelectedProduct reports as no CAD found.
                    CadSelector.SelectedItem = products.FirstOrDefault(
                        item => String.Equals(item.ProductKey, preferred, StringComparison.OrdinalIgnoreCase))
                        ?? products.FirstOrDefault();
                }
                finally { detecting = false; }
                LoadSelectedProduct(selectName);
            }
            catch (Exception exception)
            {
                // Any failure resets to a no-CAD state with both buttons disabled, so nothing is
                // saved against a stale key.
                productKey = null;
                Entries.ItemsSource = null;
                CountLabel.Text = "暂无加载记录";
                SaveButton.IsEnabled = false;
                RemoveButton.IsEnabled = false;
                Status.Text = exception.Message;
            }
        }
        private void Cad_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!detecting) LoadSelectedProduct();
        }
        private void LoadSelectedProduct(string selectName = null)
        {
            // Editor and Save are cleared first, so if reading fails below, Save stays disabled.
            ClearEditor();
            Entries.ItemsSource = null;
            SaveButton.IsEnabled = false;
            var selected = CadSelector.SelectedItem as InstalledCad;
            productKey = selected?.ProductKey;
            if (selected == null)
            {
                CountLabel.Text = "未检测到 AutoCAD 2016—2027";
                Status.Text = "请先安装 64 位 AutoCAD 2016—2027，再点击刷新。";
                return;
            }
            try
            {
                Entries.ItemsSource = backend.ReadEntries(productKey);
                CountLabel.Text = "共 " + Entries.Items.Count + " 项 · 选中后可编辑";
                // Reselects by exact, case-sensitive name; names come back as stored subkey names,
                // so a spelling that differs only in case leaves nothing selected.
                if (selectName != null) Entries.SelectedItem = Entries.Items.Cast<RegistrationEntry>().FirstOrDefault(x => x.Name == selectName);
                SaveButton.IsEnabled = true;
                Status.Text = "仅操作所选 CAD 的加载记录。";
            }
            catch (Exception exception) { CountLabel.Text = "读取失败"; Status.Text = exception.Message; }
        }
        private void ClearEditor()
        {
            Entries.SelectedItem = null;
            FilePath.Text = "";
            AppName.Text = "";
            Description.Text = "";
            RemoveButton.IsEnabled = false;
            SaveButton.Content = "添加加载";
        }
        private void Refresh_Click(object sender, RoutedEventArgs e) { RefreshEntries((Entries.SelectedItem as RegistrationEntry)?.Name); }
        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Title = "选择要自动加载的 DLL", Filter = ".NET 程序集 (*.dll)|*.dll", CheckFileExists = true };
            if (dialog.ShowDialog(this) != true) return;
            SelectFile(dialog.FileName);
        }
        internal void SelectFile(string path)
        {
            var current = Entries.SelectedItem as RegistrationEntry;
            // A new file with the same file name as the selected record's loader, ignoring case
            // and folder (C:\a\Tool.dll replaced by D:\b\tool.dll), keeps selection, name and
            // description and changes only the path.
            var replacing = current != null && String.Equals(Path.GetFileName(current.Loader), Path.GetFileName(path), StringComparison.OrdinalIgnoreCase);
            if (!replacing) Entries.SelectedItem = null;
            FilePath.Text = path;
            if (!replacing)
            {
                AppName.Text = Path.GetFileNameWithoutExtension(path);
                Description.Text = AppName.Text;
            }
            Status.Text = replacing ? "已选择新版 DLL，点击更新加载。" : "已选择 DLL，点击添加加载。";
        }
        private void Name_Changed(object sender, TextChangedEventArgs e)
        {
            // TextChanged can fire while the XAML is still loading, before these fields are set.
            if (Entries == null || SaveButton == null) return;
            var current = Entries.SelectedItem as RegistrationEntry;
            // Typing a different name drops the selection so the button reads as adding;
            // Save_Click itself decides add or update by asking the backend whether the name
            // exists.
            if (current != null && !String.Equals(AppName.Text.Trim(), current.Name, StringComparison.OrdinalIgnoreCase))
                Entries.SelectedItem = null;
        }
        private void Selection_Changed(object sender, SelectionChangedEventArgs e)
        {
            var selected = Entries.SelectedItem as RegistrationEntry;
            RemoveButton.IsEnabled = selected != null;
            SaveButton.Content = selected == null ? "添加加载" : "更新加载";
            if (selected == null) return;
            AppName.Text = selected.Name;
            Description.Text = selected.Description;
            FilePath.Text = selected.Loader;
        }
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var name = LegacyRegistration.ValidateName(AppName.Text);
                var loader = LegacyRegistration.ValidateLoader(FilePath.Text);
                // True for any subkey of that name, even one without MANAGED, which Save then
                // rejects.
                var overwrite = backend.Exists(productKey, name);
                if (overwrite && !GlassWindow.Confirm(this, "更新加载记录", "将更新“" + name + "”的加载路径和描述。\n\n" + loader, "更新")) return;
                backend.Save(productKey, name, Description.Text, loader, overwrite);
                // Refresh first, since loading rewrites the status text, then report the result.
                RefreshEntries(name);
                Status.Text = overwrite ? "已更新原加载记录，下次打开 CAD 生效。" : "已添加加载记录，下次打开 CAD 生效。";
            }
            catch (Exception exception) { Status.Text = "未能保存：" + exception.Message; }
        }
        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            var selected = Entries.SelectedItem as RegistrationEntry;
            if (selected == null) return;
            if (!GlassWindow.Confirm(this, "移除自动加载", "移除“" + selected.Name + "”的自动加载记录？\n\nDLL 文件和个人设置会保留。", "移除")) return;
            try
            {
                backend.Remove(productKey, selected.Name);
                ClearEditor();
                RefreshEntries();
                Status.Text = "已移除自动加载记录，DLL 文件和个人设置已保留。";
            }
            catch (Exception exception) { Status.Text = "未能移除：" + exception.Message; }
        }
    }
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            var application = new Application();
            application.Run(new MainWindow());
        }
    }
}
