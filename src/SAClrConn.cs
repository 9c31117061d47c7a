/*
 * Wraps one server-side SAConnection for the native host, which opens it, runs statements on it
 * and walks the data readers a user method hands back, one result set at a time. Every method
 * returns 0 on success; the ones that talk to the database catch SAException, return -1 and pass
 * out the first error's SQLSTATE, otherwise an empty string. The reader array and the
 * _nextDataReader cursor are shared state: DescribeNextResultSet reports the reader at the cursor,
 * ExecuteImmediateUsingResultSet advances it once a reader is used up, and ResetDataReaders closes
 * the rest and rewinds it to 0.
 */
using System;
using System.Data;
using System.Text;
using iAnywhere.Data.SQLAnywhere;
using System.Reflection;


namespace iAnywhere
{
	// used to hand the column types back to the implementation
	internal struct ManagedColDesc
	{
		/// <summary>
		/// Holds an SADbType cast to int, taken from ConvertTypeToSAType, so it is -1 when the
		/// column's .NET type has no mapping.
		/// </summary>
		public Int32 Type;
		public Int16 Len;
		public Boolean Nullable;
		public String Name;
	}

	/// <summary>
	/// This class encapsulates the connection object
	/// </summary>
	internal sealed class SAClrConn
	{
		private const SADbType NoType = (SADbType)(-1);

		private SAConnection _conn;
		/// <summary>
		/// The DataReaders setter can replace this whole array, so its length is not always 100.
		/// </summary>
		IDataReader[] _dataReaders = new IDataReader[100];
		/// <summary>
		/// Cursor into _dataReaders for the result set being described or consumed.
		/// </summary>
		int _nextDataReader;

		public SAClrConn(out string sqlstate)
		{
			Init (out sqlstate);
		}

		public SAConnection Connection
		{
			get
			{
				return _conn;
			}
		}

		// Called when we are initializing the dll
		public int Init(out string sqlstate)
		{
			sqlstate = "";
			return 0;
		}

		// Called when we close the dll
		public int Fini(out string sqlstate)
		{
			sqlstate = "";
			ResetDataReaders();
			_dataReaders = null;

			if(_conn != null)
			{
				// mark this as not being a server side connection, so when it gets close
				// it doesn't accidentally delete itself
				Type type = _conn.GetType();
				// Reflection is needed because the property is non-public; this reverses the true
				// set in Connect before the connection is closed.
				type.InvokeMember("IsServerSideConnection",
					BindingFlags.NonPublic | BindingFlags.SetProperty | BindingFlags.Instance, null, _conn, new object[]{false});
				_conn.Close();
				_conn.Dispose();
				_conn = null;
			}
			return 0;// success
		}

		public int Connect(string eng, string dbn, string uid, string pwd, string name, out string sqlstate)
		{
			try
			{
				// With inputs a, b, c, d, e this yields
				// "eng=a;dbn=b;uid=c;pwd=d;con=e;pooling=false"; values are appended exactly as
				// given.
				StringBuilder strb = new StringBuilder();
				strb.Append("eng=");
				strb.Append(eng);
				strb.Append(";dbn=");
				strb.Append(dbn);
				strb.Append(";uid=");
				strb.Append(uid);
				strb.Append(";pwd=");
				strb.Append(pwd);
				strb.Append(";con=");
				strb.Append(name);
				// this is insurance
				strb.Append(";pooling=false");

				_conn = new SAConnection(strb.ToString());

				// mark this as a server side connection
				Type type = _conn.GetType();
				type.InvokeMember("IsServerSideConnection",
					BindingFlags.NonPublic | BindingFlags.SetProperty | BindingFlags.Instance, null, _conn, new object[]{true});

				_conn.Open();
			}
			catch(SAException ex)
			{
				// Only the first error in the collection supplies the SQLSTATE.
				sqlstate = ex.Errors[0].SqlState;
				return -1;
			}
			sqlstate = "";
			return 0; // success
		}

		public int ExecuteImmediate(string stmtText, out string sqlstate)
		{
			sqlstate = "";
			try
			{
				using (SACommand cmd = _conn.CreateCommand())
				{
					cmd.CommandText = stmtText;
					cmd.Prepare();
					// ExecuteNonQuery discards any rows the statement produces.
					cmd.ExecuteNonQuery();
				}
			}
			catch(SAException ex)
			{
				sqlstate = ex.Errors[0].SqlState;
				return -1;
			}
			return 0;
		}

		public IDataReader[] DataReaders
		{
			get
			{
				return _dataReaders;
			}
			set
			{
				_dataReaders = value;
			}
		}

