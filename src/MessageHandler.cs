/*
 * A single shared handler shows text in an ArcGIS dockable window. The Application setter must be
 * assigned before ShowMessageInMessageWindow is called, because the window is opened from that
 * application. The text is then passed to any ShowMessage subscribers; with none attached it is
 * not delivered anywhere.
 */
using System;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Framework;

namespace Seldanix.GISquirrel
{
	internal class MessageHandler
	{
		#region Events

		internal delegate void ShowMessageEventHandler(String messageText);
		internal event ShowMessageEventHandler ShowMessage;

		#endregion Events

		#region Backing Fields

		private IApplication _app;
		private IDockableWindow _dockWindow;

		#endregion Backing Fields

		#region Constructor

		private MessageHandler()
		{
		}

		#endregion Constructor

		#region Instance

		internal static readonly MessageHandler Instance = new MessageHandler();		

		#endregion Instance

		internal void ShowMessageInMessageWindow(String messageText)
		{
			this.OpenMessageWindow(_app);
			if (ShowMessage != null)
			{
				ShowMessage(messageText);
			}
		}

		/// <summary>
		/// Looks the dockable window up by its identifier only once and caches it; later calls just
		/// show it again. The cast requires the application to implement IDockableWindowManager.
		/// </summary>
		private void OpenMessageWindow(IApplication application)
		{
			try
			{
				if (_dockWindow == null)
				{
					IDockableWindowManager pDockWinMgr = (IDockableWindowManager)application;
					UID dockWinID = new UIDClass();
					dockWinID.Value = "{2079DF49-CBB5-45f4-A1C0-3E3AB866389A}";
					_dockWindow = pDockWinMgr.GetDockableWindow(dockWinID);
				}
				_dockWindow.Show(true);
			}
			catch
			{
				throw;
			}
		}

		#region Properties

		public IApplication Application
		{
			set { 
				_app = value;
      }
		}

		#endregion Properties
	}
}
