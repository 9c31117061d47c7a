using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting.Lifetime;
using System.Text.RegularExpressions;
using System.Collections;

namespace iAnywhere
{
	/// <summary>
	/// This class holds a single descriptor
	/// </summary>
	internal class Descriptor
	{
		/// <summary>
		/// Values stored in Descriptor.Direction.
		/// </summary>
		public const int INPUT		= 0;
		public const int OUTPUT		= 1;

		public object				Value;
		public iAnywhere.Data.SQLAnywhere.SADbType	Type;
		public int					Direction;
	}

	/// <summary>
	/// This class makes it easy to allocate an array of Descriptors,
	/// set its capacity and count, and get and set array elements
	/// </summary>
	internal class DescriptorCollection
	{
		/// <summary>
		/// Every slot up to capacity gets a Descriptor, so the indexer never returns null below
		/// capacity. Count may be smaller than capacity, and the indexer does not check it.
		/// </summary>
		public DescriptorCollection(int capacity, int count)
		{
			_vals = new Descriptor[capacity];

			for(int i= 0; i < capacity; i++)
				_vals[i] = new Descriptor();

			_count = count;
		}

		public int Count
		{
			get
			{
				return _count;
			}
			set
			{
				// Growing reallocates to exactly the new count. With capacity 4, setting Count to
				// 6 gives length 6 and fresh Descriptors in slots 4 and 5. Shrinking keeps the
				// array.
				int oldCapacity = this.Capacity;
				_count = value;

				// if the new count exceeds the capacity, reallocate the array
				if(_count > _vals.Length)
				{
					Descriptor[] temp = new Descriptor[_count];

					for(int i = 0; i < oldCapacity; i++)
						temp[i] = _vals[i];

					_vals = temp;
				}

				// clear any newly allocated elements
				for (int i = oldCapacity; i < _count; i++)
					_vals[i] = new Descriptor();
			}
		}

		public int Capacity
		{
			get
			{
				return _vals.Length;
			}
		}

		public Descriptor this[int index]
		{
			get
			{
				return _vals[index];
			}
		}

		int _count;
	    Descriptor[] _vals;
	}

	/// <summary>
	/// This class is what we marshal across app domains to call methods
	/// as well as load our classes into another app domain
	/// </summary>
	public class MarshalToAppDomain : MarshalByRefObject 
	{
		/// <summary>
		/// Load a class into this AppDomain's AppDomain
		/// </summary>
		/// <param name="rawAssembly">the assembly file to load passed as an array of bytes</param>
		public void Load(byte[] rawAssembly)
		{
			System.AppDomain.CurrentDomain.Load(rawAssembly);
		}

		/// <summary>
		/// This method calls the method given by the methodName parameter in the class
		/// given by the className and assemblyName parameters and writes the output to textWriter.
		/// </summary>
		/// <param name="assemblyName">the assembly name</param>
		/// <param name="className">the full name of the class</param>
		/// <param name="textWriter">the stream to write output to</param>
		/// <param name="methodName">the name of the method</param>
		/// <param name="args">arguments passed to the method</param>
		/// <returns>output of the method</returns>
		internal object ExecuteMethod(string assemblyName, string className, System.IO.TextWriter textWriter, string methodName, ref object[] args) 
		{
			Type type = FindType (assemblyName, className);

			// redirect default streams to the clrdbsp streams
			Console.SetOut(textWriter);
			Console.SetError(textWriter);
			
			// Only public static methods are found. InvokeMember writes out and ref results back
			// into args, and the caller reads them from there.
			return type.InvokeMember (methodName, BindingFlags.Public | BindingFlags.Static | BindingFlags.InvokeMethod,  
			                          null, null, args);
		}

