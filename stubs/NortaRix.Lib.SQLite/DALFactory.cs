// 厂商库 NortaRix.Lib.SQLite 的替代实现：DAL 工厂，每次调用返回一个新实例
namespace NortaRix.Lib.SQLite
{
    public static class DALFactory
    {
        public static T GetDAL<T>() where T : DbBase, new() => new T();
    }
}
