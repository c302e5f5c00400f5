/*
 * View model for a message dialog. It holds a header and body text set by the caller, and an OK
 * command whose execution raises CloseMessageWindowEvent so the owner can close the window. The
 * property setters raise no change notification themselves.
 */
using ESRI.ArcGIS.Geodatabase;
using Microsoft.SqlServer.Types;
using Npgsql;
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using ESRI.ArcGIS.Framework;

namespace Seldanix.GISquirrel
{
	[ComVisible(false)]
	public class MessageViewModel : ViewModelBase
	{
		#region Events

		internal event EventHandler CloseMessageWindowEvent;

		#endregion Events

		#region Commands

		private RelayCommand _okCommand;

		#endregion Commands

		#region Backing Fields

		private String _messageHeader;
		private String _messageText;

		#endregion Backing Fields

		#region Commands

		/// <summary>
		/// The RelayCommand is created on the first read and the same instance is returned on later
		/// reads.
		/// </summary>
		public System.Windows.Input.ICommand OkCommand
		{
			get
			{
				if (_okCommand == null)
				{
					Action<object> okCommand = new Action<object>(this.Ok);
					_okCommand = new RelayCommand(okCommand);
				}
				return _okCommand;
			}
		}

		private void Ok(object param)
		{
			if (CloseMessageWindowEvent != null)
			{
				CloseMessageWindowEvent(this, EventArgs.Empty);
			}
		}

		#endregion Commands

		#region ViewModelBase Members

		/// <summary>
		/// Joins the assembly title and the header, e.g. "Title: Header"; with no header set, the
		/// text ends after the colon and space.
		/// </summary>
		public override string WindowTitle
		{
			get
			{
				return String.Format("{0}: {1}", AboutViewModel.GetAssemblyAttribute<AssemblyTitleAttribute>("Title"), _messageHeader);
			}
		}
		#endregion ViewModelBase Members

		#region Properties

		public String MessageText
		{
			get { return _messageText; }
			set { _messageText = value; }
		}

		public String MessageHeader
		{
			get { return _messageHeader; }
			set { _messageHeader = value; }
		}

		#endregion Properties

		public MessageViewModel()
		{
		}
	}
}
