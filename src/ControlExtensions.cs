/// <summary>
/// Sets a control's non-public DoubleBuffered property through reflection, because Control exposes
/// it only to derived classes.
/// </summary>
public static class ControlExtensions
{
    public static void SetDoubleBuffered(this System.Windows.Forms.Control control, bool doubleBuffered)
    {
        System.Reflection.PropertyInfo property = typeof(System.Windows.Forms.Control).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        property.SetValue(control, doubleBuffered, null);
    }
}
