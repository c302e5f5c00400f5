using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ESRI.ArcGIS.ADF.CATIDs;
using ESRI.ArcGIS.Framework;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// The dockable message window that MessageHandler opens by this class id. It adds each text
    /// that MessageHandler raises through ShowMessage to the end of a read-only text box.
    /// </summary>
    [ComVisible(true)]
    [Guid("2079DF49-CBB5-45f4-A1C0-3E3AB866389A")]
    public class MessageDockableWindow : IDockableWindowDef
    {
        #region Fields

        private TextBox _textBoxMessages;

        #endregion

        #region COM registration

        [ComRegisterFunction()]
        public static void Reg(string regKey) { MxDockableWindows.Register(regKey); }
        [ComUnregisterFunction()]
        public static void Unreg(string regKey) { MxDockableWindows.Unregister(regKey); }

        #endregion

        #region IDockableWindowDef Members

        /// <summary>
        /// The host creates the window once; from then on it listens to MessageHandler.
        /// </summary>
        public void OnCreate(object hook)
        {
            _textBoxMessages = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both };
            MessageHandler.Instance.ShowMessage += ShowMessage;
        }

        public void OnDestroy()
        {
            MessageHandler.Instance.ShowMessage -= ShowMessage;
        }

        public int ChildHWND
        {
            get { return _textBoxMessages.Handle.ToInt32(); }
        }

        public string Caption
        {
            get { return Properties.Resources.ApplicationName; }
        }

        public string Name
        {
            get { return "GISquirrelMessageWindow"; }
        }

        public object UserData
        {
            get { return null; }
        }

        #endregion

        private void ShowMessage(String messageText)
        {
            _textBoxMessages.AppendText(messageText + Environment.NewLine);
        }
    }
}
