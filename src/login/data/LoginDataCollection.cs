/*
 * Keeps a list of login data keyed by connection name. Adding data whose connection name is
 * already present overwrites that entry in place. Lookup and removal by name find the first entry
 * with that name through the same linear scan.
 */
using com.sap.nw.nwbc.httpruntime.login.api;
using com.sap.nw.nwbc.util.trace;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace com.sap.nw.nwbc.httpruntime.login.data
{
	/// <summary> This class contains a list of ILoginData objects.
	/// 
	/// Version: 1.0 
	/// Since: 560
	/// 
	/// </summary>
	[ClassInterface(ClassInterfaceType.None), ComVisible(false)]
	public class LoginDataCollection : System.Collections.Generic.List<ILoginData>, ILoginDataCollection
	{
		public void AddLoginData(ILoginData data)
		{
			using (new Footprint(null, "Name=", data.ConnectionName))
			{
				// Matching uses string ==, so it is ordinal and case sensitive: "ABC" and "abc"
				// become two separate entries.
				int index = FindLoginData(data.ConnectionName);
				if (index >= 0 && index < Count)
				{
					this[index] = data;
					Log.Verbose("Replaced LoginData : " + data.ToString());
				}
				else
				{
					Add(data);
					Log.Verbose("Added LoginData : " + data.ToString());
				}
			}
		}

		public ILoginData GetLoginData(string connectionName)
		{
			int index = FindLoginData(connectionName);
			if (index >= 0 && index < Count)
				return this[index];
			else
				return null;
		}

		public List<ILoginData> Items
		{
			get
			{
				return this;
			}
		}

		#region ILoginDataCollection Members

		int ILoginDataCollection.Count
		{
			get
			{
				return Count;
			}
		}

		public bool Remove(string connectionName)
		{
			int index = FindLoginData(connectionName);
			if (index >= 0 && index < Count)
			{
				return Remove(this[index]);
			}
			else
				return false;
		}

		public bool RemoveAll()
		{
			int iCount = Count;
			Clear();

			// True only when the list held at least one entry; clearing an already empty list
			// returns false.
			return (iCount != Count);
		}

		string ILoginDataCollection.ToString()
		{
			string result = string.Empty;

			foreach (ILoginData data in this)
			{
				result += data.ToString() + "\n\n";
			}
			return result;
		}

		#endregion

		/// <summary>
		/// Returns the index of the first entry whose ConnectionName equals the given name, or -1;
		/// a null name matches entries whose name is null.
		/// </summary>
		private int FindLoginData(string connectionName)
		{
			int i = 0;
			foreach (ILoginData loginData in this)
			{
				if (loginData.ConnectionName == connectionName)
					return i;
				i++;
			}
			return -1;
		}
	}
}
