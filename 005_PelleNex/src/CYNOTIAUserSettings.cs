/*
 * Serves per-user typed settings from a GSettingsTable created with true, with the same getters
 * and setters as CYNOTIASettings, and migrates old records on setup. Initialize does its work once
 * until UnInitailize drops the table and tag map, after which a later Initialize starts fresh.
 * Migration copies every table record into CSSettings as a user setting and passes the
 * CloudBackupSources record, renamed to the backup set name, to
 * ClientBackupMgr.MigrateLegacySettings. GetBackupSettingRecord repeats that scan but returns the
 * renamed record instead of migrating it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace PelleNex
{

/// <summary>
/// Per-user settings; same lookup order as CYNOTIASettings, the registry first and then the table.
/// </summary>
public class CYNOTIAUserSettings : CommonDefs
{
	static private GSettingsTable mSettingsTable = null;
	static private Dictionary<string,string> mTagMap = new Dictionary<string,string>();

	public static void Initialize(string  LegacyBackupSetName)
	{
		GTrace.TraceI("[UserSettings]Initialize");

		// Returning early also keeps the tag map from being filled twice, which would throw in
		// Dictionary.Add.
		if (mSettingsTable != null)
		{
			GTrace.TraceI("[UserSettings]Initialize, already");
			return;
		}

		mSettingsTable = new GSettingsTable(true);
		// TagLastSession
		mTagMap.Add("BackkupServerAddr",	CSSettings.TagLastSession);
		mTagMap.Add("PortalServer",			CSSettings.TagLastSession);
		mTagMap.Add("GCloudUserId",			CSSettings.TagLastSession);
		mTagMap.Add("CurrentUser",			CSSettings.TagLastSession);
		mTagMap.Add("CurrentUserFirstName",	CSSettings.TagLastSession);
		mTagMap.Add("CurrentUserLastName",	CSSettings.TagLastSession);
		mTagMap.Add("LastAccessPoint",		CSSettings.TagLastSession);
		mTagMap.Add("NSEndpoint",			CSSettings.TagLastSession);
		mTagMap.Add("CurrentChangeId",      CSSettings.TagLastSession);
		mTagMap.Add("CachedCap",			CSSettings.TagLastSession);

		GTrace.TraceI("[UserSettings]Initialize, migrate:" + LegacyBackupSetName);
		MigrateDBSettings(LegacyBackupSetName);
	}

	public static void UnInitailize()
	{
		if (mSettingsTable != null)
		{
			mSettingsTable.Unitialize();
			mSettingsTable = null;
		}

		// A fresh map lets the next Initialize add the same keys again.
		mTagMap = new Dictionary<string,string>();
	}

	public static void MigrateDBSettings(string LegacyBackupSetName)
	{
		// Outside the try, so an exception from LoadAllRecords reaches the caller of Initialize.
		List<GSettingRecord> records = mSettingsTable.LoadAllRecords();
		if (records == null)
		{
			GTrace.TraceI("[UserSettings]Initialize, no records:" + LegacyBackupSetName);
			return;
		}

		try
		{
			// Starts as the caller's name and is replaced by the value of a CloudBackupProfileName
			// record if the table has one.
			string  sLegacyBackupSetName = LegacyBackupSetName;
			// only migrate default job:
			GSettingRecord  rUserBackupSettings = null; 

			foreach(GSettingRecord r in records)
			{
				string tag = "CYNOTIASettings";
				if (mTagMap.ContainsKey(r.Name))
					tag = mTagMap[r.Name];

				Trace.WriteLine("[cshell][BackupMgr][setting]" + r.Name);
				// Both names are found in one pass and in any order, since the rename waits until
				// the loop ends. Example: CloudBackupSources plus CloudBackupProfileName = "Home"
				// sends the sources record on under the name "Home".
				if  (r.Name == "CloudBackupSources")
				{
					rUserBackupSettings = r;
				}else if (r.Name == "CloudBackupProfileName")
				{
					sLegacyBackupSetName = r.Value;
				}

				// Unlike CYNOTIASettings, no name is skipped here; FC_ records are copied too.
				CSSettings.AddOrUpdateUserSetting(r.Name, r.Value, tag);
			}

			// migrate now 
			if (rUserBackupSettings != null)
			{
				GTrace.TraceI("[UserSettings]Initialize, migrate now:" + LegacyBackupSetName);
				// rename the old *VALUE NAME*
				rUserBackupSettings.Name = sLegacyBackupSetName;
				ClientBackupMgr.MigrateLegacySettings(rUserBackupSettings);
			}
		}catch(Exception ex)
		{
			GTrace.TraceException("[migrate]", ex);
		}

	}

	/// <summary>
	/// Returns null when the table has no records or no CloudBackupSources record; otherwise that
	/// record, renamed to the profile name or, when no CloudBackupProfileName exists, to
	/// LeagcyBackupSetName.
	/// </summary>
	public static GSettingRecord GetBackupSettingRecord()
	{
		// Not in the try, and the table must have been set by Initialize.
		List<GSettingRecord> records = mSettingsTable.LoadAllRecords();

		if (records == null)
		{
			GTrace.TraceI("[UserSettings]Initialize, no records:Default Backup Set");
			return null;
		}

		try
		{
			string  sLegacyBackupSetName = LeagcyBackupSetName;
			// only migrate default job:
			GSettingRecord  rUserBackupSettings = null; 

			foreach(GSettingRecord r in records)
			{
				string tag = "CYNOTIASettings";
				if (mTagMap.ContainsKey(r.Name))
					tag = mTagMap[r.Name];

				Trace.WriteLine("[cshell][BackupMgr][setting]" + r.Name);
				if  (r.Name == "CloudBackupSources")
				{
					rUserBackupSettings = r;
				}else if (r.Name == "CloudBackupProfileName")
				{
					sLegacyBackupSetName = r.Value;
				}

				// Every call copies all records into CSSettings again, as MigrateDBSettings does.
				CSSettings.AddOrUpdateUserSetting(r.Name, r.Value, tag);
			}

			if (rUserBackupSettings != null)
			{
				GTrace.TraceI("[UserSettings]Initialize, migrate now:" + sLegacyBackupSetName);
				// rename the old *VALUE NAME*
				rUserBackupSettings.Name = sLegacyBackupSetName;
			}

			// The returned object is the one loaded from the table with its Name changed; it is
			// not passed to ClientBackupMgr here.
			return rUserBackupSettings;
		}catch(Exception ex)
		{
			GTrace.TraceException("[migrate]", ex);
		}

		return null;
	}

	public static bool GetBoolean(string SettingName, bool Default)
	{
		try
		{
			GSettingRecord record = GetSettingRecord(SettingName);

			if (record == null)
			{
				return Default;
			}

			if (record.ValueType != GSettingType.CYNOTIA_SETTING_BOOLEAN)
			{
				Trace.WriteLine("[cshell][setting][getboolean]mistach type:" + record.ValueType);
				return Default;
			}

			// Case-insensitive so the "True" from SetBoolean's bool.ToString reads back as true.
			return (String.Compare(record.Value,"true",true) == 0 )? true:false;

		}catch(Exception ex)
		{
			Trace.WriteLine("[cshell][GetBoolean]excep:" + ex.Message);
		}

		return Default;
	}

	public static String GetString(string SettingName)
	{
		try
		{
			GSettingRecord record = GetSettingRecord(SettingName);
			if (record == null)
			{
				return null;
			}

			if (record.ValueType != GSettingType.CYNOTIA_SETTING_STRING)
			{
				Trace.WriteLine("[cshell][setting][GetString]mistach type:" + record.ValueType);
				return null;
			}

			return record.Value;
		}catch(Exception ex)
		{
			Trace.WriteLine("[cshell][GetString]excep:" + ex.Message);
		}

		return null;
	}

	public static uint GetDWORD(string SettingName, uint Default)
	{
		try
		{
			GSettingRecord record = GetSettingRecord(SettingName);
			if (record == null)
			{
				return Default;
			}

			if (record.ValueType != GSettingType.CYNOTIA_SETTING_DWORD)
			{
				Trace.WriteLine("[cshell][setting][GetDWORD]mistach type:" + record.ValueType);
				return Default;
			}

			// Text that uint.Parse rejects throws and ends in Default through the catch.
			return uint.Parse(record.Value); 
		}catch(Exception ex)
		{
			Trace.WriteLine("[cshell][GetDWORD]excep:" + ex.Message);
		}

		return Default;
	}

	public static bool SetBoolean(string SettingName, bool value)
	{
		try
		{
			// Writes go to the table only; a registry record of the same name still wins in
			// GetSettingRecord.
			return mSettingsTable.AddOrUpdateRecord(SettingName,GSettingType.CYNOTIA_SETTING_BOOLEAN, value.ToString()); 
		}catch(Exception ex)
		{
			Trace.WriteLine("[cshell][SetBoolean]excep:" + ex.Message);
		}

		return false;

	}

	public static bool SetString(string SettingName, string Value)
	{
		try
		{
			return mSettingsTable.AddOrUpdateRecord(SettingName,GSettingType.CYNOTIA_SETTING_STRING, Value);
		}catch(Exception ex)
		{
			Trace.WriteLine("[cshell][SetString]excep:" + ex.Message);
		}

		return false;

	}
	public static bool SetDWORD(string SettingName, uint Value)
	{
		try
		{
			return mSettingsTable.AddOrUpdateRecord(SettingName,GSettingType.CYNOTIA_SETTING_DWORD, Value.ToString());
		}catch(Exception ex)
		{
			Trace.WriteLine("[cshell][SetDWORD]excep:" + ex.Message);
		}

		return false;
	}

	public static bool Delete(string SettingName)
	{
		try
		{
			return mSettingsTable.DeleteRecord(SettingName);
		}catch(Exception ex)
		{
			Trace.WriteLine("[cshell][Delete]excep:" + ex.Message);
		}

		return false;
	}

	private static GSettingRecord GetSettingRecord(string SettingName)
	{
		GSettingRecord r_reg = ClientOSEnv.GetSettingRecordFromReg(SettingName);
		if (r_reg != null)
			return r_reg;

		// Before Initialize or after UnInitailize the table is null, this call throws, and each
		// getter's catch returns its default.
		return mSettingsTable.GetSettingRecord(SettingName);
	}


}// end of class

} // end fo namespace:PelleNex
