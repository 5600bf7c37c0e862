// Plain stand-in for Windows file security (SIDs, security descriptors, DACLs). Descriptors are kept
// in memory per full path; accounts are the three well-known groups and the two site accounts that
// the metabase stand-in reports, and any other name fails as an account lookup does.
using System;
using System.Collections.Generic;
using System.IO;

namespace ElektroPost.Win32.Security
{
	[Flags]
	public enum AccessType
	{
		R = 0x120089,
		W = 0x120116,
		ReadExecute = 0x1200A9,
		Modify = 0x1301BF,
		Full = 0x1F01FF
	}

	[Flags]
	public enum AceFlags
	{
		ObjectInherit = 0x1,
		ContainerInherit = 0x2
	}

	public enum SE_OBJECT_TYPE
	{
		FileObject = 1
	}

	[Flags]
	public enum SECURITY_INFORMATION : uint
	{
		Dacl = 0x4,
		ProtectedDACL = 0x80000000
	}

	public class Sid
	{
		private readonly string _name;

		/// <summary>
		/// Only these five names resolve, ignoring case; Windows resolves any account the machine
		/// or its domain knows, and such accounts throw here.
		/// </summary>
		public Sid(string accountName)
		{
			foreach (string known in KnownAccounts())
				if (string.Equals(known, accountName, StringComparison.OrdinalIgnoreCase))
					_name = known;
			if (_name == null)
				throw new ArgumentException("No mapping between account names and security IDs was done: " + accountName);
		}

		private static string[] KnownAccounts()
		{
			return new string[] { @"BUILTIN\Administrators", "Everyone", @"BUILTIN\Users",
				"IUSR_" + Environment.MachineName, "IWAM_" + Environment.MachineName };
		}

		public string CanonicalName
		{
			get { return _name; }
		}

		public static bool operator ==(Sid a, Sid b)
		{
			return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
		}

		public static bool operator !=(Sid a, Sid b)
		{
			return !(a == b);
		}

		public override bool Equals(object obj)
		{
			Sid other = obj as Sid;
			return !ReferenceEquals(other, null) && other._name == _name;
		}

		public override int GetHashCode()
		{
			return _name.GetHashCode();
		}
	}

	public static class Sids
	{
		public static Sid Admins { get { return new Sid(@"BUILTIN\Administrators"); } }
		public static Sid World { get { return new Sid("Everyone"); } }
		public static Sid Users { get { return new Sid(@"BUILTIN\Users"); } }
	}

	public class Ace
	{
		public Ace(Sid sid, AccessType access, AceFlags flags)
		{
			Sid = sid;
			AccessType = access;
			Flags = flags;
		}

		public Sid Sid { get; private set; }
		public AccessType AccessType { get; private set; }
		public AceFlags Flags { get; private set; }
	}

	public class AceAccessAllowed : Ace
	{
		public AceAccessAllowed(Sid sid, AccessType access, AceFlags flags) : base(sid, access, flags) { }
	}

	public class Dacl
	{
		private readonly List<Ace> _aces = new List<Ace>();

		public int AceCount
		{
			get { return _aces.Count; }
		}

		public Ace GetAce(int index)
		{
			return _aces[index];
		}

		public void AddAce(Ace ace)
		{
			_aces.Add(ace);
		}

		public void RemoveAces(Sid sid)
		{
			_aces.RemoveAll(a => a.Sid == sid);
		}
	}

	public class SecurityDescriptor : IDisposable
	{
		private static readonly Dictionary<string, Dacl> _stored = new Dictionary<string, Dacl>();
		private Dacl _dacl;
		private bool _disposed;

		/// <summary>The descriptor last stored for an existing file or folder; an empty DACL at first.</summary>
		public static SecurityDescriptor GetFileSecurity(string path)
		{
			// Gives what this process last stored, empty at first, where Windows reads the file's
			// own DACL, inherited entries included.
			if (!File.Exists(path) && !Directory.Exists(path))
				throw new FileNotFoundException("The system cannot find the file specified", path);
			Dacl stored, dacl = new Dacl();
			lock (_stored)
				if (_stored.TryGetValue(Path.GetFullPath(path), out stored))
					for (int n = 0; n < stored.AceCount; n++)
						dacl.AddAce(stored.GetAce(n));
			return new SecurityDescriptor { _dacl = dacl };
		}

		public Dacl Dacl
		{
			get { return _dacl; }
		}

		public void SetDacl(Dacl dacl)
		{
			_dacl = dacl;
		}

		/// <summary>
		/// The object type and flags are ignored and the DACL is kept as given, so inheritable
		/// entries never reach child files or folders, unlike Windows.
		/// </summary>
		public void SetNamedSecurityInfo(string path, SE_OBJECT_TYPE type, SECURITY_INFORMATION info)
		{
			if (_disposed)
				throw new ObjectDisposedException("SecurityDescriptor");
			if (!File.Exists(path) && !Directory.Exists(path))
				throw new FileNotFoundException("The system cannot find the file specified", path);
			lock (_stored)
				_stored[Path.GetFullPath(path)] = _dacl;
		}

		/// <summary>Releases the descriptor, as the native one is freed: it can't be written after this.</summary>
		public void Dispose()
		{
			_disposed = true;
		}
	}
}
