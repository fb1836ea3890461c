using System.Windows;
using System.Windows.Threading;
using TargetFlow.Startup;

namespace TargetFlow.Bootstrap;

public static class Program
{
    /// <summary>The launch-at-login entry passes LoginItem.BackgroundArgument: then no window opens.</summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // Only the tray's Quit ends the program.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(app.Dispatcher));
        using var bootstrap = new AppBootstrap();
        bootstrap.Start(showWindowOnLaunch: !args.Contains(LoginItem.BackgroundArgument));
        app.Run();
    }
}
