using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Prisafen.CloudBackup.Common;

namespace Prisafen.CloudBackup.TrayIcon.Notifications
{
	/// <summary>
	/// Base of the notification windows. The window is its own data context, bound when it opens,
	/// so Text and the button set before Show are shown.
	/// </summary>
	public class BaseNotification : Window
	{
		private readonly NotificationButton _notificationButton;

		/// <summary>
		/// The XAML's Title binding reads the converter before its own Window.Resources are loaded,
		/// so the window offers it from the start.
		/// </summary>
		public BaseNotification()
		{
			Resources.MergedDictionaries.Add(new ResourceDictionary { ["mailBackupConverter"] = new MailBackupConverter() });
		}

		public BaseNotification(NotificationButton notificationButton) : this()
		{
			_notificationButton = notificationButton;
			InitializeComponent();
		}

		public bool IsMailBackup => CloudBackupApp.MailBackup;

		/// <summary>
		/// Button text; without one the binding is unset, so the window's default text shows.
		/// </summary>
		public object ButtonText => _notificationButton?.Text ?? AvaloniaProperty.UnsetValue;

		/// <summary>
		/// Message shown by windows that have one (the expiry date).
		/// </summary>
		public string Text { get; set; }

		protected virtual void InitializeComponent()
		{
		}

		protected override void OnOpened(System.EventArgs e)
		{
			DataContext = this;
			base.OnOpened(e);
		}

		protected void Close_Click(object sender, PointerPressedEventArgs e)
		{
			Close();
		}

		protected void Button_Click(object sender, RoutedEventArgs e)
		{
			if (!string.IsNullOrEmpty(_notificationButton?.Link))
				Process.Start(new ProcessStartInfo(_notificationButton.Link) { UseShellExecute = true });
			Close();
		}
	}

	/// <summary>
	/// The notification button: its text and the link a click opens (renewal, top-up, activation).
	/// </summary>
	public class NotificationButton
	{
		public NotificationButton(string text, string link)
		{
			Text = text;
			Link = link;
		}

		public string Text { get; }

		public string Link { get; }
	}
}
