namespace GarnoVik.Core.License;

/// <summary>简单的键值存储接口。</summary>
public interface IKvStore
{
    /// <summary>读取键对应的值。</summary>
    string Get(string key);

    /// <summary>写入键值。</summary>
    void Put(string key, string value);
}
