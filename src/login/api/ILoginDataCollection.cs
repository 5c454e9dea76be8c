using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace com.sap.nw.nwbc.httpruntime.login.api
{
	/// <summary>
	/// Login data is keyed by connection name, so GetLoginData and Remove look entries up by that
	/// name.
	/// </summary>
	[ComVisible(false)]
	public interface ILoginDataCollection
	{
		/// <summary>
		/// Adds a new login data (provided as an instance of ILoginData class) to the collection.
		/// </summary>
		/// <param name="data">This loginData instance will be added to collection.</param>
		void AddLoginData(ILoginData data);
		/// <summary>
		/// This method will return the loginData instance from collection by connection name.
		/// </summary>
		/// <param name="connectionName">All login data instances in collection are identified by connection name.</param>
		/// <returns></returns>
		ILoginData GetLoginData(string connectionName);
		/// <summary>
		/// This property returns list of login data instances.
		/// </summary>
		List<ILoginData> Items { get; }
		/// <summary>
		/// This property returns number of login data instances in the collection.
		/// </summary>
		int Count { get; }
		/// <summary>
		/// Returns information about collection contents.
		/// </summary>
		/// <returns></returns>
		string ToString();
		/// <summary>
		/// This method checks if login data instance is present in the collection.
		/// </summary>
		/// <param name="data">Instance of login data to search in collection.</param>
		/// <returns>True if login data instance is in collection, false otherwice.</returns>
		bool Contains(ILoginData data);
        /// <summary>
        /// This method removes login data instance from the collection.
        /// </summary>
        /// <param name="connectionName">All login data instances in collection are identified by connection name.</param>
        /// <returns></returns>
        bool Remove(string connectionName);

        /// <summary>
        /// This method removes all login data instance from the collection.
        /// </summary>
        /// <returns></returns>
        bool RemoveAll();
    }
}
