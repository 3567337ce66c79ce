/*
 * Defines PatchException and two subclasses of it, so one catch of PatchException receives all
 * three types while a handler can still single out either subclass.
 */
using System;

namespace ellania
{
	class PatchException : Exception
	{
		public PatchException ()
		{
			
		}
		public PatchException (string message) : base (message)
		{
		}
		/// <summary>
		/// Passes the causing exception to the base class as InnerException, so its type and stack
		/// trace survive the rethrow.
		/// </summary>
		public PatchException (string message, Exception inner) : base (message, inner)
		{
		}
	}

	class RemoteDataDownloadingException : PatchException
	{
		public RemoteDataDownloadingException ()
		{
			
		}
		public RemoteDataDownloadingException (string message) : base (message)
		{
		}
		public RemoteDataDownloadingException (string message, Exception inner) : base (message, inner)
		{
		}
	}

	class UnserializeDataException : PatchException
	{
		public UnserializeDataException ()
		{

		}
		public UnserializeDataException (string message) : base (message)
		{
		}
		public UnserializeDataException (string message, Exception inner) : base (message, inner)
		{
		}
	}

}
