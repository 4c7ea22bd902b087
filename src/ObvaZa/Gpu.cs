/*
 * One GPU, matched by hardware id and name together; temperature and usage are live readings kept
 * out of the database and left out of equality.
 */
namespace ObvaZa
{
    public class Gpu
    {
        public string hardwareId { get; set; }
        public string name { get; set; }

        [LiteDB.BsonIgnore]
        public float temperature { get; set; }
        [LiteDB.BsonIgnore]
        public float usage { get; set; }

        public override bool Equals(object obj)
        {
            var x = obj as Gpu;
            if (x == null) return false;
            return hardwareId == x.hardwareId && name == x.name;
        }

        public override int GetHashCode()
        {
            // Both fields are XORed, so Gpus that are equal under Equals get the same hash.
            return hardwareId.GetHashCode() ^ name.GetHashCode();
        }

        [LiteDB.BsonIgnore]
        public string nameLower => name.ToLowerInvariant();

        public override string ToString() => name;
    }
}
