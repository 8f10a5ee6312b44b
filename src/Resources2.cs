// The buttons' art is missing from the project: both images are blank placeholders.
internal static class Resources2
{
    internal static System.Drawing.Bitmap GetPrimaryBitmap()
    {
        return new System.Drawing.Bitmap(16, 16);
    }

    internal static System.Drawing.Bitmap GetSecondaryBitmap()
    {
        return new System.Drawing.Bitmap(16, 16);
    }
}
