/*
 * Copies one source file over a destination and keeps a ".bak" copy of any earlier file, which
 * Rollback restores and Commit deletes. A destination ending in "_template.css" or "_template.js"
 * also has its non-template counterpart renamed with a "removed_" prefix, and Rollback renames it
 * back. Destinations with the same CRC32 as the source are left untouched, and read-only ones make
 * Install throw. _haveExistingDestination tells Rollback to delete a file that did not exist
 * before.
 */
using System;
using System.IO;
using System.Data.SqlClient;
using System.Data.Common;
using System.Configuration.Install;
using System.Security.Cryptography;
using System.Web;
using System.Collections;
using Microsoft.Win32;
using EPiServer.BaseLibrary.IO;
using ElektroPost.Win32;

namespace EPiServer.Install
{
	/// <summary>
	/// Takes care of backing up and restoring files within an installation process.
	/// Can handle rollback and commit.
	/// </summary>
	public class FileInstaller : Installer
	{
		private const string moveFilePrefix = "removed_";
 
		string _sourceFile;
		string _destinationFile;
		string _destinationFileTemp;
		bool _haveExistingDestination;
		string _movedFileOrg; 
		string _movedFileNew;
		string[] templateExtensions = new string[] { "_template.css", "_template.js" };

		/// <summary>Constructor
		/// </summary>
		/// <param name="sourceFile">The file to be installed.</param>
		/// <param name="destinationFile">The location the file is installed to.</param>
		public FileInstaller( string sourceFile, string destinationFile )
		{
			_sourceFile = sourceFile;
			_destinationFile = destinationFile;
			_destinationFileTemp = destinationFile + ".bak";
			// Starts true and is cleared only when Install finds no destination, so a Rollback
			// after a skip or an early throw never deletes a file that was already there.
			_haveExistingDestination = true;
		}

		/// <summary>Get the destination file
		/// </summary>
		public string DestinationFile
		{
			get{ return _destinationFile; }
		}

		/// <summary>Install
		/// </summary>
		/// <param name="savedState">.</param>
		/// <returns>None</returns>
		public override void Install(System.Collections.IDictionary savedState)
		{
			base.Install (savedState);

			foreach( string templateExtension in templateExtensions )  { 
				if( this._destinationFile.EndsWith( templateExtension ) )
				{
					this.Context.LogMessage( string.Format("Found template file \"{0}\"", _destinationFile) );
					// Strips the template suffix and keeps its extension, e.g.
					// "dir\styles_template.css" gives "dir\styles.css", which is then moved to
					// "dir\removed_styles.css".
					string moveFileOrg = this._destinationFile.Substring(0,this._destinationFile.Length-templateExtension.Length) + Path.GetExtension( templateExtension );
					if( File.Exists( moveFileOrg ) )
					{
						string moveFileNew = Path.GetDirectoryName(moveFileOrg)+@"\"+moveFilePrefix+Path.GetFileName(moveFileOrg);
						this.Context.LogMessage( string.Format("Renaming non-template file \"{0}\"", moveFileOrg) );
						File.Move( moveFileOrg, moveFileNew );
						// Only these paths are remembered, so Rollback can move the file back.
						_movedFileOrg = moveFileOrg;
						_movedFileNew = moveFileNew;
					}
				}
			}
			if( File.Exists( _destinationFile ) )
			{
				// The rename above has already happened even when the copy is skipped as
				// identical.
				if( IsAlreadyCorrectFile() )
				{
					this.Context.LogMessage( string.Format("Skipping upgrade of file \"{0}\", already identical with source.", _destinationFile) );
					return;
				}

				if( IsDestinationReadOnly() )
					throw new System.UnauthorizedAccessException( string.Format("The file \"{0}\" is read-only", this._destinationFile) );

				this.Context.LogMessage( string.Format("Temporary backing up file \"{0}\" to \"{1}\"", _destinationFile, _destinationFileTemp) );
				// Overwrites any stale ".bak" left from an earlier run.
				File.Copy( _destinationFile, _destinationFileTemp, true );
			}
			else
			{
				this._haveExistingDestination = false;
			}
			this.Context.LogMessage( string.Format("Copying file \"{0}\" to \"{1}\"", _sourceFile, _destinationFile) );
			File.Copy( _sourceFile, _destinationFile, true );
			// File.Copy keeps the source's last write time; this stamps the install time instead,
			// and is skipped when the copied file is read-only.
			if( !this.IsDestinationReadOnly() )
				File.SetLastWriteTime( this._destinationFile, DateTime.Now );
		}

		public override void Commit(System.Collections.IDictionary savedState)
		{
			base.Commit (savedState);
			// A backup exists only if Install replaced an existing, different file.
			if( File.Exists( _destinationFileTemp ) )
			{
				this.Context.LogMessage( string.Format("Removing backed up file \"{0}\"", _destinationFileTemp) );
				File.Delete( _destinationFileTemp );
			}
		}

		public override void Rollback(System.Collections.IDictionary savedState)
		{
			base.Rollback (savedState);
			// Undoes the template rename first, before the destination is restored.
			if( this._movedFileOrg != null && this._movedFileNew != null )
			{
				File.Move( this._movedFileNew, this._movedFileOrg );
			}
			if( File.Exists( _destinationFileTemp ) )
			{
				this.Context.LogMessage( string.Format("Restoring file \"{0}\" to its original state", _destinationFile ) );
				// The new file is deleted before the backup is copied back, then the backup is
				// removed.
				if( File.Exists( _destinationFile ) )
				{
					File.Delete( _destinationFile );
				}
				File.Copy( _destinationFileTemp, _destinationFile, true );
				File.Delete( _destinationFileTemp );
			}
			// For a file that did not exist before Install, rollback means deleting what was
			// copied.
			if( !this._haveExistingDestination )
			{
				this.Context.LogMessage( string.Format("Removing added file \"{0}\", did not exist before installation", _destinationFile ) );
				if( File.Exists( _destinationFile ) )
				{
					File.Delete( _destinationFile );
				}
			}
		}

		/// <summary>
		/// Determines wether the destination file has read-only access or not
		/// </summary>
		/// <returns>True if the destination file is read-only, otherwise false</returns>
		/// <remarks>
		/// This requires FileIOPermission (needs administrator rights to verify)
		/// </remarks>
		public bool IsDestinationReadOnly()
		{
			if( File.Exists( this._destinationFile ) )
			{
				FileAttributes attrib = File.GetAttributes( this._destinationFile );
				// True only when the ReadOnly bit is set; a missing file counts as not read-only.
				return (((attrib & FileAttributes.ReadOnly)) == FileAttributes.ReadOnly);
			}
			return false;
		}

		/// <summary>
		/// Determines if the current assigned destination file is the same as the assigned source file
		/// </summary>
		/// <returns>True, the files are the same</returns>
		private bool IsAlreadyCorrectFile()
		{
			try
			{
				FileInfo source = new FileInfo(this._sourceFile);
				FileInfo destination = new FileInfo(this._destinationFile);
				// Equal CRC32 values count as identical; any failure, such as a missing or locked
				// file, returns false, so the copy goes ahead.
				return (Crc32.GetCrc32(source) == Crc32.GetCrc32(destination));
			}
			catch
			{
				return false;
			}
		}
	}
}
