namespace GpsMerger;

internal static class Program
{
    /// <summary>
    /// Start of the program: shows the main window
    /// </summary>
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm());
    }
}
