using System.Drawing;
using System.IO;
using System.Reflection;

/// <summary>
/// Icons and images embedded in the program under their file names (assets/ in the build). A
/// missing resource gives null. Each call returns a new object that holds no open stream.
/// </summary>
public static class SilverShadowAssets
{
    public static Icon LoadIcon(string name)
    {
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            return s == null ? null : new Icon(s);
    }

    public static Image LoadImage(string name)
    {
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        {
            if (s == null) return null;
            using (Image img = Image.FromStream(s)) return new Bitmap(img);
        }
    }
}
