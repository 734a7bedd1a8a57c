// Opens one notification window: Program <PpuTopupNeeded|ServiceExpire|ServiceExpired|TrialActive> [button text] [text]
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;
using Prisafen.CloudBackup.TrayIcon.Notifications;

// Passes the command line on; OnFrameworkInitializationCompleted reads it back from desktop.Args.
AppBuilder.Configure<ExampleApp>().UsePlatformDetect().WithInterFont().StartWithClassicDesktopLifetime(args);

class ExampleApp : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    public override void OnFrameworkInitializationCompleted()
    {
        var desktop = (IClassicDesktopStyleApplicationLifetime)ApplicationLifetime;
        var args = desktop.Args;
        // "TrialActive" gives TrialActiveNotification in BaseNotification's namespace, and no
        // argument gives ServiceExpire; an unknown name yields null, and CreateInstance then
        // throws.
        var type = typeof(BaseNotification).Assembly.GetType($"{typeof(BaseNotification).Namespace}.{(args.Length > 0 ? args[0] : "ServiceExpire")}Notification");
        // A second argument becomes the text of a NotificationButton built with null as its other
        // argument; without it the parameterless constructor is used.
        var window = (BaseNotification)(args.Length > 1 ? Activator.CreateInstance(type, new NotificationButton(args[1], null)) : Activator.CreateInstance(type));
        window.Text = args.Length > 2 ? args[2] : null;
        desktop.MainWindow = window;
    }
}
