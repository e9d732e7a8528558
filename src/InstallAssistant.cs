using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

internal class InstallAssistant : Form {
    readonly ComboBox browsers = new ComboBox();
    readonly TextBox folder = new TextBox();
    readonly Label status = new Label();
    readonly string destination = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SuixinLesson", "Extension");

    public InstallAssistant() {
        Text = "随心听课 · 安装助手";
        ClientSize = new Size(690, 580);
        Font = new Font("Microsoft YaHei UI", 10f);
        BackColor = Color.FromArgb(244, 249, 246);
        MaximizeBox = false;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        Label title = new Label { Text = "随心听课", Left = 26, Top = 20, Width = 620, Height = 42, Font = new Font("Microsoft YaHei UI", 24f, FontStyle.Bold), ForeColor = Color.FromArgb(23, 107, 73) };
        Label note = new Label { Text = "选好浏览器，点一下准备，然后照着下面 3 步完成。", Left = 28, Top = 73, Width = 630, Height = 28 };
        browsers.SetBounds(28, 114, 180, 32);
        browsers.DropDownStyle = ComboBoxStyle.DropDownList;
        browsers.Items.AddRange(new object[] { "Tabbit", "Microsoft Edge", "Google Chrome" });
        browsers.SelectedIndex = 0;
        Button go = new Button { Text = "准备文件并打开安装页", Left = 220, Top = 111, Width = 260, Height = 38 };
        go.Click += delegate { Prepare(); };
        folder.SetBounds(28, 164, 620, 30);
        folder.ReadOnly = true;
        folder.Text = destination;
        Button copy = new Button { Text = "复制路径", Left = 495, Top = 111, Width = 153, Height = 38 };
        copy.Click += delegate {
            try { Clipboard.SetText(destination); status.Text = "路径已复制，在文件夹选择窗口中按 Ctrl + V。"; }
            catch (Exception ex) { status.Text = ex.Message; }
        };
        Label steps = new Label();
        steps.Left = 28; steps.Top = 222; steps.Width = 625; steps.Height = 180;
        steps.Text = "① 右上角：打开「开发者模式」\n\n② 左上角：点「加载未打包的扩展程序」\n    有些浏览器叫「加载已解压的扩展程序」\n\n③ 弹出窗口：在底部「文件夹」框按 Ctrl + V\n    然后点「选择文件夹」";
        status.SetBounds(28, 416, 620, 60);
        status.ForeColor = Color.FromArgb(23, 107, 73);
        status.Text = "首次安装从上方按钮开始。不需要管理员权限。";
        Label help = new Label();
        help.Left = 28; help.Top = 488; help.Width = 620; help.Height = 66;
        help.Font = new Font("Microsoft YaHei UI", 9f);
        help.Text = "安装完成后：刷新学习通课程页，手动播放视频。\n已安装旧版？请先在原扩展卡片点「重新加载」；不要同时加载两份。\n助手只准备文件，最后的加载操作需要在浏览器中完成。";
        Controls.AddRange(new Control[] { title, note, browsers, go, copy, folder, steps, status, help });
    }

    string FindBrowser() {
        string exe = browsers.SelectedIndex == 0 ? "tabbit.exe" : browsers.SelectedIndex == 1 ? "msedge.exe" : "chrome.exe";
        foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe))) {
            try {
                string path = process.MainModule.FileName;
                if (File.Exists(path)) return path;
            }
            catch { }
        }

        RegistryKey[] roots = { Registry.CurrentUser, Registry.LocalMachine };
        foreach (RegistryKey root in roots) {
            using (RegistryKey key = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\" + exe)) {
                if (key != null) {
                    object value = key.GetValue(null);
                    string path = value as string;
                    if (path != null && File.Exists(path.Trim('"'))) return path.Trim('"');
                }
            }
        }

        string relative = browsers.SelectedIndex == 0 ? @"Tabbit\Application\tabbit.exe" : browsers.SelectedIndex == 1 ? @"Microsoft\Edge\Application\msedge.exe" : @"Google\Chrome\Application\chrome.exe";
        string[] roots2 = { Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) };
        foreach (string root in roots2) {
            string path = Path.Combine(root, relative);
            if (File.Exists(path)) return path;
        }

        using (OpenFileDialog dialog = new OpenFileDialog()) {
            dialog.Title = "请选择用于听课的浏览器程序";
            dialog.Filter = "浏览器程序 (*.exe)|*.exe";
            dialog.FileName = exe;
            return dialog.ShowDialog() == DialogResult.OK ? dialog.FileName : null;
        }
    }

    void Prepare() {
        try {
            string browser = FindBrowser();
            if (browser == null) { status.Text = "尚未选择浏览器。你也可以手动打开扩展管理页。"; return; }
            Directory.CreateDirectory(destination);
            Assembly assembly = Assembly.GetExecutingAssembly();
            int fileCount = 0;
            foreach (string resource in assembly.GetManifestResourceNames()) {
                if (!resource.StartsWith("payload/")) continue;
                string relative = resource.Substring(8);
                if (relative.Contains("..") || Path.IsPathRooted(relative)) throw new IOException("安装包路径无效");
                string target = Path.Combine(destination, relative.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                using (Stream input = assembly.GetManifestResourceStream(resource))
                using (Stream output = File.Create(target)) input.CopyTo(output);
                fileCount++;
            }
            if (fileCount == 0 || !File.Exists(Path.Combine(destination, "manifest.json"))) throw new IOException("插件文件不完整");

            Clipboard.SetText(destination);
            string page = browsers.SelectedIndex == 1 ? "edge://extensions" : "chrome://extensions";
            ProcessStartInfo info = new ProcessStartInfo(browser, page);
            info.UseShellExecute = true;
            Process.Start(info);
            status.Text = "文件已准备，路径已复制，安装页已打开。\n现在按上面的 ① ② ③ 完成加载；需要路径时可再点「复制路径」。";
        }
        catch (Exception ex) { status.Text = "准备未完成：" + ex.Message; }
    }

    [STAThread]
    static void Main() {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new InstallAssistant());
    }
}