		/// <summary>
		/// Sets the connection so that it can be used by any methods
		/// </summary>
		/// <param name="conn">SAConnection object</param>
		internal void SetupServerSideConnection(Data.SQLAnywhere.SAConnection conn) 
		{
			Assembly asm = Assembly.GetAssembly(typeof(Data.SQLAnywhere.SAConnection));
			// Loading the provider here puts it in this domain's GetAssemblies list, which
			// FindType searches.
			System.AppDomain.CurrentDomain.Load(asm.FullName);

			// Provider assembly names are tried newest first. The first one loaded in this domain
			// wins.
			Type type = FindType ("iAnywhere.Data.SQLAnywhere.v4.5",
			                      "iAnywhere.SQLAnywhere.Server.SAServerSideConnection");
			if(type == null)
			{
				type = FindType ("iAnywhere.Data.SQLAnywhere.v4.0",
			                      "iAnywhere.SQLAnywhere.Server.SAServerSideConnection");
			}
			if(type == null)
			{
				type = FindType ("iAnywhere.Data.SQLAnywhere.v3.5",
			                      "iAnywhere.SQLAnywhere.Server.SAServerSideConnection");
			}

			type.InvokeMember ("SetConnection", BindingFlags.NonPublic | BindingFlags.Static 
			                   | BindingFlags.InvokeMethod, null, null, new object[] { conn });
		}

		private Type FindType (string assemblyName, string className)
		{
			Assembly[] asmlist = AppDomain.CurrentDomain.GetAssemblies();
			foreach(Assembly asm in asmlist) 
			{
				// The trailing comma makes "Lib" match "Lib, Version=..." but not "Lib.Extra,
				// Version=...".
				if(asm.FullName.StartsWith (assemblyName + ","))
				{
					// Passing true makes GetType throw when the assembly matches but the class is
					// missing. A null return therefore means no assembly matched.
					return asm.GetType (className, true);
				}
			}
			return null;
		}

		/// <summary>
		/// Indicate that this remoting object should live forever
		/// </summary>
		public override Object InitializeLifetimeService() 
		{ 
			// A null lease keeps the proxy held in _marshal valid for as long as the domain lives,
			// however long the gap between calls.
			return null; 
		}
	}

	/// <summary>
	/// This class loads the class and executes it
	/// </summary>
	internal class SAClrClassLoader
	{
		private const int IDS_EE_CLR_INVALID_METHOD_SIGNATURE =17572;
		private const int IDS_EE_CLR_INVALID_TYPE			=17573;
		/// <summary>
		/// Passed to the glue in place of a return type when the signature has none.
		/// </summary>
		private const Data.SQLAnywhere.SADbType NO_TYPE	= (Data.SQLAnywhere.SADbType)(-1);

		private IntPtr _parent;
		private AppDomain _appDomain;
		private MarshalToAppDomain _marshal;
		private ArrayList _loadedAssemblies;
		private Regex _methodMatcher;
		private System.IO.TextWriter _textWriter;
		private bool _setUpConnection;
		private SAClrConn _conn;
		private System.Threading.Thread _myThread;
		private Type  _saRes;

		// DLL imports
		[DllImport (SAClrConsts.c_GlueDll, CharSet=CharSet.Unicode)]
		private static extern IntPtr SAClrGlue_InitLoader(IntPtr sdkHandle);
		[DllImport (SAClrConsts.c_GlueDll, CharSet=CharSet.Unicode)]
		private static extern void SAClrGlue_FiniLoader(IntPtr parent);
		[DllImport (SAClrConsts.c_GlueDll, CharSet=CharSet.Unicode)]
		private static extern IntPtr SAClrGlue_GetConnection(IntPtr parent);
		[DllImport (SAClrConsts.c_GlueDll, CharSet=CharSet.Unicode)]
		private static unsafe extern byte* SAClrGlue_GetAssembly(IntPtr loader,
				string assemblyName, out Int32 assemblySize);
		[DllImport (SAClrConsts.c_GlueDll, CharSet=CharSet.Unicode)]
		private static extern Int32 SAClrGlue_FreeAssembly(IntPtr loader);
		[DllImport (SAClrConsts.c_GlueDll, CharSet=CharSet.Unicode)]
		private static extern Int32 SAClrGlue_GetParameters(IntPtr loader,
				Data.SQLAnywhere.SADbType[] argTypes, int numArgs, Data.SQLAnywhere.SADbType returnType, out IntPtr parmArray);
		[DllImport (SAClrConsts.c_GlueDll, CharSet=CharSet.Unicode)]
		private static extern Int32 SAClrGlue_GetOutputDescriptor(IntPtr parent, out IntPtr parms);
		[DllImport (SAClrConsts.c_GlueDll, CharSet=CharSet.Unicode)]
		private static extern Int32 SAClrGlue_SetOutputDescriptor(IntPtr parent);
		[DllImport (SAClrConsts.c_GlueDll, CharSet=CharSet.Unicode)]
		private static extern Int32 SAClrGlue_SetError(IntPtr parent, string error);
	
