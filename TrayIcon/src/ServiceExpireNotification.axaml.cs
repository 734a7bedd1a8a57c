/*
 * Shows a service-expiry notification from its Avalonia markup, titled "Mail Backup" when the app
 * runs in mail-backup mode.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Prisafen.CloudBackup.Common;

namespace Prisafen.CloudBackup.TrayIcon.Notifications
{
	public class ServiceExpireNotification : BaseNotification
	{
		public ServiceExpireNotification()
		{
			if (CloudBackupApp.MailBackup)
			{
				Title = "Mail Backup";
			}
			InitializeComponent();
		}

		/// <summary>
		/// This constructor only hands the button to the base and does not call InitializeComponent
		/// itself.
		/// </summary>
		public ServiceExpireNotification(NotificationButton notificationButton) : base(notificationButton) { }

		protected override void InitializeComponent()
		{
			AvaloniaXamlLoader.Load(this);
		}
	}
}
