// Stand-in for Microsoft.JScript and the Windows shell's "WScript.Shell" COM object, which Mono
// does not have: only the members that Program calls. Save() writes the shortcut's fields as plain
// text lines where Windows writes a binary .lnk file.
using System;
using System.IO;

namespace Microsoft.JScript
{
    public class GlobalObject
    {
        public static ActiveXObjectConstructor ActiveXObject { get; } = new ActiveXObjectConstructor();
    }


    public class ActiveXObjectConstructor
    {
        public object CreateInstance(params object[] args)
        {
            if (!"WScript.Shell".Equals(args[0] as string, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("No stand-in for the ActiveX object " + args[0]);

            return new Shell();
        }
    }


    public class Shell
    {
        public Shortcut CreateShortcut(string path)
        {
            return new Shortcut(path);
        }
    }


    public class Shortcut
    {
        private readonly string path;

        public string Description { get; set; }
        public string TargetPath  { get; set; }
        public int    WindowStyle { get; set; }

        public Shortcut(string path)
        {
            this.path = path;
        }

        public void Save()
        {
            File.WriteAllText(path, "Description=" + Description + "\nTargetPath=" + TargetPath + "\nWindowStyle=" + WindowStyle + "\n");
        }
    }
}
