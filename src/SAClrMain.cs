/*
 * Starts the CLR external environment by filling a struct with one delegate per call that the glue
 * can make back into managed code, then handing it to SAClrGlue_Serve and returning that
 * function's result as the exit code. Connections, descriptor collections and loaders cross to the
 * glue as GCHandle IntPtrs. NewConnection, AllocateDescriptor and NewLoader allocate such a
 * handle, the Get helpers resolve it on each later call, and Fini, FreeDescriptor and Dispose free
 * it, so each handle is freed once, by its matching call, and is not passed in again afterwards.
 * Descriptor values cross as invariant-culture text, with null standing for SQL NULL.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using iAnywhere.Data.SQLAnywhere;

namespace iAnywhere
{
	/// <summary>
	/// This class starts the CLR external environment: it hands the glue the calls that the server
	/// makes into managed code and lets the glue serve. Objects cross to the glue as GCHandle
	/// IntPtrs, and descriptor values as text in the invariant culture (binary as Base64).
	/// </summary>
	internal sealed class SAClrMain
	{
		/// <summary>
		/// Each delegate type fixes one callback signature. The out sqlstate parameters are filled
		/// on the managed side and read by the glue once the call returns.
		/// </summary>
		private delegate IntPtr NewCall();
		private delegate IntPtr HandleCall(IntPtr handle);
		private delegate Int32 IntCall(IntPtr handle);
		private delegate Int32 PairCall(IntPtr handle, IntPtr other);
		private delegate Int32 TextCall(IntPtr handle, string text);
		private delegate Int32 ConnectCall(IntPtr conn, string eng, string dbn, string uid, string pwd, string name, out string sqlstate);
		private delegate Int32 ExecCall(IntPtr conn, string stmtText, out string sqlstate);
		private delegate Int32 FetchCall(IntPtr conn, string stmtText, IntPtr readerIndex, out string sqlstate);
		private delegate Int32 DescribeCall(IntPtr conn, out Int32 numCols, out IntPtr types, out IntPtr dataReaderHandle);
		private delegate IntPtr AllocateCall(IntPtr conn, Int32 numArgs, Int32 numArgsUsed);
		private delegate Int32 DescribeParameterCall(IntPtr conn, IntPtr desc, Int32 index, Int32 dir, Int32 type);
		private delegate void SetValueCall(IntPtr desc, Int32 index, string text);
		private delegate string GetValueCall(IntPtr desc, Int32 index);

		/// <summary>
		/// The calls handed to the glue, in the order that it reads them
		/// </summary>
		[StructLayout (LayoutKind.Sequential)]
		private struct Calls
		{
			/// <summary>
			/// Because the layout is sequential, moving, inserting or removing a field shifts the
			/// position of every later callback the glue reads.
			/// </summary>
			public NewCall NewConnection;
			public ConnectCall Connect;
			public IntCall Fini;
			public ExecCall ExecuteImmediate;
			public FetchCall ExecuteImmediateUsingResultSet;
			public DescribeCall DescribeNextResultSet;
			public AllocateCall AllocateDescriptor;
			public DescribeParameterCall DescribeParameter;
			public PairCall FreeDescriptor;
			public SetValueCall SetValue;
			public GetValueCall GetValue;
			public HandleCall NewLoader;
			public TextCall Execute;
			public PairCall SetThread;
			public IntCall Interrupt;
			public IntCall Dispose;
		}

		/// <summary>
		/// Holds the delegates for as long as the glue may call them
		/// </summary>
		private static Calls _calls;

		[DllImport (SAClrConsts.c_GlueDll, CharSet=CharSet.Unicode)]
		private static extern Int32 SAClrGlue_Serve(ref Calls calls);

		/// <summary>
		/// All sixteen fields are set before Serve runs, because a null delegate would reach the
		/// glue as a null function pointer.
		/// </summary>
		public static int Main(string[] args)
		{
			_calls.NewConnection = NewConnection;
			_calls.Connect = Connect;
			_calls.Fini = Fini;
			_calls.ExecuteImmediate = ExecuteImmediate;
			_calls.ExecuteImmediateUsingResultSet = ExecuteImmediateUsingResultSet;
			_calls.DescribeNextResultSet = DescribeNextResultSet;
			_calls.AllocateDescriptor = AllocateDescriptor;
			_calls.DescribeParameter = DescribeParameter;
			_calls.FreeDescriptor = FreeDescriptor;
			_calls.SetValue = SetValue;
			_calls.GetValue = GetValue;
			_calls.NewLoader = NewLoader;
			_calls.Execute = Execute;
			_calls.SetThread = SetThread;
			_calls.Interrupt = Interrupt;
			_calls.Dispose = Dispose;
			return SAClrGlue_Serve(ref _calls);
		}

		/// <summary>
		/// The handle must still be live and must hold the type being cast to. A handle that holds
		/// some other object makes the cast throw InvalidCastException.
		/// </summary>
		internal static DescriptorCollection GetDescriptor(IntPtr handle)
		{
			return (DescriptorCollection)GCHandle.FromIntPtr(handle).Target;
		}

		internal static SAClrConn GetConnection(IntPtr handle)
		{
			return (SAClrConn)GCHandle.FromIntPtr(handle).Target;
		}

		private static SAClrClassLoader GetLoader(IntPtr handle)
		{
			return (SAClrClassLoader)GCHandle.FromIntPtr(handle).Target;
		}

		/// <summary>
		/// A normal, unpinned handle keeps the object alive until FreeHandle runs. The IntPtr is an
		/// opaque token, not the object's address.
		/// </summary>
		private static IntPtr ToHandle(object target)
		{
			return GCHandle.ToIntPtr(GCHandle.Alloc(target));
		}

		/// <summary>
		/// Frees the handle and returns the object that it held
		/// </summary>
		private static object FreeHandle(IntPtr handle)
		{
			// Target is read before Free, because the handle cannot be used once it is freed.
			GCHandle gcHandle = GCHandle.FromIntPtr(handle);
			object target = gcHandle.Target;
			gcHandle.Free();
			return target;
		}

		/// <summary>
		/// The glue receives only the handle. The sqlstate from the constructor is not passed on.
		/// </summary>
		private static IntPtr NewConnection()
		{
			string sqlstate;
			return ToHandle(new SAClrConn(out sqlstate));
		}

		private static Int32 Connect(IntPtr conn, string eng, string dbn, string uid, string pwd, string name, out string sqlstate)
		{
			return GetConnection(conn).Connect(eng, dbn, uid, pwd, name, out sqlstate);
		}

		/// <summary>
		/// The handle is freed before Fini runs, and the local reference keeps the object reachable
		/// for that call.
		/// </summary>
		private static Int32 Fini(IntPtr conn)
		{
			string sqlstate;
			return ((SAClrConn)FreeHandle(conn)).Fini(out sqlstate);
		}

		private static Int32 ExecuteImmediate(IntPtr conn, string stmtText, out string sqlstate)
		{
			return GetConnection(conn).ExecuteImmediate(stmtText, out sqlstate);
		}

		private static Int32 ExecuteImmediateUsingResultSet(IntPtr conn, string stmtText, IntPtr readerIndex, out string sqlstate)
		{
			return GetConnection(conn).ExecuteImmediateUsingResultSet(stmtText, readerIndex, out sqlstate);
		}

		/// <summary>
		/// The column descriptions go to the glue in one block that it frees, names included
		/// </summary>
		private static Int32 DescribeNextResultSet(IntPtr conn, out Int32 numCols, out IntPtr types, out IntPtr dataReaderHandle)
		{
			// The block holds numCols structures laid out back to back, with column i at offset i
			// * size. For example, the two-column result set of Rows takes 2 * size bytes. The
			// cols array must have at least numCols entries. fDeleteOld is false because the
			// memory is freshly allocated.
			string sqlstate;
			ManagedColDesc[] cols;
			Int32 err = GetConnection(conn).DescribeNextResultSet(out numCols, out cols, out dataReaderHandle, out sqlstate);
			int size = Marshal.SizeOf(typeof(ManagedColDesc));
			types = Marshal.AllocCoTaskMem(size * numCols);
			for (int i = 0; i < numCols; i++)
				Marshal.StructureToPtr(cols[i], types + i * size, false);
			return err;
		}

		/// <summary>
		/// The returned handle stays live until FreeDescriptor frees it.
		/// </summary>
		private static IntPtr AllocateDescriptor(IntPtr conn, Int32 numArgs, Int32 numArgsUsed)
		{
			string sqlstate;
			DescriptorCollection output;
			GetConnection(conn).AllocateDescriptor(out output, numArgs, numArgsUsed, out sqlstate);
			return ToHandle(output);
		}

		private static Int32 DescribeParameter(IntPtr conn, IntPtr desc, Int32 index, Int32 dir, Int32 type)
		{
			string sqlstate;
			return GetConnection(conn).DescribeParameter(GetDescriptor(desc), index, dir, type, out sqlstate);
		}

		private static Int32 FreeDescriptor(IntPtr conn, IntPtr desc)
		{
			string sqlstate;
			// The handle is freed first, and the collection it held is then handed to the
			// connection for release.
			return GetConnection(conn).FreeDescriptor((DescriptorCollection)FreeHandle(desc), out sqlstate);
		}

		/// <summary>
		/// Sets a descriptor's value from text, in the type that DescribeParameter set; null is SQL NULL
		/// </summary>
		private static void SetValue(IntPtr desc, Int32 index, string text)
		{
			// Null is tested first, so SQL NULL never reaches a conversion. Binary text is Base64
			// and GUIDs are parsed directly. Every other type converts through ToType in the
			// invariant culture, so a Double descriptor given "1.5" holds 1.5 whatever the current
			// culture is.
			Descriptor d = GetDescriptor(desc)[index];
			if (text == null)
				d.Value = DBNull.Value;
			else if (d.Type == SADbType.LongBinary)
				d.Value = Convert.FromBase64String(text);
			else if (d.Type == SADbType.UniqueIdentifier)
				d.Value = new Guid(text);
			else
				d.Value = Convert.ChangeType(text, ToType(d.Type), CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// A descriptor's value as text, null for SQL NULL
		/// </summary>
		private static string GetValue(IntPtr desc, Int32 index)
		{
			// Byte arrays are tested first because Convert.ToString would give the array's type
			// name rather than its contents. A double 4.5 comes back as "4.5".
			object value = GetDescriptor(desc)[index].Value;
			if (value is byte[])
				return Convert.ToBase64String((byte[])value);
			return (value == null || value == DBNull.Value) ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// LongBinary and UniqueIdentifier are handled in SetValue before this is called. Those
		/// two, LongVarchar and any type without a case here map to string.
		/// </summary>
		private static Type ToType(SADbType type)
		{
			switch (type)
			{
				case SADbType.BigInt:
					return typeof(long);
				case SADbType.Bit:
					return typeof(bool);
				case SADbType.DateTime:
					return typeof(DateTime);
				case SADbType.Decimal:
					return typeof(decimal);
				case SADbType.Double:
					return typeof(double);
				case SADbType.Float:
					return typeof(float);
				case SADbType.Integer:
					return typeof(int);
				case SADbType.SmallInt:
					return typeof(short);
				case SADbType.TinyInt:
					return typeof(byte);
				case SADbType.UnsignedBigInt:
					return typeof(ulong);
				case SADbType.UnsignedInt:
					return typeof(uint);
				case SADbType.UnsignedSmallInt:
					return typeof(ushort);
				default:
					return typeof(string);
			}
		}

		/// <summary>
		/// The loader keeps the glue's handle that it is given. The handle returned here is
		/// released by Dispose.
		/// </summary>
		private static IntPtr NewLoader(IntPtr sdkHandle)
		{
			return ToHandle(new SAClrClassLoader(sdkHandle));
		}

		/// <summary>
		/// Execute, SetThread and Interrupt only resolve the loader handle and return the loader's
		/// own status.
		/// </summary>
		private static Int32 Execute(IntPtr loader, string methodSig)
		{
			return GetLoader(loader).Execute(methodSig);
		}

		private static Int32 SetThread(IntPtr loader, IntPtr currentThread)
		{
			return GetLoader(loader).SetThread(currentThread);
		}

		private static Int32 Interrupt(IntPtr loader)
		{
			return GetLoader(loader).Interrupt();
		}

		private static Int32 Dispose(IntPtr loader)
		{
			((SAClrClassLoader)FreeHandle(loader)).Dispose();
			// Whenever Dispose returns normally the glue is told 0.
			return 0;
		}
	}
}
