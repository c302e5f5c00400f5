// Stand-in for the host program's API (ESRI.ArcGIS, ESRI.ArcGIS.ADF.*, ESRI.ArcGIS.esriSystem, ESRI.ArcGIS.SystemUI), written from how src/ calls it.
using System;
using System.Collections.Generic;

namespace ESRI.ArcGIS
{
	/// <summary>Modelling aid for a COM indexed property X[i] (esri.md §2.2, option B): reads and writes go to the owner's get_X/set_X.</summary>
	public sealed class IndexedProperty<TIndex, TValue>
	{
		private readonly Func<TIndex, TValue> _get;
		private readonly Action<TIndex, TValue> _set;

		public IndexedProperty(Func<TIndex, TValue> get, Action<TIndex, TValue> set = null)
		{
			_get = get;
			_set = set;
		}

		public TValue this[TIndex index]
		{
			get { return _get(index); }
			set
			{
				if (_set == null)
					throw new NotSupportedException("This indexed property is read-only.");
				_set(index, value);
			}
		}
	}

	/// <summary>Modelling aid for a read-only COM indexed property with two indices, X[a, b].</summary>
	public sealed class IndexedProperty<TIndex1, TIndex2, TValue>
	{
		private readonly Func<TIndex1, TIndex2, TValue> _get;

		internal IndexedProperty(Func<TIndex1, TIndex2, TValue> get) { _get = get; }

		public TValue this[TIndex1 index1, TIndex2 index2] { get { return _get(index1, index2); } }
	}

	/// <summary>Thrown message parts shared by members that need the host program.</summary>
	internal static class Host
	{
		internal static NotSupportedException Needed(string what)
		{
			return new NotSupportedException(what + " needs the host program; the stand-in cannot do it.");
		}
	}
}

namespace ESRI.ArcGIS.ADF.BaseClasses
{
	/// <summary>Placeholder: src imports this namespace but uses none of its types.</summary>
	public abstract class BaseCommand { }
}

namespace ESRI.ArcGIS.ADF.CATIDs
{
	/// <summary>Registers a workspace factory for the catalog.</summary>
	public static class GxEnabledWorkspaceFactories
	{
		public static void Register(string regKey) { throw Host.Needed("Component category registration"); }
		public static void Unregister(string regKey) { throw Host.Needed("Component category registration"); }
	}

	/// <summary>Registers a toolbar or menu.</summary>
	public static class MxCommandBars
	{
		public static void Register(string regKey) { throw Host.Needed("Component category registration"); }
		public static void Unregister(string regKey) { throw Host.Needed("Component category registration"); }
	}

	/// <summary>Registers a command.</summary>
	public static class MxCommands
	{
		public static void Register(string regKey) { throw Host.Needed("Component category registration"); }
		public static void Unregister(string regKey) { throw Host.Needed("Component category registration"); }
	}

	/// <summary>Registers an extension.</summary>
	public static class MxExtension
	{
		public static void Register(string regKey) { throw Host.Needed("Component category registration"); }
		public static void Unregister(string regKey) { throw Host.Needed("Component category registration"); }
	}

	/// <summary>Registers a plug-in workspace factory helper.</summary>
	public static class PlugInWorkspaceFactoryHelpers
	{
		public static void Register(string regKey) { throw Host.Needed("Component category registration"); }
		public static void Unregister(string regKey) { throw Host.Needed("Component category registration"); }
	}
}

namespace ESRI.ArcGIS.esriSystem
{
	/// <summary>An array of objects.</summary>
	public interface IArray
	{
		void Add(object unk);
	}

	/// <summary>Marker: the extension starts with the host.</summary>
	public interface IAutoExtension { }

	/// <summary>An object that copies itself.</summary>
	public interface IClone
	{
		IClone Clone();
	}

	/// <summary>An enumeration of strings; Next returns null at the end.</summary>
	public interface IEnumBSTR
	{
		string Next();
		void Reset();
	}

