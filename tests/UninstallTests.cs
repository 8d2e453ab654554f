/*
 * Tests the uninstaller's path checks, manifest reading and file removal with xUnit. NewFolder and
 * Lay build throwaway trees under the temp folder. RemoveFilesIn copies the published uninstaller,
 * named by TOKFLOW_UNINSTALLER, into a folder and runs it as a real process. The other tests call
 * InstallPaths and Uninstall in-process. Two tests create InstallPaths.Legacy and delete it again
 * at their end.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// Run under Wine by ./test.sh, in a prefix of its own that holds the link C:\link to C:\target.
public class UninstallTests {
    /// <summary>
    /// Uses a random name, so each call gives a fresh empty folder; nothing here deletes it
    /// afterwards.
    /// </summary>
    private static string NewFolder() {
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(folder);
        return folder;
    }
    private static string Lay(string folder, string relative, string text) {
        string path = Path.Combine(folder, relative);
        // Creates the parent folders, so nested relatives such as a\b\c.txt can be laid in one
        // call.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }
    // Lays the published uninstaller in target and runs it there with --remove-files, as Elevated does.
    private static string RemoveFilesIn(string target) {
        string exe = Path.Combine(target, "Desinstalar-TokFlow.exe");
        // File.Copy without overwrite throws if the uninstaller is already in target, so each
        // folder can go through here only once.
        File.Copy(Environment.GetEnvironmentVariable("TOKFLOW_UNINSTALLER"), exe);
        using (Process process = Process.Start(new ProcessStartInfo(exe, "--remove-files") { UseShellExecute = false })) {
            // A failure shows a message box, which would wait for ever.
            if (!process.WaitForExit(60000)) { process.Kill(); Assert.Fail("The uninstaller did not end within a minute."); }
            // Exit code 0 is the only outcome accepted as success.
            Assert.Equal(0, process.ExitCode);
        }
        return exe;
    }
    [Fact]
    public void SilentRemovalDeletesTheListedFilesAndKeepsTheUninstaller() {
        string target = NewFolder();
        Lay(target, "TokFlow.exe", "");
        Lay(target, @"a\b\c.txt", "");
        Lay(target, "extra.txt", "");
        // The first line is the manifest header and the rest are its entries. The manifest and
        // uninstaller are listed, and the asserts below expect the manifest gone but the
        // uninstaller kept. extra.txt is unlisted and must survive, while the emptied folders a
        // and a\b must go.
        Lay(target, InstallPaths.Manifest, "TokFlow installation 1\r\nTokFlow.exe\r\nDesinstalar-TokFlow.exe\r\nTokFlow.installation\r\na\\b\\c.txt\r\n");
        string exe = RemoveFilesIn(target);
        Assert.False(File.Exists(Path.Combine(target, "TokFlow.exe")));
        Assert.False(File.Exists(Path.Combine(target, InstallPaths.Manifest)));
        Assert.False(Directory.Exists(Path.Combine(target, "a")));
        Assert.True(File.Exists(Path.Combine(target, "extra.txt")));
        Assert.True(File.Exists(exe));
        // The per-user legacy installation has no manifest.
        Lay(InstallPaths.Legacy, "TokFlow.exe", "");
        // Even with no manifest, TokFlow.exe is removed and the copied uninstaller stays.
        Assert.True(File.Exists(RemoveFilesIn(InstallPaths.Legacy)));
        Assert.False(File.Exists(Path.Combine(InstallPaths.Legacy, "TokFlow.exe")));
        Directory.Delete(InstallPaths.Legacy, true);
    }
    [Fact]
    public void DataRemovalTakesOnlyTheDataFolderAndLinksAreRefused() {
        string roaming = NewFolder();
        Lay(roaming, @"TokFlow\sons\x.wav", "");
        Lay(roaming, @"TokFlow\config.txt", "");
        Lay(roaming, @"Other\y.txt", "");
        // Only roaming\TokFlow is deleted with its contents; the sibling Other must stay.
        Uninstall.RemoveDataDirectory(roaming);
        Assert.False(Directory.Exists(Path.Combine(roaming, "TokFlow")));
        Assert.True(File.Exists(Path.Combine(roaming, @"Other\y.txt")));
        // Passes for the real folder but throws IOException when the path goes through the link
        // that test.sh sets up.
        InstallPaths.CheckPath(@"C:\target\x");
        Assert.Throws<IOException>(() => InstallPaths.CheckPath(@"C:\link\x"));
    }
    [Fact]
    public void OnlyAnInstallationOrItsStubIsRecognized() {
        string target = NewFolder();
        Lay(target, "TokFlow.exe", "");
        Lay(target, "Desinstalar-TokFlow.exe", "");
        // Recognition needs header version 1 and TokFlow.exe present; version 2, a missing
        // manifest or a missing TokFlow.exe each fail.
        string manifest = Lay(target, InstallPaths.Manifest, "TokFlow installation 1\r\nTokFlow.exe\r\n");
        Assert.True(InstallPaths.Recognized(target));
        File.WriteAllText(manifest, "TokFlow installation 2\r\nTokFlow.exe\r\n");
        Assert.False(InstallPaths.Recognized(target));
        File.Delete(manifest);
        Assert.False(InstallPaths.Recognized(target));
        Lay(target, InstallPaths.Manifest, "TokFlow installation 1\r\nTokFlow.exe\r\n");
        File.Delete(Path.Combine(target, "TokFlow.exe"));
        Assert.False(InstallPaths.Recognized(target));
        Lay(InstallPaths.Legacy, "TokFlow.exe", "");
        Lay(InstallPaths.Legacy, "Desinstalar-TokFlow.exe", "");
        // The legacy folder is recognized with no manifest when both executables are present.
        Assert.True(InstallPaths.Recognized(InstallPaths.Legacy));
        Directory.Delete(InstallPaths.Legacy, true);
        string stub = NewFolder();
        Lay(stub, "Desinstalar-TokFlow.exe", "");
        // A stub is a folder holding only the uninstaller; one extra file, x.txt, disqualifies it.
        Assert.True(InstallPaths.IsUninstallStub(stub));
        Lay(stub, "x.txt", "");
        Assert.False(InstallPaths.IsUninstallStub(stub));
    }
    [Fact]
    public void NormalizeAcceptsOnlyAnOwnLocalFolder() {
        // Forward slashes become backslashes and the trailing separator is dropped.
        Assert.Equal(@"C:\x\y", InstallPaths.Normalize("C:/x/y/"));
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TokFlow");
        // These are refused: a relative path, a drive with no root, a UNC share, a quote
        // character, a drive root, a folder under Windows, and one under the TokFlow data folder.
        foreach (string refused in new[] { @"ab\c", "C:", @"\\server\share\x", "C:\\x\"y", @"C:\", Path.Combine(windows, "x"), Path.Combine(data, "x") }) {
            Assert.Throws<IOException>(() => InstallPaths.Normalize(refused));
        }
    }
    [Fact]
    public void TheManifestIsCheckedAndItsEntriesStayInside() {
        string root = NewFolder();
        // With no manifest the result is null, not an exception; a wrong version or a header with
        // no entries throws.
        Assert.Null(InstallPaths.OwnedFiles(root));
        string manifest = Lay(root, InstallPaths.Manifest, "TokFlow installation 2\r\nTokFlow.exe\r\n");
        Assert.Throws<IOException>(() => InstallPaths.OwnedFiles(root));
        File.WriteAllText(manifest, "TokFlow installation 1\r\n");
        Assert.Throws<IOException>(() => InstallPaths.OwnedFiles(root));
        // A sibling file of root, named after it plus .txt, so ..\ from root reaches it.
        string outside = Lay(Path.GetDirectoryName(root), Path.GetFileName(root) + ".txt", "");
        string climbing = @"..\" + Path.GetFileName(outside);
        Assert.Throws<IOException>(() => InstallPaths.Inside(root, climbing));
        // "." resolves to root itself and is refused like a climb outside.
        Assert.Throws<IOException>(() => InstallPaths.Inside(root, "."));
        Assert.Throws<IOException>(() => InstallPaths.RemoveOwned(root, new[] { climbing }, null));
        // RemoveOwned must throw before deleting anything outside root.
        Assert.True(File.Exists(outside));
    }
    [Fact]
    public void OnlyAccessDeniedCounts() {
        string file = Lay(NewFolder(), "x.txt", "");
        File.SetAttributes(file, FileAttributes.ReadOnly);
        // Record.Exception captures whatever deleting the read-only file throws, and the attribute
        // is reset right after.
        Exception denied = Record.Exception(() => File.Delete(file));
        File.SetAttributes(file, FileAttributes.Normal);
        Assert.True(InstallPaths.AccessDenied(denied));
        // An IOException carrying this HResult counts as denied, but a plain IOException does not.
        Assert.True(InstallPaths.AccessDenied(new IOException("x", unchecked((int)0x80070005))));
        Assert.False(InstallPaths.AccessDenied(new IOException("x")));
    }
}
