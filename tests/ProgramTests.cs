using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

// Runs Program.exe as a user does, under Mono, with its folders in a fresh temporary folder. Program
// joins Windows folders with backslashes, so on Linux each joined name is one literal folder.
public class ProgramTests : IDisposable
{
    private readonly string root    = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    private string output  { get { return root + "/home\\Spotlight-Images"; } }
    private string assets  { get { return root + "/local\\Packages\\Microsoft.Windows.ContentDeliveryManager_cw5n1h2txyewy\\LocalState\\Assets"; } }
    private string startup { get { return root + "/config\\Microsoft\\Windows\\Start Menu\\Programs\\Startup"; } }

    public ProgramTests()
    {
        Directory.CreateDirectory(root + "/home");
        Directory.CreateDirectory(assets);
    }

    public void Dispose()
    {
        Directory.Delete(root, true);
    }

    private (int, string) Run(string arguments = "")
    {
        ProcessStartInfo info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Program.exe"), arguments);
        info.UseShellExecute = false;
        info.RedirectStandardOutput = true;
        info.EnvironmentVariables["HOME"]            = root + "/home";
        info.EnvironmentVariables["LOCALAPPDATA"]    = root + "/local";
        info.EnvironmentVariables["XDG_CONFIG_HOME"] = root + "/config";
        // A Turkish locale upper-cases "i" to a dotted capital I.
        info.EnvironmentVariables["LC_ALL"]          = "tr_TR.UTF-8";

        using (Process process = Process.Start(info))
        {
            // Read all output before waiting, so a full output pipe cannot block the child while
            // the test waits for it to exit.
            string text = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, text);
        }
    }

    private string AddImage(string name, int width, int height)
    {
        string path = Path.Combine(assets, name);
        using (Bitmap bitmap = new Bitmap(width, height))
            bitmap.Save(path, ImageFormat.Jpeg);
        return path;
    }

    private static string Hash(string path)
    {
        using (SHA256 hasher = SHA256.Create())
            return string.Concat(hasher.ComputeHash(File.ReadAllBytes(path)).Select(b => b.ToString("x2")));
    }

    private static int Count(string text, string part)
    {
        // Parts minus one is the number of non-overlapping matches, e.g. "a+b+c" split on "+"
        // gives 3 parts, so 2.
        return text.Split(new[] { part }, StringSplitOptions.None).Length - 1;
    }

    [Fact]
    public void ScanExtractsLargeLandscapeImagesOnceByHash()
    {
        string first  = AddImage("first", 1920, 1080);
        string larger = AddImage("larger", 2560, 1440);
        // Same bytes as first, so same hash. It is reported as extracted previously even on the
        // first run.
        File.Copy(first, Path.Combine(assets, "copy"));
        AddImage("upright", 1080, 1920);
        AddImage("square", 1920, 1920);
        // Only the width differs from first, so this pins the width limit between 1919 and 1920.
        AddImage("narrow", 1919, 1080);
        File.WriteAllText(Path.Combine(assets, "text"), "not an image");

        (int code, string text) = Run();

        Assert.Equal(0, code);
        Assert.Equal(new[] { Hash(first) + ".jpg", Hash(larger) + ".jpg" }.OrderBy(n => n),
                     Directory.GetFiles(output).Select(Path.GetFileName).OrderBy(n => n));
        Assert.Equal(2, Count(text, " + Extracted "));
        Assert.Equal(1, Count(text, "that had been extracted previously"));
        Assert.Equal(3, Count(text, "which is not a horizontal"));
        Assert.Equal(1, Count(text, "a file that was not an image"));
        // Seven files are six images plus the text file. Skipped are the copy, the three
        // non-landscape images and the text file.
        Assert.Contains("Scanned 7 files, skipped 5 files, and extracted 2 image files", text);

        (code, text) = Run();

        // Now first, larger and copy all match saved hashes.
        Assert.Equal(3, Count(text, "that had been extracted previously"));
        Assert.Contains("Scanned 7 files, skipped 7 files, and extracted 0 image files", text);
        Assert.Equal(2, Directory.GetFiles(output).Length);
    }

    [Fact]
    public void UnknownOrExtraArgumentsShowUsage()
    {
        foreach (string arguments in new[] { "-help", "-install -uninstall" })
        {
            (int code, string text) = Run(arguments);

            Assert.Equal(1, code);
            Assert.Contains("Usage:", text);
        }
        // Showing usage must not create the output folder.
        Assert.False(Directory.Exists(output));
    }

    [Fact]
    public void InstallCreatesShortcut()
    {
        Directory.CreateDirectory(startup);
        string link = Path.Combine(startup, "Program.lnk");

        (int code, string text) = Run("-install");

        // Install also exits with 1, like usage.
        Assert.Equal(1, code);
        Assert.Contains("Shortcut created at", text);
        string[] lines = File.ReadAllLines(link);
        Assert.EndsWith("Program.exe", lines.Single(l => l.StartsWith("TargetPath=")));
        Assert.Contains("WindowStyle=7", lines);
    }

    [Fact]
    public void UninstallDeletesShortcutEvenWhenAlreadyGone()
    {
        Directory.CreateDirectory(startup);
        string link = Path.Combine(startup, "Program.lnk");
        File.WriteAllText(link, "");

        Assert.Equal(1, Run("-uninstall").Item1);
        Assert.False(File.Exists(link));
        // Under the Turkish locale, a culture-aware case change of "I" does not give "i", so this
        // also checks that flag matching ignores the locale.
        Assert.Contains("Shortcut deleted!", Run("-UNINSTALL").Item2);
    }
}
