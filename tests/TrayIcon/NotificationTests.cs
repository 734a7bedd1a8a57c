/*
 * Shows each tray notification window in a headless Avalonia app, reads its texts and single
 * button from the logical tree, and checks the edition converter's strings. The assembly attribute
 * points the Avalonia xUnit runner at TestApp.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Prisafen.CloudBackup.TrayIcon.Notifications;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(Backend.Tests.TrayIcon.TestApp))]

namespace Backend.Tests.TrayIcon;

public class TestApp : Application
{
    /// <summary>
    /// Runs on the headless platform with Skia rendering turned on in place of headless drawing.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApp>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

public class NotificationTests
{
    /// <summary>
    /// The window must be shown so that its content is built. Only TextBlocks whose parent is a
    /// StackPanel are counted, and Single throws unless the window has exactly one button.
    /// </summary>
    private static (string[] texts, object button) Show(BaseNotification window)
    {
        window.Show();
        var texts = window.GetLogicalDescendants().OfType<TextBlock>().Where(t => t.Parent is StackPanel).Select(t => t.Text).ToArray();
        return (texts, window.GetLogicalDescendants().OfType<Button>().Single().Content);
    }

    [AvaloniaFact]
    public void EachWindowOpensWithItsTexts()
    {
        var (texts, button) = Show(new PpuTopupNeededNotification());
        Assert.Equal(new[] { "Attention!", "Your mail is not protected", "Top up your account to keep your backups running." }, texts);
        Assert.Equal("Top up account", button);

        // Text supplies the expiry date, which appears as the last text line.
        var expire = new ServiceExpireNotification { Text = "2027-01-31" };
        (texts, button) = Show(expire);
        Assert.Equal("Mail Backup", expire.Title);
        Assert.Equal(new[] { "The program expires", "Expiry date:", "2027-01-31" }, texts);
        Assert.Equal("Renew", button);

        (texts, button) = Show(new ServiceExpiredNotification());
        Assert.Equal(new[] { "Attention!", "Your mail is not protected", "Renew the licence to protect your mail again." }, texts);
        Assert.Equal("Renew", button);

        var trial = new TrialActiveNotification();
        (texts, button) = Show(trial);
        Assert.Equal("Mail Backup", trial.Title);
        Assert.Equal(new[] { "Your trial is active.", "Activate the full version to keep protecting your data." }, texts);
        Assert.Equal("Activate", button);
    }

    [AvaloniaFact]
    public void ButtonTextReplacesTheDefaultAndTheCloseImageCloses()
    {
        // Passing a NotificationButton replaces the window's default "Renew" label.
        var window = new ServiceExpiredNotification(new NotificationButton("Renew now", null));
        Assert.Equal("Renew now", Show(window).button);
        var closed = false;
        window.Closed += (_, _) => closed = true;
        // A left click at this point falls on the close image and must raise Closed.
        window.MouseDown(new Point(259, 20), MouseButton.Left);
        Assert.True(closed);
    }

    [Theory]
    [InlineData("app_name", "Mail Backup", "Cloud Backup")]
    [InlineData("data_not_protected", "Your mail is not protected", "Your data is not protected")]
    [InlineData("renew_licence", "Renew the licence to protect your mail again.", "Renew the licence to protect your data again.")]
    public void ConverterGivesTheEditionsString(string parameter, string mail, string cloud)
    {
        // The boolean picks the edition: true returns the mail string for the parameter key, and
        // false returns the cloud string.
        var converter = new MailBackupConverter();
        Assert.Equal(mail, converter.Convert(true, typeof(string), parameter, null));
        Assert.Equal(cloud, converter.Convert(false, typeof(string), parameter, null));
    }
}
