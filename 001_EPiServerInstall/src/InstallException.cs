using System;

namespace EPiServer.Install 
{
	/// <summary>
	/// Installation exceptions.
	/// </summary>
	public class InstallException : ApplicationException
	{
		/// <summary>
		/// Initializes an instance of the install exception class.
		/// </summary>
		public InstallException() : base() 
		{}

		/// <summary>
		/// Initializes an instance of the install exception class.
		/// </summary>
		/// <param name="message">Exception message.</param>
		public InstallException(string message) : base(message)
		{}
	}
}
