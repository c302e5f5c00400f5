// Stand-in for the host program's API (ESRI.ArcGIS.Geodatabase: fields, geometry definitions, features), written from how src/ calls it.
using System;
using System.Collections.Generic;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Geodatabase
{
	/// <summary>A field that keeps what is read of it. New fields are editable; the alias is the name until set.</summary>
	public class FieldClass : IFieldEdit2, IClone
	{
		private string _aliasName;

		public string Name { get; set; }
		public string AliasName { get { return _aliasName ?? Name; } set { _aliasName = value; } }
		public esriFieldType Type { get; set; }
		public object DefaultValue { get; set; }
		public int Length { get; set; }
		public bool Editable { get; set; } = true;
		public bool IsNullable { set { } }
		public IDomain Domain { get; set; }
		public bool DomainFixed { set { } }
		public IGeometryDef GeometryDef { get; set; }

		/// <summary>A copy of the field.</summary>
		public IClone Clone() { return (IClone)MemberwiseClone(); }
	}

	/// <summary>An ordered field collection. Names and aliases are matched ignoring case.</summary>
	public class FieldsClass : IFieldsEdit, IClone
	{
		private readonly List<IField> _fields = new List<IField>();

		public IndexedProperty<int, IField> Field { get { return new IndexedProperty<int, IField>(get_Field); } }
		public int FieldCount { get { return _fields.Count; } }
		public IField get_Field(int Index) { return _fields[Index]; }

		public int FindField(string Name)
		{
			return _fields.FindIndex(f => string.Equals(f.Name, Name, StringComparison.OrdinalIgnoreCase));
		}

		public int FindFieldByAliasName(string Name)
		{
			return _fields.FindIndex(f => string.Equals(f.AliasName, Name, StringComparison.OrdinalIgnoreCase));
		}

		public void AddField(IField Field)
		{
			if (Field == null) throw new ArgumentNullException(nameof(Field));
			_fields.Add(Field);
		}

		public void DeleteField(IField Field)
		{
			if (!_fields.Remove(Field))
				throw new ArgumentException("The field is not in this collection.", nameof(Field));
		}

		/// <summary>A new collection holding copies of the fields that can be cloned.</summary>
		public IClone Clone()
		{
			var copy = new FieldsClass();
			foreach (IField f in _fields)
				copy._fields.Add(f is IClone c ? (IField)c.Clone() : f);
			return copy;
		}
	}

	/// <summary>A geometry definition; only the host reads what is set, so the stand-in keeps none of it.</summary>
	internal class GeometryDefClass : IGeometryDefEdit
	{
		public esriGeometryType GeometryType { set { } }
		public bool HasM { set { } }
		public bool HasZ { set { } }
		public ISpatialReference SpatialReference { set { } }
	}

	/// <summary>Describes a new feature class: its required fields are the OID (index 0) and "Shape" (index 1).</summary>
	public class FeatureClassDescriptionClass : IObjectClassDescription
	{
		public IFields RequiredFields
		{
			get
			{
				var fields = new FieldsClass();
				fields.AddField(new FieldClass { Name = "OID", Type = esriFieldType.esriFieldTypeOID, Length = 4, Editable = false });
				fields.AddField(new FieldClass { Name = "Shape", Type = esriFieldType.esriFieldTypeGeometry, GeometryDef = new GeometryDefClass() });
				return fields;
			}
		}
	}

	/// <summary>
	/// Stand-in for a host feature: an in-memory row over a field set, also usable as a row or
	/// feature buffer. Unset values, and values set to null, are DBNull. The OID and the shape are
	/// the values of the first OID and geometry fields (the shape is kept aside when there is no
	/// geometry field).
	/// </summary>
	public class FeatureStandIn : IFeature
	{
		private readonly IFields _fields;
		private readonly object[] _values;
		private readonly int _oidIndex = -1;
		private readonly int _shapeIndex = -1;
		private IGeometry _shape;

		public FeatureStandIn(IFields fields)
		{
			_fields = fields ?? throw new ArgumentNullException(nameof(fields));
			_values = new object[fields.FieldCount];
			for (int i = 0; i < _values.Length; i++)
			{
				_values[i] = DBNull.Value;
				esriFieldType type = fields.get_Field(i).Type;
				if (type == esriFieldType.esriFieldTypeOID && _oidIndex < 0) _oidIndex = i;
				if (type == esriFieldType.esriFieldTypeGeometry && _shapeIndex < 0) _shapeIndex = i;
			}
		}

		public IFields Fields { get { return _fields; } }
		public IndexedProperty<int, object> Value { get { return new IndexedProperty<int, object>(get_Value, set_Value); } }
		public object get_Value(int Index) { return _values[Index]; }
		public void set_Value(int Index, object Value) { _values[Index] = Value ?? DBNull.Value; }

		public bool HasOID { get { return _oidIndex >= 0; } }

		/// <summary>The OID field's value, or -1 when there is none.</summary>
		public int OID
		{
			get { return _oidIndex < 0 || _values[_oidIndex] is DBNull ? -1 : Convert.ToInt32(_values[_oidIndex]); }
		}

		public IGeometry Shape
		{
			get { return _shapeIndex < 0 ? _shape : _values[_shapeIndex] as IGeometry; }
			set { if (_shapeIndex < 0) _shape = value; else set_Value(_shapeIndex, value); }
		}

		/// <summary>The shape's envelope, or null without a shape.</summary>
		public IEnvelope Extent { get { return Shape?.Envelope; } }
	}
}
