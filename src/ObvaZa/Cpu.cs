/*
 * Describes one CPU by name, with live temperature and usage kept out of the database; equality
 * and hashing use the name alone, so readings never affect matching.
 */
namespace ObvaZa
{
    public class Cpu
    {
        public string name { get; set; }

        [LiteDB.BsonIgnore]
        public float temperature { get; set; }
        [LiteDB.BsonIgnore]
        public float usage { get; set; }

        public override bool Equals(object obj)
        {
            var x = obj as Cpu;
            if (x == null) return false;
            return name == x.name;
        }

        public override int GetHashCode()
        {
            return name.GetHashCode();
        }

        [LiteDB.BsonIgnore]
        public string nameLower => name.ToLowerInvariant();

        public override string ToString() => name;
    }
}
