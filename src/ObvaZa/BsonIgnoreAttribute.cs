namespace ObvaZa
{
    /// <summary>
    /// The model's unqualified BsonIgnore, found before LiteDB's in this namespace. It is LiteDB's
    /// own attribute, so the database leaves these members out. Cpu and Gpu name LiteDB.BsonIgnore
    /// in full instead.
    /// </summary>
    public class BsonIgnoreAttribute : LiteDB.BsonIgnoreAttribute
    {
    }

    public class BsonIgnoreIfDefaultAttribute : LiteDB.BsonIgnoreIfDefaultAttribute
    {
    }
}
