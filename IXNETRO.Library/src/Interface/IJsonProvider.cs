/*
 * The JSON serializer contract; the tests exercise its JSON implementation.
 */
using System;

namespace IXNETRO.Library.Interface
{
    public interface IJsonProvider
    {
        string Serialize(object value, bool ignoreNullData, bool indented);
        object DeSerialize(string value, Type type);
        T DeSerialize<T>(string value);
    }
}
