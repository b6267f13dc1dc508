/*
 * Bundles the database, token store, device slots and data directory that handlers share. Only
 * DataDir can be reassigned after construction, and only from inside this assembly.
 */
using GarnoVik.Core.Db;
using GarnoVik.Core.Http;

namespace GarnoVik.Core
{
    /// <summary>处理器共用的服务端上下文：数据库、会话、设备槽与数据目录。</summary>
    public sealed class ApiContext
    {
        public ApiContext(DbManager db, TokenStore tokens, DeviceSlots deviceSlots, string dataDir)
        {
            Db = db;
            Tokens = tokens;
            DeviceSlots = deviceSlots;
            DataDir = dataDir;
        }

        public DbManager Db { get; }
        public TokenStore Tokens { get; }
        public DeviceSlots DeviceSlots { get; }
        public string DataDir { get; internal set; }
    }
}
