/*
 * Keeps small binary items, each keyed by a Guid, in one profile file named LocalDB.safe, and
 * gives static helpers that save, read and delete a login token and save an app proxy token
 * through one shared store. CYNOTIASecurity builds a WOSCLIENTDBITEM and hands it to
 * CYNOTIASecurityDB. That class loads the file lazily on first use, keeps the items in a
 * dictionary under a lock, and rewrites the whole file after each add or delete. File bytes pass
 * through ClientOSEnv.Unprotect on read and ClientOSEnv.Protect on write; inside is a 528-byte
 * header followed by the items one after another. SavedTokenInfo turns the fixed-width login token
 * payload back into strings.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Collections.Generic;

namespace PelleNex
{

/// <summary>
/// One record of the store; on a stream it is a 4-byte header size, a 16-byte Guid, a 512-byte
/// description, a 4-byte data length and then the data bytes.
/// </summary>
public class WOSCLIENTDBITEM
{
	private Guid mItemId ;

	/// <summary>
	/// 0x218 is 536, the bytes before the data: 4 + 16 + 512 + 4. ItemSize adds the data length to
	/// it, and CYNOTIASecurityDB.Save relies on that sum to size its buffer.
	/// </summary>
	private uint	mHdrSize = (uint)0x218;
	private byte []		mDesc = null;
	private byte []		mItemData = null;

	public WOSCLIENTDBITEM()
	{
	}

	public WOSCLIENTDBITEM(Guid ItemId, String Desc, byte [] Itemdata)
	{
		mItemId = ItemId;
		// The description always takes 512 zero-padded bytes, room for 256 UTF-16 characters; a
		// longer Desc makes BlockCopy throw.
		mDesc = new byte[512];
		// clear the memory:
		Array.Clear(mDesc,0,mDesc.Length);
		// Initialized value with the unicode format:
		byte [] bDesc = Encoding.Unicode.GetBytes(Desc);
		Buffer.BlockCopy(bDesc,0,mDesc,0,bDesc.Length);

		// The caller's array is kept by reference, not copied.
		mItemData = Itemdata;
	}

	public string Description
	{
		get 
		{ 
			if (mDesc == null)
				return null;

			// Decodes all 512 bytes, so the string keeps the NUL characters of the padding; it is
			// null only for an item built with the empty constructor and never read.
			return Encoding.Unicode.GetString(mDesc);
		}
	}

	public Guid ItemId
	{
		get  { return mItemId; }
	}

	public virtual uint ItemSize
	{
		get { return mHdrSize + ItemDataSize; }
	}

	public virtual uint ItemDataSize
	{
		get 
		{ 
			if (ItemData == null)
				return 0;

			return (uint)ItemData.Length; 
		}
	}

	public virtual byte [] ItemData
	{
		get { return mItemData; }
	}

	public virtual bool AddItemToStream(BinaryWriter wr)
	{
		wr.Write(mHdrSize);
		wr.Write(mItemId.ToByteArray());
		wr.Write(mDesc);
		// The length goes just before the data so ReadItemDataFromStream knows how many bytes to
		// take.
		wr.Write((uint)ItemDataSize);
		wr.Write(mItemData);

		System.Diagnostics.Trace.WriteLine("[cshell][SecureDBItem]write:" + mHdrSize + "," + mItemId + "," + ItemDataSize);

		return true;
	}

	public virtual bool ReadItemDataFromStream(BinaryReader sr)
	{
		try
		{
			// Fields are read in the order AddItemToStream writes them; the stored header size is
			// kept but not used to skip bytes.
			mHdrSize = sr.ReadUInt32();
			// At the end of the stream ReadBytes returns fewer than 16 bytes, the Guid constructor
			// then throws, and the catch makes the method return false.
			byte [] iid = sr.ReadBytes(16);
			mItemId = new Guid(iid);
			mDesc = sr.ReadBytes(512);
			int size = (int)sr.ReadUInt32();
			// If the stream ends early, ReadBytes returns what is left and the item keeps a
			// shorter data array without error.
			mItemData = sr.ReadBytes(size);

			System.Diagnostics.Trace.WriteLine("[cshell][SecureDBItem]read:" + mHdrSize + "," + mItemId + "," + size + "," + Description);
			return true;
		}catch(Exception ex)
		{
			System.Diagnostics.Trace.WriteLine("[cshell][CYNOTIASecurity][readex]" + ex.ToString());
		}
		return false;
	}
}

/// <summary>
/// Holds the items in memory keyed by Guid and mirrors them to one file; each public item operation
/// first calls Load, then works on mItems under mLock.
/// </summary>
public class CYNOTIASecurityDB
{
	private byte [] mSignature = null;
	/// <summary>
	/// ReadItems reads as many items as mItemCount says, and Save recounts it along with mDataSize
	/// and mBufferSize before each write.
	/// </summary>
	private uint mItemCount = 0;
	private uint mDataSize = 0;
	private uint mBufferSize = 0;
	private uint mVersion;
	/// <summary>
	/// Marks that the file has been tried once for this instance.
	/// </summary>
	private bool mLoaded = false;
	private Dictionary<Guid,WOSCLIENTDBITEM> mItems= null;
	private object mLock = new object();

	public CYNOTIASecurityDB()
	{
	}

	public string Signature
	{
		get 
		{ 
			if (mSignature == null)
				return null;

			return Encoding.Unicode.GetString(mSignature); 
		}
	}

	public WOSCLIENTDBITEM GetDBItem(Guid ItemId)
	{
		if (!this.Load())
			return null;

		lock(mLock)
		{
			try
			{
				if (mItems == null)
					return null;

				// Returns the stored instance itself, not a copy.
				if (mItems.ContainsKey(ItemId))
					return mItems[ItemId];
			}catch(Exception){}
		}

		return null;
	}

	public bool AddDBItem(WOSCLIENTDBITEM DBItem)
	{
		if (!this.Load())
			return false;

		lock(mLock)
		{
			try
			{
				if (mItems == null)
					mItems = new Dictionary<Guid,WOSCLIENTDBITEM>();

				// An item with the same Guid is replaced, so each Guid appears at most once.
				if (mItems.ContainsKey(DBItem.ItemId))
					mItems.Remove(DBItem.ItemId);

				mItems.Add(DBItem.ItemId,DBItem);

				// Save runs inside the lock and rewrites the whole file; if it fails the new item
				// stays in memory while the method returns false.
				return this.Save();

			}catch(Exception){}
		}

		return false;
	}

	public bool DeleteDBItem(Guid ItemId)
	{
		if (!this.Load())
			return false;

		lock(mLock)
		{
			try
			{
				// Nothing to remove counts as success, and the file is not rewritten.
				if (mItems == null)
					return true;

				if (!mItems.ContainsKey(ItemId))
					return true;

				mItems.Remove(ItemId);

				return this.Save();

			}catch(Exception){}
		}

		return false;
	}

	/// <summary>
	/// Reads the 528-byte header in the order WriteHeader writes it; of these fields only
	/// mItemCount is used later, by ReadItems.
	/// </summary>
	public bool ReadHeader(BinaryReader sr)
	{
		try
		{
			mVersion =sr.ReadUInt32();
			mSignature = sr.ReadBytes(512);
			mItemCount = sr.ReadUInt32();
			mDataSize = sr.ReadUInt32();
			mBufferSize = sr.ReadUInt32();

			System.Diagnostics.Trace.WriteLine("[cshell][SecureDB]read header:" + mVersion + "," + mItemCount + "," + mDataSize + "," + mBufferSize + "," + this.Signature);

			return true;

		}catch(Exception ex)
		{
			Trace.WriteLine("[cshell][SecureDB]read header, ex:" + ex.ToString());
		}

		return false;
	}

	public bool ReadItems(BinaryReader sr)
	{
		if (mItemCount == 0)
			return true;

		try
		{
			for (int i=0;i<mItemCount;i++)
			{
				try
				{
					WOSCLIENTDBITEM Item = new WOSCLIENTDBITEM();
					if (Item.ReadItemDataFromStream(sr))
					{
						// The indexer replaces any earlier item with the same Guid, so the last
						// one in the file wins.
						mItems[Item.ItemId] = Item;
					}
				}catch(Exception ex)
				{
					Trace.WriteLine("[cshell][SecureDB]ReadItems, ex:" + i + "," + ex.ToString());
				}
			}

		}catch(Exception ex)
		{
			Trace.WriteLine("[cshell][SecureDB]ReadItems, ex:" + ex.ToString());
		}

		// Returns true even when some items failed to read.
		return true;
	}

	/// <summary>
	/// Resets the header fields and leaves an empty dictionary; nothing reaches disk until the
	/// first Save.
	/// </summary>
	private bool InitializeDB()
	{
		System.Diagnostics.Trace.WriteLine("[cshell][SecureDB][InitializeDB]");

		mVersion = 1;
		mSignature = new byte[512];
		mItemCount = (int)0;
		mDataSize = 538;
		mBufferSize = mDataSize;

		mItems = new Dictionary<Guid,WOSCLIENTDBITEM>();

		return true;
	}
	public bool Load()
	{
		lock(mLock)
		{
			if (mLoaded)
				return true;

			// Set before reading, so even when loading fails later calls skip the file and return
			// true, working with the empty dictionary made below.
			mLoaded = true;
			mItemCount = (int)0;
			mItems = new Dictionary<Guid,WOSCLIENTDBITEM>();

			string sdbPath = ClientOSEnv.ProfilePathRoot + LocalOSFileSys.PathSeperator + "LocalDB.safe";

			try
			{
				// A missing file starts an empty store.
				if (!File.Exists(sdbPath))
					return this.InitializeDB();

				byte [] buffer = File.ReadAllBytes(sdbPath);
				if (buffer == null)
				{
					System.Diagnostics.Trace.WriteLine("[cshell][SecureDB][Load]can not read file:" + sdbPath);
					return false;
				}

				Trace.WriteLine("[cshell][SecureDB][Load]raw Size:" + sdbPath + "," + buffer.Length);
				// When Unprotect returns null the file is deleted and the store starts empty, so
				// its old items are lost.
				byte [] trualDBdata = ClientOSEnv.Unprotect(buffer);
				if (trualDBdata == null)
				{
					Trace.WriteLine("[cshell][SecureDB][Load]can not decrypdata:" + sdbPath);
					try
					{
						File.Delete(sdbPath);
						return this.InitializeDB();
					}catch(Exception ex)
					{
						GTrace.TraceException("[SecureDB][reinit]", ex);
					}

					return false;
				}

				Trace.WriteLine("[cshell][SecureDB][Load]real data Size:" + sdbPath + "," + trualDBdata.Length);
				using (MemoryStream ms = new MemoryStream(trualDBdata))
				{
					BinaryReader reader = new BinaryReader(ms);
					if (!this.ReadHeader(reader))
						return false;

					return this.ReadItems(reader);
				}

			}catch(Exception){}
		}

		// Reached when reading the file throws; the exception is swallowed.
		return false;
	}

	public bool WriteHeader(BinaryWriter wr)
	{
		try
		{
			wr.Write((uint)mVersion);
			wr.Write((byte [])mSignature);
			wr.Write((uint)mItemCount);
			wr.Write((uint)mDataSize);
			wr.Write((uint)mBufferSize);

			System.Diagnostics.Trace.WriteLine("[cshell][SecureDB]write header:" + mVersion + "," + mItemCount + "," + mDataSize + "," + mBufferSize);

			return true;

		}catch(Exception ex)
		{
			Trace.WriteLine("[cshell][SecureDB]write header, ex:" + ex.ToString());
		}

		return false;
	}

	public bool SaveItems(BinaryWriter wr)
	{
		// Relies on Save having recounted mItemCount first; with a stale zero no item would be
		// written.
		if (mItemCount == 0)
			return true;

		try
		{
			foreach(WOSCLIENTDBITEM b in mItems.Values)
			{
				b.AddItemToStream(wr);
			}

		}catch(Exception ex)
		{
			Trace.WriteLine("[cshell][SecureDB]SaveItems, ex:" + ex.ToString());
		}

		return true;
	}


	public bool Save()
	{
		// 528 is the header: 4 (version) + 512 (signature) + 4 + 4 + 4. With one 2600-byte login
		// token item the total is 528 + 536 + 2600 = 3664.
		uint newDataSize = 528;
		mItemCount = (uint)0;

		if (mItems != null)
		{
			foreach(WOSCLIENTDBITEM b in mItems.Values)
			{
				mItemCount ++;
				newDataSize += b.ItemSize;
			}
		}

		mDataSize = newDataSize;
		mBufferSize = newDataSize;

		Trace.WriteLine("[cshell][SecureDB][Save]" + mDataSize + "," + mItemCount);

		// A MemoryStream over a given array can't grow, so the sizes summed above must match
		// exactly the bytes WriteHeader and SaveItems write.
		byte [] saveData = new byte[mDataSize];
		using (MemoryStream ms = new MemoryStream(saveData))
		{
			BinaryWriter writer = new BinaryWriter(ms);
			if (!this.WriteHeader(writer))
				return false;

			if (!this.SaveItems(writer))
				return false;
		}

		try
		{
			string sdbPath = ClientOSEnv.ProfilePathRoot + LocalOSFileSys.PathSeperator + "LocalDB.safe";

			// The old file is deleted before the new one is written; if Protect or the write then
			// throws, no file remains until the next successful Save.
			if (File.Exists(sdbPath))
				File.Delete(sdbPath);

			byte [] fileData = ClientOSEnv.Protect(saveData);
			Trace.WriteLine("[cshell][SecureDB][Save][commit]" + mDataSize + "," + mItemCount + "," + fileData.Length);
			File.WriteAllBytes(sdbPath,fileData);

			return true;

		}catch(Exception ex)
		{
			Trace.WriteLine("[cshell][SecureDB][Save][commit]ex:" + mDataSize + "," + mItemCount + "," + ex.Message);
		}

		return false;
	}

} // end of CYNOTIASecurityDB

// Helper Class:
public class SavedTokenInfo
{
	public string UserName;
	public string Token;
	public string AccessPoint;

	/// <summary>
	/// The payload is three fixed UTF-16 fields: user name at offset 0 (520 bytes, 260 characters),
	/// token at 520 (1560 bytes, 780 characters) and access point at 2080 (520 bytes). Data of any
	/// other length than 2600 bytes gives null.
	/// </summary>
	public static SavedTokenInfo GetTokenInfoFromClientDBItem(WOSCLIENTDBITEM Item)
	{
		int exptectedSavedDataSize = 520 + 1560 + 520;
		if (Item == null)
			return null;

		if (Item.ItemData == null || Item.ItemDataSize != exptectedSavedDataSize)
		{
			System.Diagnostics.Trace.WriteLine("[cshell][GetTokenInfo]No exptectdata:" + Item.ItemDataSize + "," + exptectedSavedDataSize);
			return null;
		}

		try
		{
			using (MemoryStream ms = new MemoryStream(Item.ItemData))
			{
				BinaryReader reader = new BinaryReader(ms);

				SavedTokenInfo ti = new SavedTokenInfo();

				byte [] bs_user = reader.ReadBytes(520);
				ti.UserName = GetStringFromNativeBytes(bs_user);
				byte [] bs_token = reader.ReadBytes(1560);
				ti.Token = GetStringFromNativeBytes(bs_token);
				byte [] bs_access = reader.ReadBytes(520);
				ti.AccessPoint = GetStringFromNativeBytes(bs_access);

				GTrace.TraceI("[GetTokenInfo]" + ti.AccessPoint + ", " + ti.UserName);

				return ti;
			}
		}catch(Exception ex)
		{
			GTrace.TraceException("[GetTokenInfo]", ex);
		}

		return null;
	}

	public static string GetStringFromNativeBytes(byte [] buffer)
	{
		// in unicode buffer format
		String sResult = Encoding.Unicode.GetString(buffer);
		// new Char[1] is a one-element array holding '\0', so the split ends the text at the first
		// NUL: "bob" followed by zero padding gives "bob". A field with no NUL returns the whole
		// decoded buffer.
		string [] sSplit = sResult.Split(new Char[1]);

		GTrace.TraceI("[StrFromBuffer]length:" + sSplit[0].Length);

		return sSplit[0];
	}
	
};//end of SavedTokenInfo


/// <summary>
/// Static front end over one shared CYNOTIASecurityDB, where each Guid below names one slot in the
/// store.
/// </summary>
public class CYNOTIASecurity
{
	public static  readonly Guid 	GUISHELL_LOGININTOKEN_INFO	=	new Guid("{5C4AC88E-1ADD-4963-8CAB-C4271FBB238E}");
	public static  readonly Guid   GUISHELL_APPPROXY_TOKEN		=	new Guid("{A367F5D3-CB4F-4027-811B-8C3C28C46460}");

	static private CYNOTIASecurityDB mSecureDB = new CYNOTIASecurityDB();

	public static SavedTokenInfo  GetSavedLoginToken()
	{
		try
		{
			WOSCLIENTDBITEM Item = mSecureDB.GetDBItem(GUISHELL_LOGININTOKEN_INFO);
			if (Item == null)
			{
				Trace.WriteLine("[cshell][CYNOTIASecurity]failed to read");
			}else
			{
				// Null when the stored data isn't the 2600-byte layout SaveLoginToken writes.
				SavedTokenInfo ti = SavedTokenInfo.GetTokenInfoFromClientDBItem(Item);
				Trace.WriteLine("[cshell][CYNOTIASecurity]" + Item.ItemId + "," + Item.ItemDataSize);

				if (ti != null)
					Trace.WriteLine("[cshell][CYNOTIASecurity]" + ti.AccessPoint + "," + ti.UserName);

				return ti;
			}
		}catch(Exception ex)
		{
			Trace.WriteLine("[cshell][CYNOTIASecurity][ex]" + ex.ToString());
		}

		return null;
	}

	public static void SaveAppProxyToken(string Token)
	{
		try
		{
			Trace.WriteLine("[cshell][SaveAppProxyToken]");

			// The app proxy token is stored as raw UTF-8 bytes of any length, unlike the
			// fixed-width login token.
			byte [] buffer = System.Text.Encoding.UTF8.GetBytes(Token);
			WOSCLIENTDBITEM Item = new WOSCLIENTDBITEM(GUISHELL_APPPROXY_TOKEN,"Saved appproxy token info",buffer);
			if (mSecureDB.AddDBItem(Item))
				Trace.WriteLine("[cshell][SaveAppProxyToken]succeed");
			else
				Trace.WriteLine("[cshell][SaveAppProxyToken]failed");
		}catch(Exception ex)
		{
			Trace.WriteLine("[cshell][SaveLoginToken]except:" + ex.Message);
		}
	}

	public static void SaveLoginToken(string AccessPoint, string UserName, String Token)
	{
		try
		{
			Trace.WriteLine("[cshell][SaveLoginToken]" + AccessPoint + "," + UserName);
			// into unicode

			int exptectedSavedDataSize = 520 + 1560 + 520;

			// The same 2600-byte layout SavedTokenInfo reads; zeroed first so each shorter value
			// ends in NUL padding.
			byte [] buffer = new byte[(int)exptectedSavedDataSize];
			Array.Clear(buffer,0,buffer.Length);

			byte [] bUserName = Encoding.Unicode.GetBytes(UserName);
			// A value longer than its field runs into the next field's bytes, and bytes past the
			// end of the buffer make BlockCopy throw, caught below.
			Buffer.BlockCopy(bUserName,0,buffer,0,bUserName.Length);

			byte [] bToken = Encoding.Unicode.GetBytes(Token);
			Buffer.BlockCopy(bToken,0,buffer,520,bToken.Length);

			byte [] bAccessPoint = Encoding.Unicode.GetBytes(AccessPoint);
			Buffer.BlockCopy(bAccessPoint,0,buffer,(520 + 1560),bAccessPoint.Length);

			WOSCLIENTDBITEM Item = new WOSCLIENTDBITEM(GUISHELL_LOGININTOKEN_INFO,"Saved token info",buffer);
			if (mSecureDB.AddDBItem(Item))
				Trace.WriteLine("[cshell][SaveLoginToken]succeed");
			else
				Trace.WriteLine("[cshell][SaveLoginToken]failed");
		}catch(Exception ex)
		{
			Trace.WriteLine("[cshell][SaveLoginToken]except:" + ex.Message);
		}
	}

	public static void DeleteLoginToken()
	{
		// Reports success also when no login token was stored.
		if (mSecureDB.DeleteDBItem(GUISHELL_LOGININTOKEN_INFO))
			Trace.WriteLine("[cshell][DeleteLoginToken]succeed");
		else
			Trace.WriteLine("[cshell][DeleteLoginToken]failed");
	}

}// end of CYNOTIASecurity

}
