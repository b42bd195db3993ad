// Stand-in for the SQLite.Net ORM's blob serializer contract: replacement written for this project.
using System;

namespace SQLite.Net
{
    /// <summary>
    /// Turns property values that have no SQLite column type into bytes and back.
    /// </summary>
    public interface IBlobSerializer
    {
        byte[] Serialize<T>(T obj);

        object Deserialize(byte[] data, Type type);

        bool CanDeserialize(Type type);
    }
}
