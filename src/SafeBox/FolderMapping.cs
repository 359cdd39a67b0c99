/*
 * Pairs a local folder with a remote location and an on/off flag; the properties and the
 * Activate/Deactivate methods all read and write the same public fields.
 */
using System;

namespace SafeBox
{
	public class FolderMapping
	{
		public string	remote;
		public string	local;
		public bool		active;
		public DateTime	added;
		public int		locationId;

		/// <summary>
		/// Starts active; added and locationId are not set by either constructor, so they keep
		/// their defaults (DateTime.MinValue and 0) until assigned directly.
		/// </summary>
		public FolderMapping(string local, string remote)
		{
			this.local = local;
			this.remote = remote;
			active = true;
		}

		public FolderMapping(string local, string remote, bool active)
		{
			this.local = local;
			this.remote = remote;
			this.active = active;
		}

		public void Activate()
		{
			active = true;
		}

		public void Deactivate()
		{
			active = false;
		}

		public bool Active
		{
			get
			{
				return active;
			}
			set
			{
				active = value;
			}
		}

		public string Remote
		{
			get
			{
				return remote;
			}
			set
			{
				remote = value;
			}
		}

		public string Local
		{
			get
			{
				return local;
			}
			set
			{
				local = value;
			}
		}
	}
}
