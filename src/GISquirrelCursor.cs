using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace Seldanix.GISquirrel
{
	/// <summary>
	/// Supplies rows of an external table to ArcObjects one at a time. The constructor already
	/// positions the reader on the first row, so QueryValues and QueryShape read the current row
	/// before NextRecord moves on.
	/// </summary>
	internal class GISquirrelCursor : IPlugInCursorHelper
	{
		#region Members

		/// <summary>
		/// The select list built by BuildSelectList must put the ID at column 0 and the WKB
		/// geometry at column 1. CreateGeometryFromWKB reads the geometry by this ordinal.
		/// </summary>
		private const int ID_COLUMN_ORDINAL = 0;
		private const int GEOM_COLUMN_ORDINAL = 1;

		private const string ESRI_SHAPE_LENGTH_FIELD = "SHAPE_Length";
		private const string ESRI_SHAPE_AREA_FIELD = "SHAPE_Area";

		/// <summary>
		/// The COM HRESULT E_FAIL: unchecked it is -2147467259. NextRecord throws it to mark the
		/// end of the cursor.
		/// </summary>
		private const int E_FAIL = unchecked((int)0x80004005);

		private bool _isFinished;

		private Array _fieldMap;
		private IFields _fields;

		private IDataReader _dataReader;
		private DbFeatureClass _dbFeatureClass;
		private DbBaseClass _db;
		private readonly Int32 S_FALSE = 1;
		private IWkb _wkb;
		#endregion

		#region Constructor

		public GISquirrelCursor(IFields fields, int OID, Array fieldMap, IEnvelope queryEnv, DbFeatureClass dataset, string whereClause)
		{
			try
			{
				_isFinished = false;
				_fields = fields;
				_fieldMap = fieldMap;
				_dbFeatureClass = dataset;

				List<string> sqlfields = GetSelectFields(fields, fieldMap, _dbFeatureClass.ConnectionFile);

				// When this branch is skipped, _dataReader stays null, so NextRecord marks the
				// cursor finished straight away.
				if (!Licence.Instance.EvaluationTimeElapsed)
				{
					_db = DbFactory.CreateDb(_dbFeatureClass.ConnectionFile);
					_db.OpenConnection();
					_dataReader = _db.ReadData(dataset, sqlfields, queryEnv, OID, whereClause);
				}

				// With no reader or no rows, NextRecord throws. The catch below absorbs it, so the
				// cursor is still built, with _isFinished true. Any other failure closes the
				// connection and is thrown on.
				NextRecord();
			}
			catch (Exception)
			{
				if (_db != null)
					_db.CloseConnection();
				if (!_isFinished)
					throw;
			}
		}

		#endregion

		#region Implementation of IPlugInCursorHelper

		/// <summary>
		/// Gets the next row in the cursor.
		/// </summary>
		/// <param name="Row">Row.</param>
		/// <returns></returns>
		public int QueryValues(IRowBuffer Row)
		{
			try
			{
				if (_isFinished)
					return -1;

				// reads from the datareader and writes the row fields

				IField field;

				// Fields 0 and 1 are not written here. The object ID is returned instead, and the
				// shape comes through QueryShape.
				for (int i = 2; i < _fieldMap.GetLength(0); i++)
				{
					// A field map entry of -1 means the field was not requested, so it is not
					// read.
					if (!_fieldMap.GetValue(i).Equals(-1))
					{
						field = Row.Fields.get_Field(i);

						// ensure that we read and write field that are editable only
						if (field.Editable && !(_dataReader[field.AliasName] is DBNull))
						{
							switch (field.Type)
							{
								case esriFieldType.esriFieldTypeSmallInteger:
									Row.set_Value(i, Convert.ToInt16(_dataReader[field.AliasName]));
									break;
								case esriFieldType.esriFieldTypeInteger:
									Row.set_Value(i, Convert.ToInt32(_dataReader[field.AliasName]));
									break;
								case esriFieldType.esriFieldTypeSingle:
									Row.set_Value(i, Convert.ToSingle(_dataReader[field.AliasName]));
									break;
								case esriFieldType.esriFieldTypeDouble:
									Row.set_Value(i, Convert.ToDouble(_dataReader[field.AliasName]));
									break;
								case esriFieldType.esriFieldTypeString:
									Row.set_Value(i, _dataReader[field.AliasName]);
									break;
								case esriFieldType.esriFieldTypeDate:
									Row.set_Value(i, Convert.ToDateTime(_dataReader[field.AliasName]));
									break;
								case esriFieldType.esriFieldTypeOID:
									Row.set_Value(i, Convert.ToInt32(_dataReader[field.AliasName]));
									break;
								case esriFieldType.esriFieldTypeGUID:
									Row.set_Value(i, ((System.Guid)_dataReader[field.AliasName]).ToString("B")); // ESRI GUIDs contain brackets
									break;
								case esriFieldType.esriFieldTypeGlobalID:
									Row.set_Value(i, _dataReader[field.AliasName]);
									break;
								default:
									break;
							}
						}
					}
				}


				// Returns the object ID of the current row, or -1 when finished or on any error.
				// An ID above Int32.MaxValue makes Convert throw, which also gives -1.
				return Convert.ToInt32(_dataReader[_dbFeatureClass.IdColumn]);
			}
			catch (Exception)
			{
				return -1;
			}
		}

		public void QueryShape(IGeometry geometry)
		{
			try
			{
				if (geometry == null)
					return;

				if (_isFinished)
				{
					geometry.SetEmpty();
					return;
				}

				CreateGeometryFromWKB(geometry);
			}
			catch (Exception)
			{
				geometry.SetEmpty();
			}
		}

		/// <summary>
		/// Gets whether the cursor has no more rows.
		/// </summary>
		/// <returns></returns>
		public bool IsFinished()
		{
			return _isFinished;
		}
		#endregion

		/// <summary>
		/// Moves to the next row in the cursor.
		/// </summary>
		[DebuggerNonUserCode]
		[DebuggerHidden]
		public void NextRecord()
		{
			// Each call advances one row. After the last row, the reader and the connection are
			// closed once, and later calls return without doing anything.
			if (_dataReader == null)
			{
				_isFinished = true;
				throw new System.Runtime.InteropServices.COMException("End of SQL Server 2008 Spatial Plugin cursor", E_FAIL);
			}

			if (_isFinished)
				return;

			// Running out of rows is reported by throwing, not by a return value, so callers must
			// expect the exception.
			if (!_dataReader.Read())
			{
				_dataReader.Close();
				_db.CloseConnection();

				_isFinished = true;
				throw new System.Runtime.InteropServices.COMException("End of SQL Server 2008 Spatial Plugin cursor", E_FAIL);
			}
		}

		/// <summary>
		/// Builds the list of fields to specify in the select part of the query.
		/// </summary>
		/// <param name="fields">Layer fields collection.</param>
		/// <param name="fieldMap">Field mapping between layer fields index and table field index.</param>
		/// <param name="connectionFile">Connection used to create the database access object.</param>
		/// <returns>The fields list.</returns>
		private List<string> GetSelectFields(IFields fields, Array fieldMap, ConnectionFile connectionFile)
		{
			try
			{
				if (_db == null)
					_db = DbFactory.CreateDb(connectionFile);

				return _db.BuildSelectList(fieldMap, fields, _dbFeatureClass, ID_COLUMN_ORDINAL, GEOM_COLUMN_ORDINAL, ESRI_SHAPE_LENGTH_FIELD, ESRI_SHAPE_AREA_FIELD);
			}
			catch (Exception)
			{
				return new List<string>();
			}
		}

		/// <summary>
		/// Creates a geometry from a Well Known Binary (WKB) byte array.
		/// </summary>
		/// <param name="geometry">A Geometry.</param>
		private void CreateGeometryFromWKB(IGeometry geometry)
		{
			// A zero-length geometry makes buffer[0] throw, and so does a length above
			// Int32.MaxValue through Convert. QueryShape turns either failure into an empty
			// geometry.
			byte[] buffer = null;
			long bytes = 0;

			try
			{
				// Get the number of bytes in the result (DbGeometry)
				bytes = _dataReader.GetBytes(GEOM_COLUMN_ORDINAL, 0, null, 0, 0);

				// Create an appropriately sized array for the stream buffer
				buffer = new byte[Convert.ToInt32(bytes)];

				// Get the Byte stream from the datareader
				_dataReader.GetBytes(GEOM_COLUMN_ORDINAL, 0, buffer, 0, Convert.ToInt32(bytes));

				//Create IWkb interface to turn bytes into geometry
				_wkb = (IWkb)geometry;

				int byteCount = Convert.ToInt32(bytes);

				_wkb.ImportFromWkb(ref byteCount, ref buffer[0]);

				// Repair self-intersceting and duplicate vertexes paths that are not allowed.
				geometry = EditingUtilities.RepairGeometry(geometry);
			}
			catch
			{
				throw;
			}
		}
	}
}
