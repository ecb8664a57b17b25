using System;
using System.Collections.Generic;
using System.Threading;
using SMArchives;
using SMUtilities;

namespace SMProfiles
{
	/// <summary>
	/// A BackedComponent is not associated with XML profile format.  It is 
	/// used internally when to access an alternative profile format.
	/// </summary>
	internal class BackedComponent : Component
	{
		// takes care of actually locating / enumerating files etc.
		private IBackingObject _backing;
		// name and type to return
		private string _name;
		private string _type;
		// are the files populated?
		private bool _populated;
		/// <summary>
		/// Created signaled and auto-reset, so it works as a lock: one WaitOne passes and resets
		/// it, and Set lets the next waiting caller in.
		/// </summary>
		private EventWaitHandle _populatedLock = null;

		/// <summary>
		/// Creates a new component.
		/// </summary>
		/// <param name="type">The type.</param>
		/// <param name="name">The name.</param>
		/// <param name="prepopulate">If set to <c>true</c> prepopulate.</param>
		public BackedComponent( string type, string name, IBackingObject backing, bool prepopulate ) : base(null)
		{
			this._backing = backing;
			this._name = name;
			this._type = type;
			this._populated = false;
			this._populatedLock = new EventWaitHandle (true, EventResetMode.AutoReset);

			// Nothing ever sets this flag, so population started from the constructor cannot be
			// cancelled.
			bool neverCancelled = false;
			if ( prepopulate )
			{
				Populate( ref neverCancelled );
				this._AddFilesFromBackingObject( ref neverCancelled );
			}
		}

		/// <summary>
		/// Replaces the file list on every call. Cancel is checked before each file, so the list
		/// can end partial. A file that fails to add is logged and skipped without stopping the
		/// rest.
		/// </summary>
		private void	_AddFilesFromBackingObject( ref bool cancel )
		{
			this._orderedFiles = new LinkedList<SMFile> ();
			this._filesSize = 0;
			foreach ( SMFile sFile in this._backing.Files() )
			{
				if ( cancel )
					break;
				try
				{
					this.AddSMFile( sFile );
				}
				catch ( Exception x )
				{
					SMLogging.Log ("Backed component '{0}': unable to add file {1}: {2}", this._name, sFile, x);
				}
			}
		}

		public override string Name()
		{
			if ( this._name != null)
				return this._name;
			return base.Name ();
		}

		public override string Type ()
		{
			return this._type;
		}

		public override UInt64 Populate(ref bool cancel)
		{
			// prevent Populate from being called multiple times concurrently
			this._populatedLock.WaitOne ();
			// Once the flag is set, later calls skip the backing object and only return the stored
			// size; a cancelled population is finished by a later call.
			try
			{
				if (!this._populated)
				{
					this._backing.PopulateFiles (ref cancel);
					this._AddFilesFromBackingObject (ref cancel);
					this._populated = !cancel;
				}
			}
			finally
			{
				this._populatedLock.Set ();
			}
			return this._filesSize;
		}

		public override Dictionary<string, object> DictionaryRepresentation()
		{
			Dictionary<string, object> profile = new Dictionary<string, object> ()
			{
				{ "id", this._componentID },
				{ "type", this.Type () },
				{ "name", this.Name () },
				{ "attributes", this._backing.Attributes () },
			};

			// Size and file count are reported only after population, so an unpopulated component
			// does not look empty.
			if (this._populated) {
				profile ["size"] = this._filesSize;
				profile ["files"] = this._orderedFiles.Count;
			}
			return profile;
		}

		public override string ToString()
		{
			return string.Format (" {0} (backed) component", this.Name ());
		}

		/// <summary>
		/// This is called when the current server-worker thread is done servicing
		/// a RestoreCategoryTask so that any file handles/dirty resources can 'saved'.
		/// </summary>
		public override void CleanUpComponent()
		{
			this._backing.CleanUp ();
		}
	}
}
