using System;

namespace LiteDB
{
    /// <summary>
    /// Attribute to mark class properties that should be ignored if the value is default(T)
    /// Is like [BsonIgnore] but only applied if the value is default
    /// </summary>
    public class BsonIgnoreIfDefaultAttribute : Attribute
    {
    }
}