		/// <param name="sdkHandle">a handle to the SQL Anywhere SDK</param>
		public SAClrClassLoader(IntPtr sdkHandle) 
		{
		    _parent = SAClrGlue_InitLoader(sdkHandle);
			_appDomain = AppDomain.CreateDomain("");
            // The object lives in the new domain. Every call on _marshal runs there through a
            // proxy.
            _marshal = (MarshalToAppDomain)_appDomain.CreateInstanceAndUnwrap (
                           System.Reflection.Assembly.GetEntryAssembly().FullName, 
					       typeof(MarshalToAppDomain).FullName);
			_loadedAssemblies = new ArrayList();
			// Group 1 takes exactly the first eight characters as the module id. Then come the dll
			// path up to the last "::", the class up to the last dot, the method, the argument
			// list, and any trailing text as the return type.
			// "ABCDEFGHC:\x\Lib.dll::Ns.Cls.Run(int, out string)long" gives "C:\x\Lib.dll",
			// "Ns.Cls", "Run", "int, out string" and "long".
			_methodMatcher = new Regex(@"^(........)(.*)\:\:(.*)\.([^\.]*)\(([^\)]*)\)(.*)");
			_textWriter = new SAClrTextWriter(_parent);
			Assembly asm = Assembly.GetAssembly (typeof (Data.SQLAnywhere.SAConnection));
			_saRes = asm.GetType ("iAnywhere.Data.SQLAnywhere.SARes", true);

			// redirect default streams to the clrdbsp streams
			Console.SetOut(_textWriter);
			Console.SetError(_textWriter);
		}

		public void Dispose() 
		{
			// The connection is cleared inside the child domain before the loader is finished and
			// the domain is unloaded.
			_marshal.SetupServerSideConnection(null);
		    SAClrGlue_FiniLoader(_parent);
			// Unload failures are ignored. The fields below are cleared whether or not the domain
			// went away.
			try {
				AppDomain.Unload(_appDomain);
			} catch (System.Threading.ThreadInterruptedException) {
			} catch (CannotUnloadAppDomainException) {
			} catch(Exception ) {
			}
			_appDomain		= null;
			_loadedAssemblies = null;
			_methodMatcher	= null;
			_textWriter		= null;
			_saRes			= null;
		}
		
 		private String GetResString (int id)
		{
			return (String) _saRes.InvokeMember ("GetString", (BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Static),
			                                     null, null, new object[] {id});
		}
	
