using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Configuration.Install;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>
	/// A temp folder and an install context, as a setup program gives its installers. Mono's
	/// InstallContext writes no log file, so its log goes to the console, which is captured here.
	/// </summary>
	public sealed class Scratch : IDisposable
	{
		public readonly string Dir = Path.Combine(Path.GetTempPath(), "t" + Guid.NewGuid().ToString("N"));
		private readonly StringWriter _log = new StringWriter();
		private readonly TextWriter _console = Console.Out;

		public Scratch()
		{
			Directory.CreateDirectory(Dir);
			Console.SetOut(_log);
		}

		public string this[string name] => Path.Combine(Dir, name);

		public string Write(string name, string text)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(this[name]));
			File.WriteAllText(this[name], text);
			return this[name];
		}

		/// <summary>Parameters as "name=value"; set after parsing, since Mono's parser lowercases values.</summary>
		public InstallContext Context(params string[] parameters)
		{
			var context = new InstallContext(null, new[] { "logtoconsole=true" });
			foreach (string parameter in parameters)
				context.Parameters[parameter.Substring(0, parameter.IndexOf('='))] = parameter.Substring(parameter.IndexOf('=') + 1);
			return context;
		}

		public string Log => _log.ToString();

		/// <summary>
		/// Runs installers as the framework's TransactedInstaller runs its children: Install each
		/// (a parent before its own children), then Commit each; on a failure, Rollback each that was
		/// started and rethrow. Mono's Installer base runs no children, so the walk is done here.
		/// </summary>
		public void RunChain(InstallContext context, params Installer[] installers)
		{
			var started = new List<Installer>();
			try
			{
				Walk(installers, context, i => { started.Add(i); i.Install(new Hashtable()); });
			}
			catch
			{
				started.Reverse();
				foreach (Installer i in started)
					i.Rollback(new Hashtable());
				throw;
			}
			Walk(installers, context, i => i.Commit(new Hashtable()), childrenFirst: true);
		}

		static void Walk(IEnumerable<Installer> installers, InstallContext context, Action<Installer> action, bool childrenFirst = false)
		{
			foreach (Installer i in installers)
			{
				i.Context = context;
				if (!childrenFirst)
					action(i);
				Walk(i.Installers.Cast<Installer>(), context, action, childrenFirst);
				if (childrenFirst)
					action(i);
			}
		}

		public void Dispose()
		{
			Console.SetOut(_console);
			foreach (string f in Directory.GetFiles(Dir, "*", SearchOption.AllDirectories))
				File.SetAttributes(f, FileAttributes.Normal);
			Directory.Delete(Dir, true);
		}
	}
}
