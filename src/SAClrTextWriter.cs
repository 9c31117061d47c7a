using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace iAnywhere
{
	/// <summary>
	/// This class sends what is written to it to the glue, for the loader given by _parent
	/// </summary>
	internal class SAClrTextWriter : TextWriter
	{
		private IntPtr _parent;

		[DllImport (SAClrConsts.c_GlueDll, CharSet=CharSet.Unicode)]
		private static extern void SAClrGlue_WriteText(IntPtr parent, string text);

		/// <param name="parent">the glue's handle of the loader</param>
		public SAClrTextWriter(IntPtr parent)
		{
			_parent = parent;
		}

		public override Encoding Encoding
		{
			get
			{
				return Encoding.Unicode;
			}
		}

		public override void Write(char value)
		{
			Write(value.ToString());
		}

		public override void Write(char[] buffer, int index, int count)
		{
			Write(new String(buffer, index, count));
		}

		public override void Write(string value)
		{
			SAClrGlue_WriteText(_parent, value);
		}
	}
}
