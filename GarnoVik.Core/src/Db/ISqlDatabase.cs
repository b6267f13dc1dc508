namespace GarnoVik.Core.Db;

/// <summary>
/// 本地 SQL 数据库（SQLite）的通用接口。
/// </summary>
public interface ISqlDatabase : System.IDisposable
{
    /// <summary>执行查询并返回结果集（带列元数据）。</summary>
    Rows Query(string sql, params object[] args);

    /// <summary>执行查询并返回第一行第一列的值（无结果时返回 null）。</summary>
    object Scalar(string sql, params object[] args);

    /// <summary>执行非查询语句，返回受影响行数。</summary>
    int Exec(string sql, params object[] args);

    /// <summary>返回最近一次 INSERT 生成的行 id。</summary>
    long LastInsertId();

    /// <summary>在同一连接+同一事务中执行 body（需要事务组合性时使用）。</summary>
    void InTransaction(System.Action body);
}
