/*
 * Runs the Windows Forms app as a single instance: a later launch finds the global mutex already
 * held and returns before creating any UI.
 */
using WakeControlShared;
namespace WakeControlActivator;

static class Program
{
    [STAThread]
    static void Main()
    {
        using var instanceMutex = new System.Threading.Mutex(
            true,
            @"Global\WakeControlActivator",
            out bool createdNew);
        if (!createdNew)
            return;

        ApplicationConfiguration.Initialize();
        Application.Run(new Form1());
    }
}
