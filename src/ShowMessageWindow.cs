/*
 * Shows a modal message dialog bound to a view model holding the text and header, and closes it
 * when the view model raises its close event. Both objects live in static fields so the static
 * close handler can reach them.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.Framework;

namespace Seldanix.GISquirrel
{
	[ComVisible(false)]
	static class ShowMessageWindow
	{
		static MessageWindow _messageWindow = null;
		static MessageViewModel _messageWindowViewModel = null;

		internal static void RaiseMessageWindow (string messageText, string messageHeader, IApplication app, Window owningWindow = null)
		{
			// With no application, no dialog is shown.
			if (app != null)
			{
				_messageWindow = new MessageWindow();
				_messageWindowViewModel = new MessageViewModel();
				_messageWindowViewModel.MessageText = messageText;
				_messageWindowViewModel.MessageHeader = messageHeader;

				_messageWindowViewModel.CloseMessageWindowEvent += new EventHandler(CloseMessageWindow);

				_messageWindow.DataContext = _messageWindowViewModel;
				WindowInteropHelper wih = new WindowInteropHelper(_messageWindow);
				// The native owner handle keeps the dialog above the ArcMap main window.
				wih.Owner = new IntPtr(app.hWnd);

				if (owningWindow != null)
				{
					_messageWindow.Owner = owningWindow;
				}

				_messageWindow.ShowDialog();
			}
		}

		internal static void CloseMessageWindow(object sender, System.EventArgs e)
		{
			// This removes the handler added at show time, since delegates to the same static
			// method compare equal.
			_messageWindowViewModel.CloseMessageWindowEvent -= new EventHandler(CloseMessageWindow);
			_messageWindow.Close();
		}
	}
}
