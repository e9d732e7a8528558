using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class InstallAssistantTests {
    static readonly Type Window = Type.GetType("InstallAssistant, InstallAssistant", true);
    static readonly string Destination = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SuixinLesson", "Extension");

    // Runs the body on an STA thread, as the program's Main runs, and hands back what it threw.
    static void OnUiThread(Action body) {
        Exception error = null;
        Thread thread = new Thread(() => { try { body(); } catch (Exception ex) { error = ex; } });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    static T Find<T>(Form form, Func<T, bool> match) where T : Control {
        return form.Controls.OfType<T>().Single(match);
    }

    static void Click(Form form, string text) {
        Find<Button>(form, b => b.Text == text).PerformClick();
    }

    // The labels stand in Controls as title, note, steps, status, help.
    static Label Status(Form form) {
        return form.Controls.OfType<Label>().ElementAt(3);
    }

    [Fact]
    public void StartOpensTheWindowWithTabbitChosenAndTheExtensionFolder() {
        OnUiThread(() => {
            string title = null, folder = null;
            object[] browsers = null;
            object chosen = null;
            EventHandler idle = null;
            idle = delegate {
                Application.Idle -= idle;
                Form form = Application.OpenForms[0];
                title = form.Text;
                ComboBox list = Find<ComboBox>(form, c => true);
                browsers = list.Items.Cast<object>().ToArray();
                chosen = list.SelectedItem;
                folder = Find<TextBox>(form, t => true).Text;
                form.Close();
            };
            Application.Idle += idle;
            Window.GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
            Assert.Equal("随心听课 · 安装助手", title);
            Assert.Equal(new object[] { "Tabbit", "Microsoft Edge", "Google Chrome" }, browsers);
            Assert.Equal("Tabbit", chosen);
            Assert.Equal(Destination, folder);
        });
    }

    [Fact]
    public void CopyPathPutsTheFolderOnTheClipboard() {
        OnUiThread(() => {
            using (Form form = (Form)Activator.CreateInstance(Window)) {
                form.Show();
                Click(form, "复制路径");
                Assert.Equal(Destination, Clipboard.GetText());
                Assert.StartsWith("路径已复制", Status(form).Text);
            }
        });
    }

    [Theory]
    [InlineData("Microsoft Edge", "msedge.exe", "edge://extensions")]
    [InlineData("Tabbit", "tabbit.exe", "chrome://extensions")]
    public void PrepareCopiesThePayloadAndOpensTheExtensionsPage(string browser, string exe, string page) {
        string work = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        string script = Path.Combine(work, "browser"), arguments = Path.Combine(work, "arguments");
        File.WriteAllText(script, "#!/bin/sh\necho \"$@\" > '" + arguments + ".part' && mv '" + arguments + ".part' '" + arguments + "'\n");
        Process.Start("chmod", "+x " + script).WaitForExit();
        string appPath = @"Software\Microsoft\Windows\CurrentVersion\App Paths\" + exe;
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(appPath)) key.SetValue("", script);
        try {
            OnUiThread(() => {
                using (Form form = (Form)Activator.CreateInstance(Window)) {
                    form.Show();
                    Find<ComboBox>(form, c => true).SelectedItem = browser;
                    Click(form, "准备文件并打开安装页");
                    Assert.StartsWith("文件已准备", Status(form).Text);
                    Assert.Equal(Destination, Clipboard.GetText());
                }
            });
            using (Stream embedded = Window.Assembly.GetManifestResourceStream("payload/manifest.json"))
            using (StreamReader reader = new StreamReader(embedded))
                Assert.Equal(reader.ReadToEnd(), File.ReadAllText(Path.Combine(Destination, "manifest.json")));
            for (int i = 0; i < 100 && !File.Exists(arguments); i++) Thread.Sleep(100);
            Assert.Equal(page, File.ReadAllText(arguments).Trim());
        }
        finally {
            Registry.CurrentUser.DeleteSubKeyTree(appPath);
            Directory.Delete(work, true);
        }
    }
}
