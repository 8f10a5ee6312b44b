// The buttons' art is missing from the project: both images are blank placeholders.
internal static class Resources
{
    /// <summary>
    /// Each call returns a new 16-by-16 bitmap that the caller owns.
    /// </summary>
    internal static System.Drawing.Bitmap GetDefaultServerBitmap()
    {
        return new System.Drawing.Bitmap(16, 16);
    }

    internal static System.Drawing.Bitmap GetRemoveServerBitmap()
    {
        return new System.Drawing.Bitmap(16, 16);
    }
}
