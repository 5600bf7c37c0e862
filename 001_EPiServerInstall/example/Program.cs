using System;
using System.Collections;
using System.Configuration.Install;
using EPiServer.Install;

// Installs SOURCE as DESTINATION and merges UPDATE (a .xmlupdate file) into the file beside it,
// as one transaction, printing the install log.
//   mono Example.exe SOURCE DESTINATION UPDATE.xmlupdate
class Program
{
	static int Main(string[] args)
	{
		if (args.Length != 3)
		{
			Console.Error.WriteLine("usage: Example SOURCE DESTINATION UPDATE.xmlupdate");
			return 2;
		}
		var chain = new TransactedInstaller { Context = new InstallContext(null, new[] { "logtoconsole=true" }) };
		chain.Installers.Add(new FileInstaller(args[0], args[1]));
		chain.Installers.Add(new XmlUpdateInstaller(args[2], args[2]));

		// Mono's Installer base runs no children, so the chain's children are run here in the
		// framework's order: Install each, then Commit each, or Rollback all on a failure.
		var states = new Hashtable();
		try
		{
			foreach (Installer child in chain.Installers)
			{
				child.Context = chain.Context;
				var state = new Hashtable();
				states[child] = state;
				child.Install(state);
			}
		}
		catch (Exception e)
		{
			chain.Context.LogMessage("Install failed, rolling back: " + e.Message);
			foreach (Installer child in chain.Installers)
				if (states.Contains(child))
					child.Rollback((IDictionary)states[child]);
			return 1;
		}
		foreach (Installer child in chain.Installers)
			child.Commit((IDictionary)states[child]);
		return 0;
	}
}
