/*
 * A tray notification control whose layout comes from Avalonia markup, built either plainly or
 * with a notification button passed to its base.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Interactivity;
using Avalonia.Input;

namespace Prisafen.CloudBackup.TrayIcon.Notifications
{
	public class PpuTopupNeededNotification : BaseNotification
	{
		public PpuTopupNeededNotification() : base()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Unlike the parameterless constructor, this one does not call InitializeComponent itself.
		/// </summary>
		public PpuTopupNeededNotification(NotificationButton notificationButton) : base(notificationButton)
		{

		}

		protected override void InitializeComponent()
		{
			AvaloniaXamlLoader.Load(this);
		}
	}
}