		/// <summary>
		/// This method loads the dll and executes the given method
		/// </summary>
		/// <param name="methodSig">the method signature for the method to be executed</param>
		public int Execute(string methodSig) 
		{
			Int32 err = 0;
			try 
			{
				// extract parameters from method signature
				Match match = _methodMatcher.Match(methodSig);
				if (!match.Success) 
				{
					throw new ArgumentException(String.Format(
						GetResString (IDS_EE_CLR_INVALID_METHOD_SIGNATURE), methodSig));
				}
			
				GroupCollection grp = match.Groups;
				String modId		= grp[1].ToString();
				String dllName		= grp[2].ToString();
				String className	= grp[3].ToString();
				String methodName	= grp[4].ToString();
				String argTypeStr	= grp[5].ToString();
				String returnTypeStr = grp[6].ToString();
			
				// load file if not already loaded
				if (!_loadedAssemblies.Contains(dllName)) 
				{
					LoadAssembly(dllName);
				}
			
				// The server connection is fetched once, on the first Execute, and then reused.
				if (!_setUpConnection) 
				{
					SetupServerSideConnection();
				}
	
				Data.SQLAnywhere.SADbType[] argTypes;
				Boolean hasReturn;
				Boolean hasResult;
				ParseArgTypes(argTypeStr, returnTypeStr, out argTypes, out hasReturn, out hasResult);
			
				// argTypes has one entry per written argument plus one for a return type. For
				// "(int, out string)long" it is [Integer, LongVarchar, BigInt]; numArgs is 2 and
				// the return type is argTypes[2].
				int numArgs = argTypes.Length;
				if (hasReturn)
					numArgs--;
				if (hasResult)
					numArgs--;
		
				// The extra last slot receives the reader array, so IDataReader[] is expected as
				// the final parameter.
				object[] args = new object[hasResult ? numArgs + 1 : numArgs];
			
				// get the array of types
				IntPtr parms;
				err = SAClrGlue_GetParameters(_parent, argTypes, numArgs, (hasReturn ? argTypes[argTypes.Length - 1] : 
				                              NO_TYPE), out parms);
				if (err < 0)
					return err;
	
				DescriptorCollection descs = SAClrMain.GetDescriptor(parms);			
			
				// Descriptor count must not exceed the length of args.
				for (int i = 0; i < descs.Count; i++)
					args[i] = ((descs[i].Value == System.DBNull.Value) ? null : descs[i].Value);

				if (hasResult)
				{
					// Readers left open from an earlier call are closed before the array is handed
					// to the method.
					_conn.ResetDataReaders();
					args[args.Length - 1] = _conn.DataReaders;
				}
		
				// look up the method and invoke it
				// Extract the assembly name - remove the path and .dll extension
				Match matcher = Regex.Match (dllName, @".*\\([^\\]*)\.dll$", RegexOptions.IgnoreCase);
				String assemblyName = matcher.Groups[1].ToString();
				
				// set the connection
				_marshal.SetupServerSideConnection(_conn.Connection);
				
				// execute the method
				object result = _marshal.ExecuteMethod (assemblyName, className, _textWriter, methodName, ref args);

				// do a rollback to clean up any transaction state the user may have left around
				using(Data.SQLAnywhere.SACommand cmd = _conn.Connection.CreateCommand())
				{
					if (cmd.Transaction != null)
						cmd.Transaction.Rollback();
				}
				
				// now retrieve the output descriptor for arguments
				err = SAClrGlue_GetOutputDescriptor(_parent, out parms);
				// A zero pointer means no output descriptor; out values and the return value are
				// then not copied back.
				if (parms != IntPtr.Zero)
				{
				
					descs = SAClrMain.GetDescriptor(parms);

					for (int i = 0; i < descs.Count; i++)
					{
						// Every argument is copied back, unchanged inputs included, and each entry
						// is marked INPUT.
						descs[i].Value = args[i];
						descs[i].Direction = Descriptor.INPUT;
					}

					if (hasReturn)
					{
						// The return value goes in the slot just after the arguments.
						descs[numArgs].Value = result;
						descs[numArgs].Direction = Descriptor.INPUT;
					}
				}
	
				if (hasResult)
					_conn.DataReaders = (System.Data.IDataReader[])args[args.Length - 1];

				// set the output descriptor
				err = SAClrGlue_SetOutputDescriptor(_parent);
			}
			catch (Exception ex)
			{
				// InvokeMember wraps the method's own exception, so the innermost one carries the
				// user-facing message.
				Exception current = ex;
				while (current.InnerException != null)
					current = current.InnerException;
				Console.WriteLine(current.StackTrace);
				Console.WriteLine(current.Message);
				SAClrGlue_SetError(_parent, current.Message);
				err = -1;
			}
			return err;
		}

		private void LoadAssembly(string assemblyName) 
		{
			FileInfo fileInfo = new FileInfo(assemblyName);
			long length = fileInfo.Length;

			using (FileStream stream = new FileStream (assemblyName, FileMode.Open, FileAccess.Read))
			{
				BinaryReader reader = new BinaryReader(stream);
				byte[] bytes = reader.ReadBytes((int)length);
				
				_marshal.Load(bytes);
			}
			// The path is recorded only after a successful load, so a failed load is tried again
			// on the next call.
			_loadedAssemblies.Add(assemblyName);
		}

