/*
 * Suppresses the compiler warning for public members without XML documentation comments.
 */
#pragma warning disable 1591

namespace Prisafen.CloudBackup.TrayIcon.Notifications
{
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Interactivity;
    using Avalonia.Markup.Xaml;
    using Prisafen.CloudBackup.Common;

    public class ServiceExpiredNotification : BaseNotification
    {
        public ServiceExpiredNotification()
        {
            // The title is replaced only in mail backup mode; otherwise it keeps whatever value it
            // already has.
            if (CloudBackupApp.MailBackup)
                this.Title = "Mail Backup";

            this.InitializeComponent();
        }

        /// <summary>
        /// Forwards the button to the base constructor and does not call InitializeComponent
        /// itself.
        /// </summary>
        public ServiceExpiredNotification(NotificationButton notificationButton)
            : base(notificationButton)
        {
        }

        /// <summary>
        /// Loads the XAML markup paired with this class.
        /// </summary>
        protected override void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
