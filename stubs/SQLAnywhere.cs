// Stand-in for the ADO.NET provider that the CLR external environment imports (assembly
// iAnywhere.Data.SQLAnywhere.v4.5): only the members that the environment and its methods call,
// handing on to Mono.Data.Sqlite. The database is the SQLite file named by dbn.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Runtime.Serialization;
using Mono.Data.Sqlite;

namespace iAnywhere.Data.SQLAnywhere
{
	/// <summary>
	/// The types of parameters and columns
	/// </summary>
	public enum SADbType
	{
		BigInt,
		Bit,
		DateTime,
		Decimal,
		Double,
		Float,
		Integer,
		LongBinary,
		LongVarchar,
		SmallInt,
		TinyInt,
		UniqueIdentifier,
		UnsignedBigInt,
		UnsignedInt,
		UnsignedSmallInt
	}

	/// <summary>
	/// One error of an SAException
	/// </summary>
	[Serializable]
	public sealed class SAError
	{
		internal SAError(string sqlState)
		{
			SqlState = sqlState;
		}

		public string SqlState { get; private set; }
	}

	/// <summary>
	/// An error that SQLite reported, with its SQLSTATE
	/// </summary>
	[Serializable]
	public sealed class SAException : Exception
	{
		internal SAException(SqliteException ex) : base(ex.Message)
		{
			string sqlState = "HY000";
			if (ex.ErrorCode == SQLiteErrorCode.Error)
				sqlState = "42000";
			else if (ex.ErrorCode == SQLiteErrorCode.CantOpen)
				sqlState = "08001";
			Errors = new SAError[] { new SAError(sqlState) };
		}

		private SAException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}

		public SAError[] Errors { get; private set; }
	}

	/// <summary>
	/// A connection to the SQLite file named by dbn
	/// </summary>
	public sealed class SAConnection : Component
	{
		private SqliteConnection _conn;
		internal SATransaction _transaction;

		public SAConnection(string connectionString)
		{
			DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
			builder.ConnectionString = connectionString;
			_conn = new SqliteConnection("Data Source=" + builder["dbn"]);
		}

		/// <summary>
		/// A server-side connection stays open when Close is called on it
		/// </summary>
		internal bool IsServerSideConnection { get; set; }

		public void Open()
		{
			try
			{
				_conn.Open();
			}
			catch (SqliteException ex)
			{
				throw new SAException(ex);
			}
		}

		public void Close()
		{
			if (!IsServerSideConnection)
				_conn.Close();
		}

		public SATransaction BeginTransaction()
		{
			_transaction = new SATransaction(this, _conn.BeginTransaction());
			return _transaction;
		}

		public SACommand CreateCommand()
		{
			return new SACommand(this, _conn.CreateCommand());
		}
	}

	/// <summary>
	/// A statement on an SAConnection
	/// </summary>
	public sealed class SACommand : Component
	{
		private SAConnection _conn;
		private SqliteCommand _cmd;
		private SAParameterCollection _parameters;

		internal SACommand(SAConnection conn, SqliteCommand cmd)
		{
			_conn = conn;
			_cmd = cmd;
			_parameters = new SAParameterCollection(cmd.Parameters);
		}

		public string CommandText
		{
			get { return _cmd.CommandText; }
			set { _cmd.CommandText = value; }
		}

		public SAParameterCollection Parameters
		{
			get { return _parameters; }
		}

		/// <summary>
		/// The transaction that the connection has open, null when none is
		/// </summary>
		public SATransaction Transaction
		{
			get { return _conn._transaction; }
		}

		public SAParameter CreateParameter()
		{
			return new SAParameter(_cmd.CreateParameter());
		}

		public void Prepare()
		{
			_cmd.Prepare();
		}

		public int ExecuteNonQuery()
		{
			try
			{
				return _cmd.ExecuteNonQuery();
			}
			catch (SqliteException ex)
			{
				throw new SAException(ex);
			}
		}

		/// <summary>
		/// Releases SQLite's statement along with the command
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
				_cmd.Dispose();
			base.Dispose(disposing);
		}
	}

	/// <summary>
	/// A value for a ? placeholder, in the order of the placeholders
	/// </summary>
	public sealed class SAParameter : MarshalByRefObject
	{
		internal SqliteParameter _param;

		internal SAParameter(SqliteParameter param)
		{
			_param = param;
		}

		public ParameterDirection Direction
		{
			get { return _param.Direction; }
			set { _param.Direction = value; }
		}

		public object Value
		{
			get { return _param.Value; }
			set { _param.Value = value; }
		}
	}

	/// <summary>
	/// The parameters of an SACommand
	/// </summary>
	public sealed class SAParameterCollection : MarshalByRefObject
	{
		private SqliteParameterCollection _params;
		private List<SAParameter> _list = new List<SAParameter>();

		internal SAParameterCollection(SqliteParameterCollection parameters)
		{
			_params = parameters;
		}

		public SAParameter this[int index]
		{
			get { return _list[index]; }
		}

		public int Add(SAParameter value)
		{
			_list.Add(value);
			return _params.Add(value._param);
		}
	}

	/// <summary>
	/// The transaction that an SAConnection has open
	/// </summary>
	public sealed class SATransaction : MarshalByRefObject
	{
		private SAConnection _conn;
		private SqliteTransaction _transaction;

		internal SATransaction(SAConnection conn, SqliteTransaction transaction)
		{
			_conn = conn;
			_transaction = transaction;
		}

		public void Rollback()
		{
			_transaction.Rollback();
			_conn._transaction = null;
		}
	}

	/// <summary>
	/// The messages that the loader asks for by id
	/// </summary>
	internal static class SARes
	{
		public static string GetString(int id)
		{
			switch (id)
			{
				case 17572:
					return "Invalid CLR method signature: {0}";
				case 17573:
					return "Unsupported CLR type: {0}";
			}
			return null;
		}
	}
}

namespace iAnywhere.SQLAnywhere.Server
{
	using iAnywhere.Data.SQLAnywhere;

	/// <summary>
	/// The connection back to the server that CLR methods run their SQL on; the loader sets it
	/// </summary>
	public static class SAServerSideConnection
	{
		private static SAConnection _connection;

		public static SAConnection Connection
		{
			get { return _connection; }
		}

		internal static void SetConnection(SAConnection conn)
		{
			_connection = conn;
		}
	}
}
