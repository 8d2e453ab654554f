/*
 * Locates, validates and removes an installation folder and its per-user uninstall registration.
 * Normalize and CheckPath gate candidate folders. Recognized decides whether a folder holds an
 * installation: both executables plus a versioned manifest, or the two executables alone at the
 * per-user legacy path. Initial combines the registry value with those checks to pick a starting
 * folder. Removal reads the manifest's relative file list through OwnedFiles, deletes the entries
 * through RemoveOwned, then prunes emptied directories deepest first, while the process checks and
 * elevated relaunch let callers stop before touching files in use or retry with administrator
 * rights.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;

internal static class InstallPaths {
    public static readonly string Default = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "TokFlow");
    /// <summary>
    /// Per-user location that Recognized accepts without a manifest, as long as both executables
    /// are present.
    /// </summary>
    public static readonly string Legacy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "TokFlow");
    /// <summary>
    /// Uninstall key under the current user; its InstallLocation value is what Registered reads.
    /// </summary>
    public const string RegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TokFlow";
    public const string Manifest = "TokFlow.installation";
    /// <summary>
    /// Must equal the manifest's first line exactly; every following line is a path, relative to
    /// the installation folder, of a file the installation owns.
    /// </summary>
    public const string ManifestVersion = "TokFlow installation 1";
    public static bool Same(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// Returns the argument after the first occurrence of name, or null when name is absent or is
    /// the last argument; for example, { "--dir", "C:\\X" } with "--dir" gives "C:\\X".
    /// </summary>
    public static string Value(string[] args, string name) {
        int index = Array.IndexOf(args, name);
        return index < 0 || index + 1 >= args.Length ? null : args[index + 1];
    }
    /// <summary>
    /// Accepts only drive-rooted paths, so relative and UNC paths throw. Forward slashes become
    /// backslashes, and the full path loses trailing separators, so "c:/Apps/T/" becomes
    /// "c:\Apps\T". A bare drive root (reduced to "C:", length 2), the Windows folder or anything
    /// below it, and the roaming data folder or its subfolders are all refused with an IOException.
    /// </summary>
    public static string Normalize(string value) {
        string target = (value ?? "").Trim().Replace('/', '\\');
        if (target.Length < 3 || target[1] != ':' || target[2] != '\\' || target.IndexOf('"') >= 0) throw new IOException("Escolha uma pasta completa em um disco local.");
        string full = Path.GetFullPath(target).TrimEnd('\\');
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\');
        string localData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TokFlow");
        if (full.Length <= 2 || Same(full, windows) || full.StartsWith(windows + "\\", StringComparison.OrdinalIgnoreCase)) throw new IOException("Escolha uma pasta exclusiva para o TokFlow fora da pasta do Windows.");
        if (Same(full, localData) || full.StartsWith(localData + "\\", StringComparison.OrdinalIgnoreCase)) throw new IOException("Escolha uma pasta de instalação separada dos dados do TokFlow.");
        return full;
    }
    /// <summary>
    /// Walks from the path up through each ancestor to the drive root, where GetDirectoryName
    /// returns null. It throws if any existing component is a reparse point such as a symbolic link
    /// or junction; missing components are skipped, so a not-yet-created target passes when its
    /// existing ancestors are plain folders.
    /// </summary>
    public static void CheckPath(string full) {
        for (string path = full; !string.IsNullOrEmpty(path); path = Path.GetDirectoryName(path)) {
            FileAttributes attributes;
            try { attributes = File.GetAttributes(path); }
            catch (FileNotFoundException) { continue; }
            catch (DirectoryNotFoundException) { continue; }
            if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("A pasta contém um atalho ou junção de disco. Escolha um caminho direto.");
        }
    }
    /// <summary>
    /// Resolves relative against root and requires the result to lie strictly below root, so
    /// entries like "..\x", or an absolute path elsewhere, throw; root must have no trailing
    /// separator, as Normalize produces.
    /// </summary>
    public static string Inside(string root, string relative) {
        string full = Path.GetFullPath(Path.Combine(root, relative));
        if (!full.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase)) throw new IOException("Caminho de arquivo inválido.");
        return full;
    }
    /// <summary>
    /// Both executables must exist. The legacy folder is then accepted as it is, while any other
    /// folder also needs a manifest whose first line matches ManifestVersion.
    /// </summary>
    public static bool Recognized(string target) {
        CheckPath(target);
        if (!File.Exists(Path.Combine(target, "TokFlow.exe")) || !File.Exists(Path.Combine(target, "Desinstalar-TokFlow.exe"))) return false;
        if (Same(target, Legacy)) return true;
        string manifest = Path.Combine(target, Manifest);
        if (!File.Exists(manifest)) return false;
        CheckPath(manifest);
        using (StreamReader reader = new StreamReader(manifest)) return reader.ReadLine() == ManifestVersion;
    }
    /// <summary>
    /// Yields null when the key is missing or the value is not a string.
    /// </summary>
    public static string Registered() {
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath)) {
            return key == null ? null : key.GetValue("InstallLocation") as string;
        }
    }
    /// <summary>
    /// Prefers the registered location when it normalizes and is recognized, then the legacy
    /// folder, and otherwise the Program Files default; IO or permission errors during these checks
    /// fall back to the default instead of propagating.
    /// </summary>
    public static string Initial() {
        try {
            string registered = Registered();
            if (!string.IsNullOrEmpty(registered)) {
                registered = Normalize(registered);
                if (Recognized(registered)) return registered;
            }
            if (Recognized(Legacy)) return Legacy;
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        }
        return Default;
    }
    /// <summary>
    /// For an update only a recognized installation passes. For a fresh install the target may be
    /// recognized, missing, empty, or hold only the uninstaller; a file at that path, or any other
    /// content, throws.
    /// </summary>
    public static void ValidateTarget(string target, bool update) {
        CheckPath(target);
        if (Recognized(target)) return;
        if (update) throw new IOException("Instalação do TokFlow não encontrada na pasta informada.");
        if (File.Exists(target)) throw new IOException("O destino deve ser uma pasta.");
        if (IsUninstallStub(target)) return;
        if (Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any()) throw new IOException("Escolha uma pasta vazia ou crie uma pasta exclusiva para o TokFlow.");
    }
    /// <summary>
    /// True only when the folder has exactly one entry and it is the uninstaller; a successful
    /// second MoveNext proves there is more.
    /// </summary>
    public static bool IsUninstallStub(string target) {
        if (!Directory.Exists(target)) return false;
        using (IEnumerator<string> entries = Directory.EnumerateFileSystemEntries(target).GetEnumerator()) {
            return entries.MoveNext() && Same(entries.Current, Path.Combine(target, "Desinstalar-TokFlow.exe")) && !entries.MoveNext();
        }
    }
    /// <summary>
    /// Fails if any process with this executable name runs, wherever it was started from; only the
    /// count matters, so the Process objects are disposed before the check.
    /// </summary>
    public static void EnsureNoTokFlow() {
        Process[] processes = Process.GetProcessesByName("TokFlow");
        foreach (Process process in processes) { process.Dispose(); }
        if (processes.Length > 0) throw new IOException("Saia de todas as janelas do TokFlow pelo ícone perto do relógio e tente novamente.");
    }
    /// <summary>
    /// Only a process whose main module is this target's executable blocks; processes whose path
    /// cannot be read are skipped rather than treated as blocking.
    /// </summary>
    public static void EnsureClosed(string target) {
        foreach (Process process in Process.GetProcessesByName("TokFlow")) {
            using (process) {
                string path;
                try { path = process.MainModule.FileName; }
                catch (Win32Exception) { continue; }
                catch (InvalidOperationException) { continue; }
                if (Same(path, Path.Combine(target, "TokFlow.exe"))) throw new IOException("Encerre o TokFlow pelo ícone perto do relógio e tente novamente.");
            }
        }
    }
    /// <summary>
    /// Treats UnauthorizedAccessException, or an IOException carrying the access-denied HRESULT, as
    /// a permissions failure that callers can retry elevated.
    /// </summary>
    public static bool AccessDenied(Exception error) { return error is UnauthorizedAccessException || error is IOException && error.HResult == unchecked((int)0x80070005); }
    /// <summary>
    /// Starts exe through the shell with the runas verb and waits for it, turning a missing process
    /// or a nonzero exit code into an IOException.
    /// </summary>
    public static void Elevated(string exe, string arguments) {
        ProcessStartInfo info = new ProcessStartInfo(exe, arguments) { UseShellExecute = true, Verb = "runas", WorkingDirectory = Path.GetTempPath() };
        try {
            using (Process process = Process.Start(info)) {
                if (process == null) throw new IOException("Não foi possível solicitar permissão do Windows.");
                process.WaitForExit();
                if (process.ExitCode != 0) throw new IOException("A operação não foi concluída. Consulte a mensagem do instalador.");
            }
        } catch (Win32Exception error) {
            // Native error 1223 becomes a cancelled-permission message; other launch errors
            // propagate unchanged.
            if (error.NativeErrorCode == 1223) throw new IOException("A permissão do Windows foi cancelada.");
            throw;
        }
    }
    /// <summary>
    /// Builds a .lnk through the WScript.Shell COM object using late binding; the icon always comes
    /// from the first icon of the main executable in target, whatever executable the shortcut
    /// points to.
    /// </summary>
    public static void Shortcut(string filename, string executable, string target) {
        Type shell = Type.GetTypeFromProgID("WScript.Shell");
        object instance = Activator.CreateInstance(shell);
        object shortcut = shell.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, instance, new object[] { filename });
        Type shortcutType = shortcut.GetType();
        shortcutType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, shortcut, new object[] { executable });
        shortcutType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, shortcut, new object[] { target });
        shortcutType.InvokeMember("IconLocation", BindingFlags.SetProperty, null, shortcut, new object[] { Path.Combine(target, "TokFlow.exe") + ",0" });
        shortcutType.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
    }
    /// <summary>
    /// Returns null when the manifest is absent; otherwise it requires the version line plus at
    /// least one entry and returns the remaining lines, so a three-line manifest yields two
    /// relative paths.
    /// </summary>
    public static string[] OwnedFiles(string target) {
        string manifest = Path.Combine(target, Manifest);
        CheckPath(manifest);
        if (!File.Exists(manifest)) return null;
        string[] lines = File.ReadAllLines(manifest);
        if (lines.Length < 2 || lines[0] != ManifestVersion) throw new IOException("A lista de arquivos da instalação é inválida.");
        string[] result = new string[lines.Length - 1];
        Array.Copy(lines, 1, result, 0, result.Length);
        return result;
    }
    /// <summary>
    /// Deletes each listed file inside root except keep, compared by full path, and collects every
    /// directory between a file and root. Those directories are then removed deepest first, each
    /// only if empty, and root last, so folders holding unlisted content survive.
    /// </summary>
    public static void RemoveOwned(string root, IEnumerable<string> entries, string keep) {
        HashSet<string> directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string entry in entries) {
            string path = Inside(root, entry);
            if (Same(path, keep)) continue;
            CheckPath(path);
            if (File.Exists(path)) File.Delete(path);
            string parent = Path.GetDirectoryName(path);
            // Inside guarantees root is an ancestor of path, so walking up always reaches root and
            // stops.
            while (!Same(parent, root)) { directories.Add(parent); parent = Path.GetDirectoryName(parent); }
        }
        List<string> sorted = new List<string>(directories);
        // Descending length puts root\a\b before root\a, so children are emptied before their
        // parents are checked.
        sorted.Sort(delegate (string left, string right) { return right.Length.CompareTo(left.Length); });
        foreach (string directory in sorted) RemoveIfEmpty(directory);
        RemoveIfEmpty(root);
    }
    /// <summary>
    /// Deletes a directory only when it exists, has no reparse-point ancestor and has no entries;
    /// the non-recursive delete would also refuse a non-empty folder.
    /// </summary>
    public static void RemoveIfEmpty(string directory) {
        if (!Directory.Exists(directory)) return;
        CheckPath(directory);
        if (Directory.EnumerateFileSystemEntries(directory).Any()) return;
        Directory.Delete(directory, false);
    }
    /// <summary>
    /// Recursively deletes a tree after checking its ancestors; linked directories inside it are
    /// removed as links without descending, so their targets outside the tree are untouched.
    /// </summary>
    public static void RemoveTree(string directory) {
        CheckPath(directory);
        if (!Directory.Exists(directory)) return;
        foreach (string entry in Directory.EnumerateFileSystemEntries(directory)) {
            FileAttributes attributes = File.GetAttributes(entry);
            if ((attributes & FileAttributes.Directory) != 0) {
                if ((attributes & FileAttributes.ReparsePoint) != 0) Directory.Delete(entry, false);
                else RemoveTree(entry);
            } else File.Delete(entry);
        }
        Directory.Delete(directory, false);
    }
}
