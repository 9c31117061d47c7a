namespace iAnywhere
{
	/// <summary>
	/// SAClrConsts contains constants used for calling unmanaged C++ methods.
	/// </summary>
	internal sealed class SAClrConsts
	{
		// the name of the unmanaged dll used to make the glue
		public const string c_GlueDll = "dbclrenv12.dll";
	
		/// <summary>
		/// No state.
		/// </summary>
		public SAClrConsts()
		{
		}
	}
}
