using System;
using System.Diagnostics.CodeAnalysis;
using NServiceKit.Text;
using SQLite.Net;

namespace ZENVANIX.DataStorage
{
    /// <summary>
	/// The CustomOrmSerializer class is used to store custom types other than simple data
	/// types (int, string, Guid, etc.) used by the OR/M.
	/// </summary>
    public class CustomOrmSerializer : IBlobSerializer
    {
       
        public byte[] Serialize<T>(T obj)
        {
            // Objects are stored as JSON text encoded as UTF-8 bytes, so Deserialize must decode
            // the same way.
            var json = JsonSerializer.SerializeToString(obj);
            return System.Text.Encoding.UTF8.GetBytes(json);
         }
        /// <summary>
        /// Round-trips through the byte form so the string is exactly what would be stored.
        /// </summary>
        public string SerializeToString<T>(T obj)
        {
            var data = Serialize(obj);
            return System.Text.Encoding.UTF8.GetString(data);
        }
        public object Deserialize(byte[] data, Type type)
        {
            if( data == null )
                throw new ArgumentNullException("data");
            if( type == null )
                throw new ArgumentNullException("type");
            var json = System.Text.Encoding.UTF8.GetString(data);

            return JsonSerializer.DeserializeFromString(json, type);
        }
        /// <summary>
        /// Every non-null type is reported as deserializable; failures only show up in Deserialize.
        /// </summary>
        public bool CanDeserialize(Type type)
        {
            if(type == null)
                throw new ArgumentNullException("type");
            return true;
           
        }

    }


   
}
