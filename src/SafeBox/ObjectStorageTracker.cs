/*
 * Keeps sync bookkeeping in a SQLite file: a key/value properties table, a syncs table that pairs
 * two storage locations under a small integer id, and an update_list table with each object's
 * size, modification time, MD5 and last-touched time, per sync and per storage side (0 or 1). The
 * constructor opens the one shared connection and creates the tables, so it must run before any
 * other method, and Dispose closes it. CreateSync hands out the sync id that the object methods
 * key on. SetObjectInformation copies the matching location from syncs into each update_list row,
 * so the sync row has to exist first. Rows whose updated time is before a cutoff can be listed
 * with GetEntriesOlderThan and purged with DeleteEntriesOlderThan.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.SQLite;

namespace SafeBox
{
	public class ObjectStorageTracker : IDisposable
	{
		/// <summary>
		/// One update_list row in memory: syncName is the object's name relative to the sync, and
		/// objectInfo carries size, time and md5 with a mask telling which of them are known.
		/// </summary>
		public class ObjectTrackingInfo
		{
			public SynchObjectInfo	objectInfo;
			public int				storageId;
			public int				syncId;
			public string			syncName;

			public ObjectTrackingInfo(int syncId, string syncName, int storageId, SynchObjectInfo objectInfo)
			{
				this.storageId = storageId;
				this.objectInfo = objectInfo;
				this.syncId = syncId;
				this.syncName = syncName;
			}
		}

		public ObjectStorageTracker(string trackingDatabasePath)
		{
			SQLiteConnectionStringBuilder	csb = new SQLiteConnectionStringBuilder();
			// Persist journal mode keeps the rollback journal file between transactions instead of
			// deleting it.
			csb.JournalMode = SQLiteJournalModeEnum.Persist;
			csb.DataSource = trackingDatabasePath;

			dc = new SQLiteConnection(csb.ConnectionString);
			dc.Open();

			SQLiteCommand	cmd;

			cmd = dc.CreateCommand();
			cmd.CommandText = "CREATE TABLE IF NOT EXISTS `properties` (\n" +
				"	key			TEXT,\n" +
				"	value		TEXT,\n" +
				"	primary key (key)\n" +
				");\n";
			cmd.ExecuteNonQuery();

			cmd = dc.CreateCommand();
			cmd.CommandText = "CREATE TABLE IF NOT EXISTS `syncs` (\n" +
				"	syncId		INT,\n" +
				"	storage_0	TEXT NOT NULL,\n" +
				"	storage_1	TEXT NOT NULL,\n" +
				"	primary key (syncId)\n" +
				");\n";
			cmd.ExecuteNonQuery();

			cmd = dc.CreateCommand();
			// The unique key on (syncId, storageId, name) is what lets INSERT OR REPLACE in
			// SetObjectInformation overwrite an object's earlier row instead of adding a second
			// one.
			cmd.CommandText = "CREATE TABLE IF NOT EXISTS `update_list` (\n" +
				"	syncId			INT,\n" +
				"	storageId		INT,\n" +
				"	name            TEXT NOT NULL,\n" +
				"	storage_name    TEXT NOT NULL,\n" +
				"	size			INT,\n" +
				"	lastModified	DATETIME,\n" +
				"	md5				TEXT,\n" +
				"	updated			DATETIME,\n" +
				"	unique (syncId, storageId, name)\n" +
				");\n";
			cmd.ExecuteNonQuery();

			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// Errors from Close are swallowed so that disposing never throws.
		/// </summary>
		public void	Dispose()
		{
			try
			{
				dc.Close();
			}
			catch (Exception)
			{
			}
		}

		// This method ensures that a sync record is present between two storages.  If none is found, a new one is
		// created.
		public void	CreateSync(string storage0Location, bool isStorage0CaseSensitive, string storage1Location, bool isStorage1CaseSensitive,
			out int syncId, out bool newSyncId)
		{
			// -1 means no match yet; the read loop stops at the first row that matches.
			syncId = -1;

			int				maxIdFound = 0;
			List<int>		idsFound = new List<int>();
			SQLiteCommand	cmd = dc.CreateCommand();
			cmd.CommandText = "SELECT * FROM `syncs`";

			SQLiteDataReader	r = cmd.ExecuteReader();

			while (r.Read())
			{
				int idFound = r.GetInt32(0);

				idsFound.Add(idFound);

				string	currentStorage0 = r.GetString(1);
				string	currentStorage1 = r.GetString(2);

				// Each side is compared with its own case rule, e.g. "C:\Data" matches a stored
				// "c:\data" only when that side is case-insensitive.
				if (string.Equals(storage0Location, currentStorage0, (isStorage0CaseSensitive) ? StringComparison.Ordinal :
						StringComparison.OrdinalIgnoreCase) &&
					string.Equals(storage1Location, currentStorage1, (isStorage1CaseSensitive) ? StringComparison.Ordinal :
						StringComparison.OrdinalIgnoreCase))
					syncId = r.GetInt32(0);

				if (syncId >= 0)
					break;
			}

			r.Close();

			if (syncId != -1)
				newSyncId = false;
			else
			{
				// The lowest id not in use; rows come in the order they were written, not by id, so
				// with rows 0, 1, 2 the new id is 3, and with rows 0, 2 it is 1.
				while (idsFound.Contains(maxIdFound))
					maxIdFound++;

				syncId = maxIdFound;
				newSyncId = true;
			}

			// Runs for a found id as well; INSERT OR REPLACE keyed on syncId then rewrites that
			// row with the caller's spelling of both locations.
			cmd = dc.CreateCommand();
			cmd.CommandText = "INSERT OR REPLACE INTO `syncs` " +
				"(`syncId`, `storage_0`, `storage_1`) VALUES (" + syncId.ToString() + ", @storage_0, @storage_1);";

			cmd.Parameters.Add(new SQLiteParameter("@storage_0", storage0Location));
			cmd.Parameters.Add(new SQLiteParameter("@storage_1", storage1Location));

			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// Looks a sync up without creating one; returns -1 when no row matches, and the first row
		/// read when several do.
		/// </summary>
		public int GetSyncId(string storage0Location, bool isStorage0CaseSensitive, string storage1Location, bool isStorage1CaseSensitive)
		{
			int				ret = -1;
			SQLiteCommand	cmd = dc.CreateCommand();
			// A case-insensitive side compares SQLite lower() of the stored value with the
			// argument lowered in .NET; all four parameters are always bound, and only the two
			// named in the chosen clauses are used.
			cmd.CommandText = "SELECT syncId FROM `syncs` WHERE (" +
				((isStorage0CaseSensitive) ? "storage_0=@storage_0" : "lower(storage_0)=@lstorage_0") +
				" AND " +
				((isStorage1CaseSensitive) ? "storage_1=@storage_1);" : "lower(storage_1)=@lstorage_1);");

			cmd.Parameters.Add(new SQLiteParameter("@storage_0", storage0Location));
			cmd.Parameters.Add(new SQLiteParameter("@lstorage_0", storage0Location.ToLower()));
			cmd.Parameters.Add(new SQLiteParameter("@storage_1", storage1Location));
			cmd.Parameters.Add(new SQLiteParameter("@lstorage_1", storage1Location.ToLower()));

			SQLiteDataReader	r = cmd.ExecuteReader();
	
			if (r.Read())
				ret = r.GetInt32(0);

			r.Close();

			return ret;
		}

		public void DeleteSync(string storage0Location, bool isStorage0CaseSensitive, string storage1Location, bool isStorage1CaseSensitive)
		{
			SQLiteCommand	cmd = dc.CreateCommand();

			cmd.CommandText = "SELECT * FROM `syncs`";

			SQLiteDataReader	r = cmd.ExecuteReader();

			while (r.Read())
			{
				int		syncId = r.GetInt32(0);
				string	currentStorage0 = r.GetString(1);
				string	currentStorage1 = r.GetString(2);

				if (string.Equals(storage0Location, currentStorage0, (isStorage0CaseSensitive) ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase))
				{
					if (string.Equals(storage1Location, currentStorage1, (isStorage1CaseSensitive) ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase))
					{
						// Clears the tracked objects of both sides before the sync row goes; a
						// cutoff of the current time takes in every row updated before now.
						DeleteEntriesOlderThan(syncId, 0, DateTime.UtcNow);
						DeleteEntriesOlderThan(syncId, 1, DateTime.UtcNow);

						SQLiteCommand	cmd2 = dc.CreateCommand();
						cmd2.CommandText = "DELETE FROM `syncs` WHERE syncId=" + syncId.ToString();
						cmd2.ExecuteNonQuery();

						// Only the first matching sync is removed.
						break;
					}
				}
			}

			r.Close();
		}

		// Call this method to get the distinct storage names recorded for a given storage.  The returned string
		// array is unsorted.
		public string[]	GetSyncList(int storageId)
		{
			Utils.DbgOut("5555", null, false);

			ArrayList		ret = new ArrayList();
			SQLiteCommand	cmd = dc.CreateCommand();
			// Reads update_list, not syncs, so a storage side with no tracked objects yields an
			// empty array.
			cmd.CommandText = "SELECT DISTINCT `storage_name` from `update_list` WHERE storageId=" + storageId.ToString() + ";";

			SQLiteDataReader	r = cmd.ExecuteReader();

			while (r.Read())
			{
				ret.Add(r.GetString(0));
				Utils.DbgOut("storage_name = " + r.GetString(0) + "|", null, false);
			}

			r.Close();

			return (string[]) ret.ToArray(typeof(String));
		}

		public ObjectTrackingInfo[]	GetEntriesOlderThan(int syncId, int storageId, DateTime when)
		{
			SQLiteCommand	cmd = dc.CreateCommand();
			// A negative syncId drops the sync filter and takes in every sync on that storage
			// side; the cutoff is written in Utils.DateTimeFormat, the same format
			// SetObjectInformation and TouchObject use for updated.
			cmd.CommandText = "SELECT * FROM `update_list` WHERE storageId=" + storageId.ToString() +
					((syncId >= 0) ? " AND syncId=" + syncId.ToString() : null) +
					" AND updated<" + '"' + when.ToString(Utils.DateTimeFormat) + '"';

			Utils.DbgOut("Statement: " + cmd.CommandText);

			SQLiteDataReader	r = cmd.ExecuteReader();

			ArrayList	ret = new ArrayList();
			int			c = 0;

			while (r.Read())
			{
				c++;
				long				size = 0;
				DateTime			lastModified = DateTime.MinValue;
				string				md5 = null;
				// Column indexes follow the update_list definition: 2 name, 3 storage_name, 4
				// size, 5 lastModified, 6 md5, 7 updated.
				string				name = r.GetString(2);
				string				storageName = r.GetString(3);
				SynchObjectInfo.InfoType	it = 0;

				// A NULL column keeps its default and leaves its bit out of the mask, so callers
				// must check the mask before relying on size, time or md5.
				if (!r.IsDBNull(4))
				{
					size = r.GetInt64(4);
					it |= SynchObjectInfo.InfoType.Size;
				}

				if (!r.IsDBNull(5))
				{
					lastModified = r.GetDateTime(5);
					it |= SynchObjectInfo.InfoType.LastModified;
				}

				if (!r.IsDBNull(6))
				{
					md5 = r.GetString(6);
					it |= SynchObjectInfo.InfoType.Md5;
				}

				Utils.DbgOut("Adding " + storageName + name + ": syncId=" + syncId.ToString() +
					", storageId=" + storageId.ToString() + ", updated=" + r.GetDateTime(7).ToString());

				// The object's name joins storage_name and name, e.g. "/backup/" and "a.txt" give
				// "/backup/a.txt", while syncName keeps the relative name; the syncId stored is
				// the argument, not the row's value.
				ret.Add(new ObjectTrackingInfo(syncId, name, storageId, new SynchObjectInfo(storageName + name, size, lastModified, md5, it)));
			}

			r.Close();

			Utils.DbgOut("Number of query rows = " + c.ToString() + ", deleting record(s)");

			return (ObjectTrackingInfo[]) ret.ToArray(typeof(ObjectTrackingInfo));
		}

		public void	DeleteEntriesOlderThan(int syncId, int storageId, DateTime when)
		{
			SQLiteCommand	cmd = dc.CreateCommand();
			// Uses the same filter as GetEntriesOlderThan, so a listing followed by a delete with
			// the same arguments removes the rows that were listed, as long as nothing changes
			// them in between.
			cmd.CommandText = "DELETE FROM `update_list` WHERE storageId=" + storageId.ToString() +
					((syncId >= 0) ? " AND syncId=" + syncId.ToString() : null) +
					" AND updated<" + '"' + when.ToString(Utils.DateTimeFormat) + '"';
			cmd.ExecuteNonQuery();
		}

		public void	DeleteObject(int syncId, int storageId, string name, bool caseSensitive)
		{
			SQLiteCommand	cmd = dc.CreateCommand();
			// Both name forms are bound; only the one named in the chosen clause is used.
			cmd.CommandText = "DELETE FROM `update_list` WHERE storageId=" + storageId.ToString() +
				" AND syncId=" + syncId.ToString() +
				((caseSensitive) ? " AND name=@name" : " AND lower(name)=@lname");

			cmd.Parameters.Add(new SQLiteParameter("@name", name));
			cmd.Parameters.Add(new SQLiteParameter("@lname", name.ToLower()));

			cmd.ExecuteNonQuery();
		}

		public void	DeleteObjectsLike(int syncId, int storageId, string prefix, bool caseSensitive)
		{
			SQLiteCommand	cmd = dc.CreateCommand();
			cmd.CommandText = "DELETE FROM `update_list` WHERE storageId=" + storageId.ToString() +
				" AND syncId=" + syncId.ToString() +
				((caseSensitive) ? " AND name LIKE @name" : " AND lower(name) LIKE @lname");

			// The appended % turns this into a prefix match: "photos/" removes "photos/a.jpg" and
			// "photos/2020/b.jpg". Any % or _ inside the prefix also acts as a LIKE wildcard.
			cmd.Parameters.Add(new SQLiteParameter("@name", prefix + '%'));
			cmd.Parameters.Add(new SQLiteParameter("@lname", prefix.ToLower() + '%'));

			cmd.ExecuteNonQuery();
		}

		public void	SetObjectInformation(ObjectTrackingInfo trackingInfo)
		{
			SQLiteCommand	cmd;
			// Each value whose bit is missing from infoTypeMask is written as SQL NULL, so
			// GetObjectInformation later reads it back with that bit cleared; size and
			// lastModified are formatted into the text, while md5 goes in as a parameter.
			string			size = ((trackingInfo.objectInfo.infoTypeMask & SynchObjectInfo.InfoType.Size) != 0) ?
				trackingInfo.objectInfo.size.ToString() : "NULL";
			string			lastUpdated = ((trackingInfo.objectInfo.infoTypeMask & SynchObjectInfo.InfoType.LastModified) != 0) ?
				'"' + trackingInfo.objectInfo.lastModified.ToString(Utils.DateTimeFormat) + '"' : "NULL";
			string			md5 = ((trackingInfo.objectInfo.infoTypeMask & SynchObjectInfo.InfoType.Md5) != 0) ?
				"@md5" : "NULL";

			cmd = dc.CreateCommand();
			// storage_name comes from a subquery that picks storage_0 or storage_1 by storageId;
			// with no syncs row for the syncId it yields NULL, and the NOT NULL column makes the
			// insert fail. updated is stamped with the current UTC time.
			cmd.CommandText = "INSERT OR REPLACE INTO `update_list` (`syncId`, `storageId`, `name`, `storage_name`, `size`, `lastModified`, `md5`, `updated`) " +
				"VALUES (" + trackingInfo.syncId.ToString() + ", " + trackingInfo.storageId.ToString() +
				", @name, (SELECT CASE WHEN @storageId=0 THEN storage_0 ELSE storage_1 END FROM `syncs` WHERE syncId=@syncId), " + size +
				", " + lastUpdated +
				", " + md5 +
				", " + '"' + DateTime.UtcNow.ToString(Utils.DateTimeFormat) + '"' + ");";

			cmd.Parameters.Add(new SQLiteParameter("@name", trackingInfo.syncName));
			cmd.Parameters.Add(new SQLiteParameter("@md5", trackingInfo.objectInfo.md5));
			// storage_name is the sync's prefix on this storage side.
			cmd.Parameters.Add(new SQLiteParameter("@storageId", trackingInfo.storageId));
			cmd.Parameters.Add(new SQLiteParameter("@syncId", trackingInfo.syncId));

			Utils.DbgOut("Updating storage_name: " + trackingInfo.objectInfo.name + "; storageId=" +
				trackingInfo.storageId.ToString() + "; syncId=" + trackingInfo.syncId.ToString() + ", cmd=" +
				cmd.CommandText);

			cmd.ExecuteNonQuery();

			Utils.DbgOut(System.Threading.Thread.CurrentThread.ManagedThreadId + ": ExecuteNonQuery: Updated update_list, cmd = " + cmd.CommandText);
		}

		public void TouchObject(ObjectTrackingInfo trackingInfo, DateTime time, bool nameIsCaseSensitive)
		{
			SQLiteCommand	cmd = dc.CreateCommand();
			// Changes only the updated stamp and leaves size, time and md5 alone, so the object
			// drops out of a later GetEntriesOlderThan whose cutoff is at or before time; if no
			// row matches, nothing changes.
			cmd.CommandText = "UPDATE `update_list` SET updated=" + '"' + time.ToString(Utils.DateTimeFormat) +
					'"' + " WHERE syncId=" + trackingInfo.syncId.ToString() + " AND storageId=" + trackingInfo.storageId.ToString() +
					((nameIsCaseSensitive) ? " AND name=@name" : " AND lower(name)=@lname");

			cmd.Parameters.Add(new SQLiteParameter("@name", trackingInfo.syncName));
			cmd.Parameters.Add(new SQLiteParameter("@lname", trackingInfo.syncName.ToLower()));

			Utils.DbgOut("Statement: " + cmd.CommandText);

			cmd.ExecuteNonQuery();
		}

		public ObjectTrackingInfo GetObjectInformation(int syncId, int storageId, string syncName, bool caseSensitive)
		{
			SQLiteCommand	cmd = dc.CreateCommand();
			cmd.CommandText = "SELECT * FROM `update_list` WHERE storageId=" + storageId.ToString() +
				" AND syncId=" + syncId.ToString() +
				((caseSensitive) ? " AND name=@name" : " AND lower(name)=@lname");

			cmd.Parameters.Add(new SQLiteParameter("@name", syncName));
			cmd.Parameters.Add(new SQLiteParameter("@lname", syncName.ToLower()));

			SQLiteDataReader	r = cmd.ExecuteReader();

			// Returns null when no row matches; if several match, which can happen with
			// case-insensitive matching because the unique key is case-exact, only the first is
			// used.
			if (!r.HasRows)
			{
				r.Close();
				return null;
			}

			r.Read();

			long				size = 0;
			DateTime			lastModified = DateTime.MinValue;
			string				md5 = null;
			SynchObjectInfo.InfoType	it = 0;

			if (!r.IsDBNull(4))
			{
				size = r.GetInt64(4);
				it |= SynchObjectInfo.InfoType.Size;
			}

			if (!r.IsDBNull(5))
			{
				lastModified = r.GetDateTime(5);
				it |= SynchObjectInfo.InfoType.LastModified;
			}

			if (!r.IsDBNull(6))
			{
				md5 = r.GetString(6);
				it |= SynchObjectInfo.InfoType.Md5;
			}

			r.Close();

			// Here the object's name is the relative syncName, unlike GetEntriesOlderThan, which
			// puts storage_name in front of it.
			return new ObjectTrackingInfo(syncId, syncName, storageId, new SynchObjectInfo(syncName, size, lastModified, md5, it));
		}

		public void SetProperties(NameValueCollection properties)
		{
			// All keys are written in one transaction; if an insert throws, the transaction is
			// disposed without Commit and rolls back.
			using (SQLiteTransaction t = dc.BeginTransaction())
			{
				using (SQLiteCommand	cmd = dc.CreateCommand())
				{
					SQLiteParameter		p1 = new SQLiteParameter("@key");
					SQLiteParameter		p2 = new SQLiteParameter("@value");

					cmd.CommandText = "INSERT OR REPLACE INTO `properties` (`key`, `value`) VALUES (@key, @value);";
					cmd.Parameters.Add(p1);
					cmd.Parameters.Add(p2);

					// Each key replaces any stored value under the same key, and stored keys that
					// are not in the collection stay.
					for (int i = 0; i < properties.Count; i++)
					{
						p1.Value = properties.Keys[i];
						// Only the first value of each key is stored; any further values under the
						// same key are dropped.
						// A key added with a null value has no values, and is stored as NULL.
						string[] values = properties.GetValues(i);
						p2.Value = (values == null) ? null : values[0];
						cmd.ExecuteNonQuery();
					}
				}

				t.Commit();
			}
		}

		public NameValueCollection GetProperties()
		{
			NameValueCollection	ret = new NameValueCollection();
			SQLiteCommand		cmd = dc.CreateCommand();
			cmd.CommandText = "SELECT * FROM `properties`";

			SQLiteDataReader	r = cmd.ExecuteReader();

			while (r.Read())
				ret.Add(r.GetString(0), r.IsDBNull(1) ? null : r.GetString(1));

			r.Close();

			return ret;
		}

		public SQLiteConnection	Connection
		{
			get
			{
				return dc;
			}
		}

		/// <summary>
		/// The one connection, opened by the constructor, that every command here runs on;
		/// Connection exposes it to callers.
		/// </summary>
		SQLiteConnection	dc;
	}
}
