/*
 * Shows the uninstall dialog and performs removal for the folder the uninstaller itself runs from.
 * Main normalizes that folder and either runs the dialog or, when started with --remove-files,
 * only removes owned files and exits. Remove deletes files first, retrying through an elevated
 * copy of itself on access denial, then optionally clears the roaming data folder, and finally
 * removes shortcuts and the registry key when the registration points at this folder.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

internal class Uninstall : Form {
    private readonly string target;
    private readonly CheckBox removeData = new CheckBox();
    /// <summary>
    /// Fixed-size dialog in which only the uninstall button starts removal; Cancel and Escape close
    /// it without changes.
    /// </summary>
    private Uninstall(string directory) {
        target = directory;
        Text = "Desinstalar TokFlow";
        ClientSize = new Size(470, 205);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 10f);
        Label text = new Label { Text = "Os arquivos do aplicativo serão removidos da pasta de instalação. Escolha se deseja apagar também seus dados locais." };
        text.SetBounds(20, 20, 430, 54);
        Controls.Add(text);
        removeData.Text = "Apagar configurações, sons, vídeos e históricos";
        removeData.SetBounds(20, 82, 430, 33);
        Controls.Add(removeData);
        Button remove = new Button { Text = "Desinstalar" };
        remove.SetBounds(324, 149, 126, 35);
        remove.Click += delegate { Remove(); };
        Controls.Add(remove);
        Button cancel = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel };
        cancel.SetBounds(204, 149, 108, 35);
        cancel.Click += delegate { Close(); };
        Controls.Add(cancel);
        CancelButton = cancel;
    }
    private void Remove() {
        // Deleting data needs an explicit Yes, with No as the default button; declining returns
        // with nothing changed.
        if (removeData.Checked && MessageBox.Show(this, "Apagar os dados locais do TokFlow deste usuário, incluindo comandos, configurações, sons, vídeos e históricos?", "Confirmar exclusão de dados", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        try {
            // Data removal requires every running copy closed, not just the one in this folder.
            if (removeData.Checked) InstallPaths.EnsureNoTokFlow();
            try { RemoveFiles(target); } catch (Exception error) {
                if (!InstallPaths.AccessDenied(error)) throw;
                // The elevated child is this same uninstaller with --remove-files, repeating
                // RemoveFiles for its own folder; a nonzero exit surfaces here as an error.
                InstallPaths.Elevated(Application.ExecutablePath, "--remove-files");
            }
            if (removeData.Checked) RemoveDataDirectory(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            // Runs only after file and data removal succeed, so a failure keeps the uninstall
            // entry available for another attempt.
            RemoveRegistration(target);
            MessageBox.Show(this, removeData.Checked ? "TokFlow desinstalado. Os dados locais foram apagados." : "TokFlow desinstalado. Os dados locais foram preservados.", "TokFlow");
            Close();
        } catch (Exception error) { MessageBox.Show(this, "Não foi possível concluir: " + error.Message, "TokFlow"); }
    }
    internal static void RemoveDataDirectory(string roamingDirectory) {
        string root = Path.GetFullPath(roamingDirectory).TrimEnd('\\');
        string data = Path.GetFullPath(Path.Combine(root, "TokFlow"));
        // Confirms the resolved data folder sits directly under the roaming folder before deleting
        // the whole tree.
        if (!InstallPaths.Same(Path.GetDirectoryName(data), root)) throw new IOException("A pasta de dados do TokFlow é inválida.");
        InstallPaths.RemoveTree(data);
    }
    /// <summary>
    /// The running uninstaller is passed as the kept file so it is not deleted while in use; a
    /// folder holding only the uninstaller counts as already emptied.
    /// </summary>
    private static void RemoveFiles(string target) {
        InstallPaths.EnsureClosed(target);
        string[] files = InstallPaths.OwnedFiles(target);
        // A per-user legacy installation is recognized without a manifest, by the two files
        // that Recognized requires, so those are the files it owns.
        if (files == null && InstallPaths.Same(target, InstallPaths.Legacy)) files = new[] { "TokFlow.exe", "Desinstalar-TokFlow.exe" };
        if (files == null) {
            if (InstallPaths.IsUninstallStub(target)) return;
            throw new IOException("A lista de arquivos da instalação não foi encontrada.");
        }
        InstallPaths.RemoveOwned(target, files, Application.ExecutablePath);
    }
    private static void RemoveRegistration(string target) {
        // Acts only when the registered location is this folder, so removing another copy leaves
        // the registered installation's shortcuts and key intact.
        if (!InstallPaths.Same(InstallPaths.Registered(), target)) return;
        string desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "TokFlow.lnk");
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "TokFlow");
        foreach (string link in new[] { desktop, Path.Combine(folder, "TokFlow.lnk"), Path.Combine(folder, "Desinstalar TokFlow.lnk") }) {
            if (File.Exists(link)) File.Delete(link);
        }
        // The Start menu folder goes only once both shortcuts are gone and nothing else remains.
        InstallPaths.RemoveIfEmpty(folder);
        Registry.CurrentUser.DeleteSubKeyTree(InstallPaths.RegistryPath, false);
    }
    [STAThread]
    private static int Main(string[] args) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try {
            // BaseDirectory ends with a separator, which Normalize strips so comparisons with
            // registry and legacy paths match.
            string target = InstallPaths.Normalize(AppDomain.CurrentDomain.BaseDirectory);
            bool silent = Array.IndexOf(args, "--remove-files") >= 0;
            if (silent) {
                RemoveFiles(target);
                return 0;
            }
            // Interactive mode requires a recognized installation, or a registered folder already
            // reduced to just the uninstaller.
            if (!InstallPaths.Recognized(target) && (!InstallPaths.Same(InstallPaths.Registered(), target) || !InstallPaths.IsUninstallStub(target))) throw new IOException("Execute o desinstalador na pasta instalada do TokFlow.");
            Application.Run(new Uninstall(target));
            return 0;
        } catch (Exception error) {
            MessageBox.Show(error.Message, "TokFlow");
            // A nonzero exit is what Elevated reports to the launching process as a failed
            // operation.
            return 1;
        }
    }
}
