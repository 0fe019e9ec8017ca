/*
 * Serves typed application settings, looking each name up first through
 * ClientOSEnv.GetSettingRecordFromReg and then in a GSettingsTable, while writes and deletes go
 * only to the table. Initialize must run before the other calls: it creates the table, fills the
 * tag map and copies the table's records into CSSettings. Values are kept as text with a type, and
 * each getter gives its default or null when the record is missing, has another type or fails to
 * parse.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace PelleNex
{

public class CYNOTIASettings : CommonDefs
{
	static private GSettingsTable mSettingsTable = null;
	/// <summary>
	/// Names copied during migration that are listed here get CSSettings.TagLastSession; all others
	/// get the tag "CYNOTIASettings".
	/// </summary>
	static private Dictionary<string,string> mTagMap = new Dictionary<string,string>();

	public static void Initialize()
	{
		// A second Initialize call would throw at the first mTagMap.Add below, since
		// Dictionary.Add rejects a key already present.
		mSettingsTable = new GSettingsTable(false);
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

		MigrateDBSettings();
	}

	public static void MigrateDBSettings()
	{
		// Not wrapped in a try, so an exception from the table or CSSettings reaches the caller of
		// Initialize.
		List<GSettingRecord> records = mSettingsTable.LoadAllRecords();
		if (records == null)
			return;

		foreach(GSettingRecord r in records)
		{
			// Records whose names start with FC_ are left out of the copy.
			if (r.Name.StartsWith("FC_"))
			{
				continue;
			}

			string tag = "CYNOTIASettings";
			if (mTagMap.ContainsKey(r.Name))
				tag = mTagMap[r.Name];

			// Every record is copied with the tag looked up above.
			CSSettings.AddOrUpdateSetting(r.Name, r.Value, tag);
		}
	}

	public static bool GetBoolean(string SettingName, bool Default)
	{
		try
		{
			GSettingRecord record = GetSettingRecord(SettingName);

			if (record == null)
			{
				GTrace.TraceI("[setting][getboolean]" + SettingName + ", no record");
				return Default;
			}

			if (record.ValueType != GSettingType.CYNOTIA_SETTING_BOOLEAN)
			{
				GTrace.TraceI("[setting][getboolean]mistach type:" + SettingName + "," + record.ValueType);
				return Default;
			}

			GTrace.TraceI("[setting][getboolean]" + SettingName + "," + record.Value);
			// The compare ignores case, so the "True" that SetBoolean writes through bool.ToString
			// reads back as true; any other text reads as false.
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
				GTrace.TraceE("[setting][GetString]not exist:" + SettingName);
				return null;
			}

			if (record.ValueType != GSettingType.CYNOTIA_SETTING_STRING)
			{
				GTrace.TraceE("[setting][GetString]mistach type:" + SettingName + "," + record.ValueType);
				return null;
			}

			return record.Value;
		}catch(Exception ex)
		{
			GTrace.TraceE("[GetString]excep:" + SettingName + "," + ex.ToString());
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

			// uint.Parse throws on empty, signed or too-large text, and the catch then returns
			// Default.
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
			// Writes the table only; if the registry holds a record with this name, reads keep
			// returning the registry value.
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
			GTrace.TraceE("[SetString]excep:" + ex.Message);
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

		// Reached only when the registry has no record of that name; before Initialize the table
		// is null, this call throws, and each getter's catch returns its default.
		return mSettingsTable.GetSettingRecord(SettingName);
	}

}// end of class

}
