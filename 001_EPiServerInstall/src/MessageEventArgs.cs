using System;

namespace EPiServer.Install
{
	/// <summary>
	/// The setters let handlers change the message and count after the event is raised.
	/// </summary>
	[Serializable]
	public class MessageEventArgs : EventArgs
	{
		private int _messageCount;
		private string _message = string.Empty;

		/// <summary>
		/// Ininitializes an instance of a message event args class.
		/// </summary>
		/// <param name="message">Installation status message.</param>
		/// <param name="count">Installation progress in percentage.</param>
		public MessageEventArgs(string message, int count)
		{
			_message = message;
			_messageCount = count;
		}

		/// <summary>
		/// Installation status message.
		/// </summary>
		public string Message
		{
			get
			{
				return _message;
			}
			set
			{
				_message = value;
			}
		}

		/// <summary>
		/// Installation progress in percentage.
		/// </summary>
		public int MessageCount
		{
			get
			{
				return _messageCount;
			}
			set
			{
				_messageCount = value;
			}
		}
	}
}
