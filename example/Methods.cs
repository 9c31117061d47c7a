using System;
using System.Data;
using System.Threading;
using iAnywhere.Data.SQLAnywhere;
using iAnywhere.SQLAnywhere.Server;

namespace Example
{
	/// <summary>
	/// CLR methods as a user writes them, for EXTERNAL NAME '.\example\bin\Debug\net48\Example.dll::Example.Methods.…'
	/// </summary>
	public static class Methods
	{
		private static int _calls;

		/// <summary>
		/// In, out and ref arguments and a return value
		/// </summary>
		public static long Scale(int factor, out string text, ref double value)
		{
			value = value * factor;
			text = "scaled by " + factor;
			return factor * 1000L;
		}

		/// <summary>
		/// Writes to the console; a NULL argument arrives as null
		/// </summary>
		public static string Greet(string name)
		{
			Console.WriteLine("hello, " + (name ?? "nobody"));
			return name == null ? "was null" : name.ToUpper();
		}

		/// <summary>
		/// Counts the calls on this connection in a static
		/// </summary>
		public static int Count()
		{
			return ++_calls;
		}

		public static void Fail(string message)
		{
			throw new InvalidOperationException(message);
		}

		/// <summary>
		/// Runs its own SQL on the server-side connection, the value as a parameter
		/// </summary>
		public static void AddName(string name)
		{
			SACommand cmd = SAServerSideConnection.Connection.CreateCommand();
			cmd.CommandText = "INSERT INTO names VALUES (?)";
			SAParameter param = cmd.CreateParameter();
			param.Value = name;
			cmd.Parameters.Add(param);
			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// Leaves a transaction open, which is rolled back after the call
		/// </summary>
		public static void AddNameAndLeave(string name)
		{
			SAServerSideConnection.Connection.BeginTransaction();
			AddName(name);
		}

		/// <summary>
		/// Hands back one result set: two columns, one of them a long string, and three rows, one
		/// of them holding a NULL
		/// </summary>
		public static void Rows(IDataReader[] results)
		{
			DataTable table = new DataTable();
			table.Columns.Add("id", typeof(int));
			table.Columns.Add("name", typeof(string)).MaxLength = 40000;
			table.Rows.Add(1, "one");
			table.Rows.Add(2, DBNull.Value);
			table.Rows.Add(3, "three");
			results[0] = table.CreateDataReader();
		}

		/// <summary>
		/// Hands back the result set of Rows and the number of its rows
		/// </summary>
		public static int CountedRows(IDataReader[] results)
		{
			Rows(results);
			return 3;
		}

		/// <summary>
		/// Waits far longer than a call may, until the server interrupts it
		/// </summary>
		public static void Wait()
		{
			Thread.Sleep(TimeSpan.FromHours(1));
		}
	}
}
