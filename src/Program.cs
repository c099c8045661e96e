using System;
using System.IO;
using System.Drawing;
using System.Security.Cryptography;

public class Program
{
    public static readonly string outputPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\Spotlight-Images";
    public static readonly string startPath  = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Microsoft\\Windows\\Start Menu\\Programs\\Startup";
    public static readonly string assetsPath = Environment.GetEnvironmentVariable("LOCALAPPDATA") + "\\Packages\\Microsoft.Windows.ContentDeliveryManager_cw5n1h2txyewy\\LocalState\\Assets";

    public static readonly string[] exeParams = Environment.GetCommandLineArgs();
    /// <summary>
    /// Element 0 of GetCommandLineArgs is the program path, so exeParams.Length is one more than
    /// the number of user arguments.
    /// </summary>
    public static readonly string   exeFile   = Path.GetFileName(exeParams[0]);
    public static          string   linkFile  = Path.Combine(startPath, Path.GetFileNameWithoutExtension(exeFile) + ".lnk");

    /// <summary>
    /// Read only by a scan, so -install and -uninstall work when the assets folder is missing.
    /// </summary>
    public static FileInfo[] fileInfos;

    public static int Main()
    {
        int totalExtracted = 0;
        int totalSkipped   = 0;


        Console.WriteLine("\nSpotlight Image Extractor v2.00 - by Sam Rivers\n");

        // Exactly one argument is accepted, compared without case; any other argument or count
        // shows usage.
        if (exeParams.Length == 2 && (exeParams[1].ToUpperInvariant() == "-INSTALL"))
            return CreateShortcut();
        else if (exeParams.Length == 2 && (exeParams[1].ToUpperInvariant() == "-UNINSTALL"))
            return DeleteShortcut();
        else if (exeParams.Length >= 2)
            return ShowUsage();
        else
        {
            Console.WriteLine(" Scanning for horizontal background image files...");

            fileInfos = new DirectoryInfo(assetsPath).GetFiles();

            if (!Directory.Exists(outputPath))
                Directory.CreateDirectory(outputPath);

            for (int i = 0; i < fileInfos.Length; i++)
            {
                Image image = null;

                try
                {
                    image = Image.FromFile(fileInfos[i].FullName);
                    string displayProps = image.Width + "x" + image.Height + " " + new ImageFormatConverter().ConvertToString(image.RawFormat);

                    // Requires at least 1920x1080 and strictly wider than tall, so square images
                    // are skipped.
                    if (image.Width >= 1920 && image.Height >= 1080 && image.Width > image.Height)
                    {
                        // Naming by SHA-256 of the content means identical bytes map to the same
                        // file, so a repeat is skipped even if the source name differs. The .jpg
                        // extension is applied whatever the actual format is.
                        string targetPath = Path.Combine(outputPath, GetFileHash(fileInfos[i]) + ".jpg");

                        if (!File.Exists(targetPath))
                        {
                            File.Copy(fileInfos[i].FullName, targetPath);
                            totalExtracted++;

                            Console.WriteLine(" + Extracted " + displayProps + " image");
                        }
                        else
                        {
                            totalSkipped++;

                            Console.WriteLine(" ! Skipped " + displayProps + " image that had been extracted previously");
                        }
                    }
                    else
                    {
                        totalSkipped++;

                        Console.WriteLine(" ! Skipped " + displayProps + " image, which is not a horizontal backgroumd image");
                    }
                }
                catch (Exception e)
                {
                    // A file that Image.FromFile cannot load is a non-image; a later failure, such
                    // as a copy or hash error, is reported with its cause.
                    totalSkipped++;

                    if (image == null)
                        Console.WriteLine(" ! Skipped a file that was not an image");
                    else
                        Console.WriteLine(" ! Skipped an image that could not be extracted: " + e.Message);
                }
                finally
                {
                    // Image.FromFile holds the file open until disposal.
                    if (image != null)
                        image.Dispose();
                }
            }

            Console.WriteLine("\n Scanned " + fileInfos.Length + " files, skipped " + totalSkipped + " files, and extracted " + totalExtracted + " image files");

            return 0;
        }
    }


    public static int CreateShortcut()
    {
        dynamic link = ((dynamic)Microsoft.JScript.GlobalObject.ActiveXObject.CreateInstance(new object[] { "WScript.Shell" })).CreateShortcut(linkFile);

        link.Description =  "Automatically extracts the beautiful Spotlight images from Windows login screens to \"" + outputPath + "\" at startup";
        link.TargetPath  = AppDomain.CurrentDomain.BaseDirectory + "\\" + exeFile;
        // 7 asks the shell to start the shortcut's window minimized.
        link.WindowStyle = 7;
        link.Save();
              
        Console.WriteLine("  Shortcut created at \"" + startPath + "\"\n\n  Spotlight images will be automatically extracted to \"" + outputPath + "\" at startup");

        // The shortcut, uninstall and usage modes all return 1, and only a scan returns 0.
        return 1;
    }


    public static int DeleteShortcut()
    {
        // File.Delete does not throw when the shortcut is already absent, so repeating -uninstall
        // still reports success.
        File.Delete(linkFile);

        Console.WriteLine("  Shortcut deleted!\n\n  Spotlight images will no longer be automatically extracted at startup");

        return 1;
    }


    public static int ShowUsage()
    {
        Console.WriteLine("Usage:");
        Console.WriteLine("  \"" + exeFile + " -install\"   : To automatically extract any images found at startup");
        Console.WriteLine("  \"" + exeFile + " -uninstall\" : To stop extracting images automatically at startup\n");
        Console.WriteLine("  Simply run " + exeFile + " without any parameters to extract image files manually\n");
        Console.WriteLine("  All images will be extracted to \"" + outputPath + "\"");

        return 1;
    }


    public static string GetFileHash(FileInfo fileInfo)
    {
        SHA256     hasher = SHA256.Create();
        FileStream stream = fileInfo.OpenRead();

        byte[] bytes;

        try
        {
            bytes = hasher.ComputeHash(stream);
        }
        finally
        {
            stream.Dispose();
            hasher.Dispose();
        }

        string result = "";

        // Each byte becomes two lowercase hex digits, giving a 64-character name; for example 0x0A
        // becomes "0a".
        for (int i = 0; i < bytes.Length; i++)
            result += bytes[i].ToString("x2");

        return result;
    }
}
