/*
 * Defines a COM-visible command that, when clicked, sends a fixed text to the message window
 * through the shared MessageHandler instance. Its Message and Caption properties return fixed
 * strings, and the & in the caption marks the access key.
 */
using System;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.ADF.CATIDs;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// A command that shows a message in the message window.
    /// </summary>
    [ComVisible(true)]
    [Guid("3771D7B3-D91E-4D94-89B4-24F4784844CD")]
    public class MessageWindowCommand : CommandBaseClass
    {
        public override void OnClick()
        {
            MessageHandler.Instance.ShowMessageInMessageWindow("aaa");
        }

        public override string Message
        {
            get { return "MessageWindowCommand"; }
        }

        public override string Caption
        {
            get { return "&MessageWindowCommand"; }
        }
    }
}
