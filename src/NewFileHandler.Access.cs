using System;
using System.Web;

namespace GALTARIA
{
	public partial class NewFileHandler
	{
		/// <summary>The user's access to a file (verb 'access').</summary>
		private void AccessFile(HttpContext context)
		{
			throw new NotImplementedException();
		}

		/// <summary>Copies a file into another document slot or record (verb 'copy').</summary>
		private void CopyFile(HttpContext context)
		{
			throw new NotImplementedException();
		}
	}
}
