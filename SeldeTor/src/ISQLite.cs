/*
 * Declares one method by which implementations supply an SQLiteConnection.
 */
using SQLite;

namespace SeldeTor
{
	public interface ISQLite
	{
		SQLiteConnection GetConnection();
	}
}
