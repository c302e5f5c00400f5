using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Framework;

namespace Seldanix.GISquirrel
{
    public partial class GISquirrelExtension
    {
        #region IExtension Members

        /// <summary>
        /// The host hands in its application. The document's open event is hooked so that broken
        /// plug-in layers are repaired, and the message window is given the application it docks
        /// in. Shutdown unhooks the event.
        /// </summary>
        public void Startup(ref object initializationData)
        {
            ArcMapApplication = initializationData as IApplication;
            _documentEventsOpenDocument = new IDocumentEvents_OpenDocumentEventHandler(OnOpenDocument);
            ((IDocumentEvents_Event)ArcMapApplication.Document).OpenDocument += _documentEventsOpenDocument;
            _enableState = StateCheck(true);
            Licence.Instance.LoadLicenceKey();
            MessageHandler.Instance.Application = ArcMapApplication;
        }

        #endregion
    }
}
