using System;

namespace LiteDB
{
    /// <summary>
    /// Attribute to mark a property that should not be mapped into a BsonDocument
    /// </summary>
    public class BsonIgnoreAttribute : Attribute
    {
    }
}
