/*
 * Declares the callback signature taking a sender and MessageEventArgs.
 */
namespace EPiServer.Install
{
	public delegate void MessageEventHandler(object sender, MessageEventArgs p);
}
