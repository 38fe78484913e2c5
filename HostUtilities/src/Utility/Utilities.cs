using System;
using System.IO;

namespace Proxy.Mono.Utility
{
    public class Utilities
    {  
		/// <summary>
		/// Returns true only if the directory exists or can be created and a file can be created in
		/// it.
		/// </summary>
		public static bool IsDirectoryWritableNoThrow(string log_dir)
		{
			// throws if path not existing isn't allowed to be created, even if legal
			try {
				Directory.CreateDirectory (log_dir);
			} catch (Exception) {
				return false;
			}

			// root only can sometimes create a dir, while weak permissions would not allow writing to it
			try {
				string tempFileName = System.IO.Path.GetRandomFileName ();

				// A one-byte-buffer temp file deleted on close proves write access without leaving
				// anything behind.
				using (File.Create (System.IO.Path.Combine (log_dir, tempFileName), 1, FileOptions.DeleteOnClose)) {
				}

				return true;
			} catch (Exception) {
				return false;
			}
		}
    }
}