	/// <summary>A host extension.</summary>
	public interface IExtension
	{
		void Startup(ref object initializationData);
		void Shutdown();
		string Name { get; }
	}

	/// <summary>File names handed to a workspace factory; Next returns null at the end.</summary>
	public interface IFileNames
	{
		bool IsDirectory();
		string Next();
		void Remove();
		void Reset();
	}

	/// <summary>A name object that opens what it names.</summary>
	public interface IName
	{
		object Open();
	}

	/// <summary>Copies objects.</summary>
	public interface IObjectCopy
	{
		object Copy(object inObject);
	}

	/// <summary>A set of named properties.</summary>
	public interface IPropertySet
	{
		void GetAllProperties(out object names, out object values);
		object GetProperty(string name);
	}

	/// <summary>A set of objects; Next returns null at the end, Reset starts it again.</summary>
	public interface ISet
	{
		object Next();
		void Reset();
	}

	/// <summary>A progress bar.</summary>
	public interface IStepProgressor
	{
		void Hide();
		int MaxRange { set; }
		string Message { set; }
		int MinRange { set; }
		void Show();
		void Step();
		int StepValue { set; }
	}

	/// <summary>A unique identifier (a GUID or ProgID string).</summary>
	public interface IUID
	{
		object Value { get; set; }
	}

	/// <summary>A property set that gives its content as XML.</summary>
	public interface IXmlPropertySet2
	{
		string GetXml(string propertyPath);
		void SetXml(string xml);
	}

	/// <summary>Coclass interface of UIDClass.</summary>
	public interface UID : IUID { }

	/// <summary>Keeps the objects added to it.</summary>
	public class ArrayClass : IArray
	{
		private readonly List<object> _items = new List<object>();

		public void Add(object unk) { _items.Add(unk); }

		/// <summary>Number of objects added.</summary>
		public int Count { get { return _items.Count; } }

		/// <summary>The object added at index.</summary>
		public object get_Element(int index) { return _items[index]; }
	}

	/// <summary>Copies objects that can clone themselves; other copies need the host.</summary>
	public class ObjectCopyClass : IObjectCopy
	{
		public object Copy(object inObject)
		{
			if (inObject is IClone clone)
				return clone.Clone();
			throw Host.Needed("Copying a " + (inObject == null ? "null object" : inObject.GetType().Name));
		}
	}

	/// <summary>Keeps the identifier value that is set.</summary>
	public class UIDClass : UID
	{
		public object Value { get; set; }
	}

	/// <summary>State of an extension.</summary>
	public enum esriExtensionState
	{
		esriESEnabled = 1,
		esriESDisabled = 2
	}
}

namespace ESRI.ArcGIS.SystemUI
{
	/// <summary>A command the host shows as a button or menu item.</summary>
	public interface ICommand
	{
		void OnClick();
		void OnCreate(object hook);
		int Bitmap { get; }
		string Caption { get; }
		string Category { get; }
		bool Checked { get; }
		bool Enabled { get; }
		int HelpContextID { get; }
		string HelpFile { get; }
		string Message { get; }
		string Name { get; }
		string Tooltip { get; }
	}

	/// <summary>An item of a menu or toolbar, filled in by GetItemInfo.</summary>
	public interface IItemDef
	{
		bool Group { set; }
		string ID { set; }
	}

	/// <summary>A menu definition.</summary>
	public interface IMenuDef
	{
		void GetItemInfo(int pos, IItemDef itemDef);
		string Caption { get; }
		int ItemCount { get; }
		string Name { get; }
	}

	/// <summary>Marker: the menu is a root-level menu.</summary>
	public interface IRootLevelMenu { }

	/// <summary>A toolbar definition.</summary>
	public interface IToolBarDef
	{
		void GetItemInfo(int pos, IItemDef itemDef);
		string Caption { get; }
		int ItemCount { get; }
		string Name { get; }
	}
}
