// Stand-in for the TaskbarIcon of the Hardcodet.Wpf.TaskbarNotification library, which no package registry serves.
// A WPF element that the apps declare as a resource in App.xaml and that shows itself in the notification area
// through WinForms' NotifyIcon: its ContextMenu opens on a right click (after TrayContextMenuOpen, with the icon's
// DataContext), DoubleClickCommand runs on a left double click, Visibility shows or hides it, and ShowBalloonTip
// shows a balloon. Written from the callers in 001 and 002; Windows only (WPF).
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using Forms = System.Windows.Forms;

// 002's App.xaml names the namespace by this URI; 001's by clr-namespace.
[assembly: XmlnsDefinition("http://www.hardcodet.net/taskbar", "Hardcodet.Wpf.TaskbarNotification")]

namespace Hardcodet.Wpf.TaskbarNotification
{
	/// <summary>
	/// The symbol of a balloon tip; the values are those of WinForms' ToolTipIcon.
	/// </summary>
	public enum BalloonIcon
	{
		None = 0,
		Info = 1,
		Warning = 2,
		Error = 3
	}

	public class TaskbarIcon : FrameworkElement
	{
		public static readonly DependencyProperty DoubleClickCommandProperty =
			DependencyProperty.Register(nameof(DoubleClickCommand), typeof(ICommand), typeof(TaskbarIcon));

		const int kBalloonTimeout = 10000; // ms

		readonly Forms.NotifyIcon _notifyIcon = new Forms.NotifyIcon();

		public TaskbarIcon()
		{
			// The apps set no icon of their own: the tray shows the program's.
			_notifyIcon.Icon = Icon.ExtractAssociatedIcon(Forms.Application.ExecutablePath);
			_notifyIcon.MouseUp += OnNotifyIconMouseUp;
			_notifyIcon.MouseDoubleClick += OnNotifyIconMouseDoubleClick;
			_notifyIcon.Visible = Visibility == Visibility.Visible;

			// Removes the icon from the tray when the program ends.
			Dispatcher.ShutdownStarted += delegate { _notifyIcon.Dispose(); };
		}

		/// <summary>
		/// Raised on a right click, before the ContextMenu opens.
		/// </summary>
		public event RoutedEventHandler TrayContextMenuOpen;

		public ICommand DoubleClickCommand
		{
			get { return (ICommand)GetValue(DoubleClickCommandProperty); }
			set { SetValue(DoubleClickCommandProperty, value); }
		}

		public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
		{
			_notifyIcon.ShowBalloonTip(kBalloonTimeout, title, message, (Forms.ToolTipIcon)symbol);
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);

			if (e.Property == VisibilityProperty)
				_notifyIcon.Visible = Visibility == Visibility.Visible;
		}

		void OnNotifyIconMouseUp(object sender, Forms.MouseEventArgs e)
		{
			if (e.Button != Forms.MouseButtons.Right)
				return;

			TrayContextMenuOpen?.Invoke(this, new RoutedEventArgs());

			var menu = ContextMenu;
			if (menu == null)
				return;

			// The icon is a resource, outside any window's tree: its menu binds to the icon's DataContext.
			if (!BindingOperations.IsDataBound(menu, DataContextProperty))
				menu.DataContext = DataContext;

			menu.Placement = PlacementMode.MousePoint;
			menu.IsOpen = true;

			// A tray menu closes on a click elsewhere only when its window is in the foreground.
			var source = PresentationSource.FromVisual(menu) as HwndSource;
			if (source != null)
				SetForegroundWindow(source.Handle);
		}

		void OnNotifyIconMouseDoubleClick(object sender, Forms.MouseEventArgs e)
		{
			var command = DoubleClickCommand;
			if (e.Button == Forms.MouseButtons.Left && command != null && command.CanExecute(null))
				command.Execute(null);
		}

		[DllImport("user32.dll")]
		static extern bool SetForegroundWindow(IntPtr hWnd);
	}
}
