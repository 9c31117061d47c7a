/*
 * Exercises SAClr.exe end to end. Each test starts it under Mono, writes a connect line and then
 * pipe-separated request lines to its standard input, and checks the reply lines that appear in
 * its output. A status of 0 means success, and -1 is followed by an SQLSTATE or preceded by an
 * error line. Effects on the database are checked afterwards by opening the SQLite file directly
 * through Query.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using iAnywhere.Data.SQLAnywhere;
using Mono.Data.Sqlite;
using Xunit;

/// <summary>
/// Each test runs SAClr.exe under Mono, with the glue stand-in reading the request lines
/// </summary>
public class ClrTests
{
	/// <summary>
	/// Each test appends a method signature and then its arguments after "|". For example,
	/// "Scale(int, out string, ref double)long|3|NULL|1.5" passes 3, NULL and 1.5.
	/// </summary>
	private const string Methods = @"call|.\example\bin\Debug\net48\Example.dll::Example.Methods.";

	private const string CreateNames = "exec|CREATE TABLE names (name VARCHAR(40))";
	private const string Names = "SELECT group_concat(name) FROM names";

	/// <summary>
	/// Four levels up from the test binaries is the working directory, from which both src/bin and
	/// the .\example assembly path resolve.
	/// </summary>
	private static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));

	private static string Connect(string db)
	{
		return "connect|test|" + db + "|dba|sql|test";
	}

	/// <summary>
	/// Connects to a new database, sends the requests and returns what the program printed within a minute
	/// </summary>
	private static string Run(params string[] requests)
	{
		// GetTempFileName creates an empty file, which SQLite opens as an empty database.
		return RunOn(Path.GetTempFileName(), requests);
	}

	private static string RunOn(string db, params string[] requests)
	{
		ProcessStartInfo info = new ProcessStartInfo("mono", Path.Combine("src", "bin", "Debug", "net48", "SAClr.exe"));
		info.WorkingDirectory = Root;
		info.UseShellExecute = false;
		info.RedirectStandardInput = true;
		info.RedirectStandardOutput = true;
		// This setting makes Mono resolve Windows-style paths such as the backslashed assembly
		// path.
		info.EnvironmentVariables["MONO_IOMAP"] = "all";
		using (Process process = Process.Start(info))
		{
			process.StandardInput.WriteLine(Connect(db));
			foreach (string request in requests)
				process.StandardInput.WriteLine(request);
			// Closing input ends the request stream. Output is read asynchronously so that a full
			// pipe cannot stall the program before WaitForExit. After a kill, Result still holds
			// whatever was printed.
			process.StandardInput.Close();
			Task<string> output = process.StandardOutput.ReadToEndAsync();
			if (!process.WaitForExit(60000))
				process.Kill();
			return output.Result;
		}
	}

	/// <summary>
	/// The first column of the first row that the query gives on the database file
	/// </summary>
	private static object Query(string db, string sql)
	{
		using (SqliteConnection conn = new SqliteConnection("Data Source=" + db))
		{
			conn.Open();
			SqliteCommand cmd = conn.CreateCommand();
			cmd.CommandText = sql;
			return cmd.ExecuteScalar();
		}
	}

	[Fact]
	public void CallCopiesOutRefAndReturnValues()
	{
		// With factor 3 and value 1.5, value becomes 4.5 and the method returns 3 * 1000 = 3000.
		// Out 0 echoes the in argument 3. NULL reaches Greet as null, so Greet returns "was null".
		string output = Run(Methods + "Scale(int, out string, ref double)long|3|NULL|1.5",
			Methods + "Greet(string)string|NULL");
		Assert.Contains("out 0 3\nout 1 scaled by 3\nout 2 4.5\nreturn 3000\ncall 0\n", output);
		Assert.Contains("out 0 NULL\nreturn was null\ncall 0\n", output);
	}

	[Fact]
	public void ConsoleOutputReachesTheServer()
	{
		Assert.Contains("hello, world\n", Run(Methods + "Greet(string)string|world"));
	}

	[Fact]
	public void StaticsLastForTheConnection()
	{
		string db = Path.GetTempFileName();
		// The expected count runs 1, 2 and then restarts at 1 after the reconnect, so the static
		// lasts only as long as its connection.
		string output = RunOn(db, Methods + "Count()int", Methods + "Count()int", "disconnect", Connect(db), Methods + "Count()int");
		Assert.Contains("return 1\ncall 0\nreturn 2\ncall 0\ndisconnect 0\nconnect 0 \nreturn 1\ncall 0\n", output);
	}

	[Fact]
	public void BadSignatureUnknownTypeAndThrowingMethodEndInError()
	{
		string output = Run("call|no signature", Methods + "Count(money)int", Methods + "Fail(string)|on purpose");
		// Each expected message is a SARes format with its argument filled in, followed by call
		// -1.
		Assert.Contains("error Invalid CLR method signature: 00000001no signature\ncall -1\n", output);
		Assert.Contains("error Unsupported CLR type: money\ncall -1\n", output);
		Assert.Contains("error on purpose\ncall -1\n", output);
	}

	[Fact]
	public void ExecChangesTheDatabase()
	{
		string db = Path.GetTempFileName();
		Assert.Contains("exec 0 \nexec 0 \n", RunOn(db, CreateNames, "exec|INSERT INTO names VALUES ('x')"));
		Assert.Equal("x", Query(db, Names));
	}

	[Fact]
	public void RefusedStatementOrDatabaseGivesSqlState()
	{
		Assert.Contains("exec -1 42000\n", Run("exec|INSERT INTO nowhere VALUES (1)"));
		// SAException maps SQLite's Error code to 42000 and CantOpen to 08001.
		Assert.Contains("connect -1 08001\n", RunOn("/nonexistent/x.db"));
	}

	[Fact]
	public void MethodRunsItsOwnSql()
	{
		string db = Path.GetTempFileName();
		RunOn(db, CreateNames, Methods + "AddName(string)|from a method");
		Assert.Equal("from a method", Query(db, Names));
	}

	[Fact]
	public void TransactionLeftOpenIsRolledBackAfterTheCall()
	{
		string db = Path.GetTempFileName();
		// The row added inside the transaction left open is rolled back, so only the later insert
		// remains.
		RunOn(db, CreateNames, Methods + "AddNameAndLeave(string)|rolled back", "exec|INSERT INTO names VALUES ('after')");
		Assert.Equal("after", Query(db, Names));
	}

	[Fact]
	public void FetchPullsTheResultSetIntoATable()
	{
		string db = Path.GetTempFileName();
		string output = RunOn(db, Methods + "Rows(IDataReader[])", "describe", "exec|CREATE TABLE rows (id INTEGER, name VARCHAR(40))",
			"fetch|INSERT INTO rows VALUES (?, ?)|0", "describe");
		// The name column has MaxLength 40000 in Rows, yet it is expected to be described with
		// 32767.
		Assert.Contains(string.Format("resultset 0 2\ncolumn id {0} -1 1\ncolumn name {1} 32767 1\n",
			(int)SADbType.Integer, (int)SADbType.LongVarchar), output);
		// The second describe finds no further result set, so it reports -1 with zero columns. The
		// NULL in row 2 arrives in the table as a real NULL.
		Assert.Contains("fetch 0 \nresultset -1 0\n", output);
		Assert.Equal("1:one,2:NULL,3:three", Query(db, "SELECT group_concat(id || ':' || ifnull(name, 'NULL')) FROM rows"));
	}

	[Fact]
	public void ResultSetAndReturnValueGoBackTogether()
	{
		// The return value is printed before the result set is described.
		Assert.Contains("return 3\ncall 0\nresultset 0 2\n", Run(Methods + "CountedRows(IDataReader[])int", "describe"));
	}

	[Fact]
	public void RefusedFetchGivesSqlState()
	{
		Assert.Contains("fetch -1 42000\n", Run(Methods + "Rows(IDataReader[])", "fetch|INSERT INTO nowhere VALUES (?, ?)|0"));
	}

	[Fact]
	public void InterruptEndsTheRunningCall()
	{
		string output = Run(Methods + "Wait()", "interrupt", Methods + "Count()int");
		// The sleep ends with ThreadInterruptedException's message. The next call still runs, and
		// its static counter starts again at 1.
		Assert.Contains("error Thread was interrupted from a waiting state.\ncall -1\nreturn 1\ncall 0\n", output);
	}
}
