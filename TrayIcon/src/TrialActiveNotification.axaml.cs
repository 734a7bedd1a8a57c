/*
 * Notification view whose content Avalonia loads from its XAML markup through the overridden
 * InitializeComponent.
 */
using Avalonia.Markup.Xaml;

namespace Prisafen.CloudBackup.TrayIcon.Notifications
{
    public class TrialActiveNotification : BaseNotification
    {
        public TrialActiveNotification()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Hands the button to the base constructor and makes no InitializeComponent call of its
        /// own.
        /// </summary>
        public TrialActiveNotification(NotificationButton notificationButton) : base(notificationButton)
        {
        }
        protected override void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
