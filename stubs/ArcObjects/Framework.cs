// Stand-in for the host program's API (ESRI.ArcGIS.Framework, ESRI.ArcGIS.ArcMapUI, ESRI.ArcGIS.Editor), written from how src/ calls it.
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;

namespace ESRI.ArcGIS.Framework
{
	/// <summary>The host application.</summary>
	public interface IApplication
	{
		object Document { get; }
		object FindExtensionByCLSID(UID extensionCLSID);
		void LockCustomization(string password, ICustomizationFilter filter);
		void UnlockCustomization(string password);
		IStatusBar StatusBar { get; }
		int hWnd { get; }
	}

	/// <summary>A command item on a menu or toolbar.</summary>
	public interface ICommandItem
	{
		UID ID { get; }
	}

	/// <summary>Lets an extension veto customization events.</summary>
	public interface ICustomizationFilter
	{
		bool OnCustomizationEvent(esriCustomizationEvent custEventType, object eventCtx);
	}

	/// <summary>A dockable window.</summary>
	public interface IDockableWindow
	{
		void Show(bool show);
	}

	/// <summary>Finds dockable windows.</summary>
	public interface IDockableWindowManager
	{
		IDockableWindow GetDockableWindow(UID dockWinID);
	}

	/// <summary>Sets the mouse cursor.</summary>
	public interface IMouseCursor
	{
		void SetCursor(int cursor);
	}

	/// <summary>Modelling aid: the status bar of the application.</summary>
	public interface IStatusBar
	{
		IStepProgressor ProgressBar { get; }
	}

	/// <summary>The stand-in has no screen to show a cursor on.</summary>
	public class MouseCursorClass : IMouseCursor
	{
		public void SetCursor(int cursor) { }
	}

	/// <summary>Customization event kinds.</summary>
	public enum esriCustomizationEvent
	{
		esriCEInvokeCommand = 1
	}
}

namespace ESRI.ArcGIS.ArcMapUI
{
	/// <summary>The table of contents view.</summary>
	public interface IContentsView
	{
		void Refresh(object Item);
		object SelectedItem { get; }
	}

	/// <summary>The map document.</summary>
	public interface IMxDocument
	{
		IContentsView CurrentContentsView { get; }
		IMap FocusMap { get; }
		IMaps Maps { get; }
	}

	/// <summary>Handler for the document-opened event.</summary>
	public delegate void IDocumentEvents_OpenDocumentEventHandler();
}

namespace ESRI.ArcGIS.Editor
{
	/// <summary>The host's editor.</summary>
	public interface IEditor
	{
		esriEditState EditState { get; }
		IWorkspace EditWorkspace { get; }
		void StartEditing(IWorkspace workspace);
		void StopEditing(bool saveChanges);
	}

	/// <summary>The editor's events.</summary>
	public interface IEditEvents_Event
	{
		event IEditEvents_OnSaveEditsEventHandler OnSaveEdits;
	}

	/// <summary>Handler for the editor's save event.</summary>
	public delegate void IEditEvents_OnSaveEditsEventHandler();

	/// <summary>Editor state.</summary>
	public enum esriEditState
	{
		esriStateEditing = 1
	}
}
