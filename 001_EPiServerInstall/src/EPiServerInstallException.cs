using System;
using System.Runtime.Serialization;

namespace EPiServer.Install {
	/// <summary>
	/// Use when the setup process fails. This exception halts the setup process and lets the user take action to fix the problem.
	/// <seealso cref="EPiServerInstallException" />
	/// </summary>
	[Serializable]
	public class EPiServerInstallException : Exception {
		/// <summary>
		/// Creates a new EPiServerInstallException instance with the specified error message.
		/// </summary>
		/// <param name="msg">The error message to display to the user when setup halts.</param>
		public EPiServerInstallException(string msg)
			: base(msg) {
		}


		/// <summary>
		/// Creates a new EPiServerInstallException instance from the specified serialization info and serialization context.
		/// </summary>
		/// <param name="info">The SerializationInfo that holds the serialized object data about the exception being thrown.</param>
		/// <param name="context">The StreamingContext that contains contextual information about the source or destination.</param>
		public EPiServerInstallException(SerializationInfo info, StreamingContext context)
			: base(info, context) {
		}
	}
}