		public int ExecuteImmediateUsingResultSet(string stmtText, IntPtr readerIndex, out string sqlstate)
		{
			sqlstate = "";
			try
			{
				// readerIndex is the handle DescribeNextResultSet returned, cast back to an array
				// index.
				IDataReader reader = _dataReaders[(int)readerIndex];			

				using (SACommand cmd = _conn.CreateCommand())
				{
					cmd.CommandText = stmtText;
					cmd.Prepare();

					// Binds one unnamed positional input parameter per column of the source
					// reader.
					for(int i=0; i < reader.FieldCount; i++)
					{
						SAParameter param = cmd.CreateParameter();
						param.Direction = ParameterDirection.Input;
						cmd.Parameters.Add(param);
					}

					// Runs the statement once per row, so 3 rows of 2 columns mean 3 executions
					// binding 2 values each.
					while(reader.Read())
					{
						for(int i=0; i < reader.FieldCount; i++)
						{
							cmd.Parameters[i].Value = reader.GetValue(i);
						}
						cmd.ExecuteNonQuery();
					}
				
					// see if there is another result set
					if (!reader.NextResult()) 
					{
						reader.Close();
						// While the reader still has another result set it stays in its slot, so
						// the next DescribeNextResultSet describes that set.
						_dataReaders[_nextDataReader] = null;
						_nextDataReader ++;
					}
				}
			}
			catch(SAException ex)
			{
				sqlstate = ex.Errors[0].SqlState;
				return -1;
			}
			return 0;
		}

		/// <summary>
		/// An empty array or an empty slot is reported as zero columns with handle -1 rather than
		/// as an error.
		/// </summary>
		public int DescribeNextResultSet(out int numCols, out ManagedColDesc[] types, out IntPtr dataReaderHandle, out string sqlstate)
		{
			sqlstate = "";
			if (_dataReaders == null) {
				numCols = 0;
				types = null;
				dataReaderHandle = (IntPtr)(-1);
				return 0;
			}
			IDataReader reader = _dataReaders[_nextDataReader];
			if (reader == null) {
				numCols = 0;
				types   = null;
				dataReaderHandle = (IntPtr)(-1);
				return 0;
			}
			numCols = reader.FieldCount;
			types = new ManagedColDesc[numCols];
			DataTable datatable = reader.GetSchemaTable();
			for(int i=0; i < numCols; i++)
			{
				types[i].Type = (Int32)ConvertTypeToSAType((Type)datatable.Rows[i]["DataType"]);
				// Clamped to fit Int16, so a column size of 2147483647 is reported as 32767.
				types[i].Len = (Int16)Math.Min((int)datatable.Rows[i]["ColumnSize"], Int16.MaxValue);
				types[i].Nullable = (bool)datatable.Rows[i]["AllowDBNull"];
				types[i].Name = (String)datatable.Rows[i]["ColumnName"];
			}

			dataReaderHandle = (IntPtr) _nextDataReader;
			return 0;
		}

		private SADbType ConvertTypeToSAType(Type type)
		{
			// Any type not listed here, Guid included, falls through to NoType.
			if(type == typeof(byte))
				return SADbType.TinyInt;
			else if(type == typeof(Int16))
				return SADbType.SmallInt;
			else if(type == typeof(UInt16))
				return SADbType.UnsignedSmallInt;
			else if(type == typeof(Int32))
				return SADbType.Integer;
			else if(type == typeof(UInt32))
				return SADbType.UnsignedInt;
			else if(type == typeof(Int64))
				return SADbType.BigInt;
			else if(type == typeof(UInt64))
				return SADbType.UnsignedBigInt;
			else if(type == typeof(decimal))
				return SADbType.Decimal;
			else if(type == typeof(string))
				return SADbType.LongVarchar;
			else if(type == typeof(byte[]))
				return SADbType.LongBinary;
			else if(type == typeof(DateTime))
				return SADbType.DateTime;
			else if(type == typeof(float))
				return SADbType.Float;
			else if(type == typeof(double))
				return SADbType.Double;
			else if(type == typeof(Boolean))
				return SADbType.Bit;
			else
				return NoType;
		}

		public int AllocateDescriptor(out DescriptorCollection output, int numArgs, int numArgsUsed, out string sqlstate)
		{
			// numArgs sets the capacity and numArgsUsed the count of the new collection.
			output = new DescriptorCollection(numArgs, numArgsUsed);
			sqlstate = "";
			return 0;
		}

		public int FreeDescriptor(DescriptorCollection desc, out string sqlstate)
		{
			sqlstate = "";
			return 0;
		}

		public int DescribeParameter(DescriptorCollection desc, int index, int dir, int type, out string sqlstate)
		{
			// type and dir are stored unchecked; dir is compared against Descriptor.INPUT and
			// OUTPUT by callers.
			desc[index].Type = (SADbType)type;
			desc[index].Direction = dir;
			sqlstate = "";
			return 0;
		}

		internal void ResetDataReaders() 
		{
			// Only slots from the cursor onward are closed; earlier slots are left as they are.
			for(int i=_nextDataReader; i < _dataReaders.Length; i++)
			{
				if (_dataReaders[i] != null)
				{
					_dataReaders[i].Close();
					_dataReaders[i] = null;
				}
			}
			_nextDataReader = 0;
		}
	}
}
