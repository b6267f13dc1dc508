/*
 * Implements IKvStore over the config table: Get returns null when the key has no row, and Put
 * writes with INSERT OR REPLACE.
 */
using GarnoVik.Core.License;

namespace GarnoVik.Core.Db
{
    public class DbKvStore : IKvStore
    {
        private readonly DbManager _db;

        public DbKvStore(DbManager db)
        {
            _db = db;
        }

        public string Get(string key)
        {
            object v = _db.Db().Scalar("SELECT value FROM config WHERE key = ?", key);
            return v == null ? null : v.ToString();
        }

        public void Put(string key, string value)
        {
            _db.Db().Exec("INSERT OR REPLACE INTO config(key, value) VALUES(?, ?)", key, value);
        }
    }
}