		private void SetupServerSideConnection() 
		{
			IntPtr conn = SAClrGlue_GetConnection(_parent);
			_conn = SAClrMain.GetConnection(conn);
			_setUpConnection = true;
		}

		private Data.SQLAnywhere.SADbType GetTypeFromString(string str) 
		{
			// recognize any of the types we support
			switch (str.ToLower()) 
			{
				case "long":
					return Data.SQLAnywhere.SADbType.BigInt;

				case "byte[]":
					return Data.SQLAnywhere.SADbType.LongBinary;

				case "bool":
					return Data.SQLAnywhere.SADbType.Bit;

				case "datetime":
					return Data.SQLAnywhere.SADbType.DateTime;

				case "double":
					return Data.SQLAnywhere.SADbType.Double;

				case "float":
					return Data.SQLAnywhere.SADbType.Float;

				case "int":
					return Data.SQLAnywhere.SADbType.Integer;

				case "short":
					return Data.SQLAnywhere.SADbType.SmallInt;

				case "decimal":
					return Data.SQLAnywhere.SADbType.Decimal;

				case "string":
					return Data.SQLAnywhere.SADbType.LongVarchar;

				case "byte":
					return Data.SQLAnywhere.SADbType.TinyInt;

				case "guid":
					return Data.SQLAnywhere.SADbType.UniqueIdentifier;

				case "ulong":
					return Data.SQLAnywhere.SADbType.UnsignedBigInt;

				case "uint":
					return Data.SQLAnywhere.SADbType.UnsignedInt;

				case "ushort":
					return Data.SQLAnywhere.SADbType.UnsignedSmallInt;

				default:
					throw new ArgumentException(String.Format(
							GetResString (IDS_EE_CLR_INVALID_TYPE), str));
			} 
		}

		private void ParseArgTypes(string argString, string returnString, out Data.SQLAnywhere.SADbType[] argTypes, out Boolean hasReturn, out Boolean hasResults) 
		{
			argTypes = null;
			hasResults = false;
		
			// Any text after the closing parenthesis counts as a return type; empty means none.
			hasReturn = (returnString != null && returnString.Length > 0);
		
			argString = argString.Trim();
			if (argString.Length > 0) 
			{
				String[] args = argString.Split(",".ToCharArray());
				if (hasReturn) 
				{
					argTypes = new Data.SQLAnywhere.SADbType[args.Length + 1];
				} 
				else 
				{
					argTypes = new Data.SQLAnywhere.SADbType[args.Length];
				}
				for (int i = 0; i < args.Length; i++) 
				{
					String arg = args[i].Trim();
					// This comparison is case-sensitive. The slot for this parameter keeps the
					// default type value.
					if (arg == "IDataReader[]")
					{
						hasResults = true;
					}
					else if (arg.StartsWith("out ") || arg.StartsWith("ref ")) 
					{
						// "out " and "ref " are four characters, and the prefix check is
						// case-sensitive.
						argTypes[i] = GetTypeFromString(arg.Substring(4));
					} 
					else 
					{
						argTypes[i] = GetTypeFromString(arg);
					}
				}
			}
			if (hasReturn) 
			{
				// With no arguments but a return type, the array holds only the return type.
				if (argTypes == null) 
				{
					argTypes = new Data.SQLAnywhere.SADbType[1];
				}
				argTypes[argTypes.Length - 1] = GetTypeFromString(returnString.Trim());
			} 
			else 
			{
				if (argTypes == null) 
				{
					argTypes = new Data.SQLAnywhere.SADbType[0];
				}
			}
		}
		
		/// <summary>
		/// SetThread must have run first, or there is no thread to interrupt.
		/// </summary>
		internal int Interrupt () {
			_myThread.Interrupt();
			return (0);
		}
		
		internal int SetThread (IntPtr currentThread) {
			// Records the managed thread that makes this call, which Interrupt later targets.
			_myThread = System.Threading.Thread.CurrentThread;
			return (0);
		}
	}
}
