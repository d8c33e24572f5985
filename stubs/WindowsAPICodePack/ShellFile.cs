// Stand-in for the Windows API Code Pack's shell: these machines have no Windows shell and so no
// thumbnail cache. Every thumbnail throws, as the shell does for a file it has no thumbnail of.
using System;
using System.Drawing;

namespace Microsoft.WindowsAPICodePack.Shell
{
    public class ShellFile
    {
        public static ShellFile FromFilePath(string path)
        {
            return new ShellFile();
        }

        public ShellThumbnail Thumbnail { get; } = new ShellThumbnail();
    }

    public class ShellThumbnail
    {
        public Bitmap LargeBitmap { get { throw new InvalidOperationException("No Windows shell: no thumbnail."); } }

        public Bitmap ExtraLargeBitmap { get { return LargeBitmap; } }
    }
}
