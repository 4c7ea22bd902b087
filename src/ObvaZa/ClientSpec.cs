/*
 * Holds eight string properties and gives instances value equality over all of them, with a
 * matching hash code, so equal instances count as one key in hash-based sets and dictionaries.
 */
namespace ObvaZa
{
    public class ClientSpec
    {
        public string baseboard { get; set; }
        public string cpuStrOnly { get; set; }
        public string memoryStrOnly { get; set; }
        public string gpuStrOnly { get; set; }
        public string videoHardwareIds { get; set; }
        public string nicDescription { get; set; }
        public string nicStrOnly { get; set; }
        public string physicalDrivesStr { get; set; }

        public override bool Equals(object obj)
        {
            // The as cast yields null for a null argument or any other type, so both return false,
            // while a derived instance still gets compared.
            ClientSpec m = obj as ClientSpec;
            if (m == null)
                return false;
            // String == compares ordinally and case-sensitively; two null fields count as equal,
            // but null and empty differ.
            return this.baseboard == m.baseboard &&
                    this.cpuStrOnly == m.cpuStrOnly &&
                    this.memoryStrOnly == m.memoryStrOnly &&
                    this.gpuStrOnly == m.gpuStrOnly &&
                    this.videoHardwareIds == m.videoHardwareIds &&
                    this.nicDescription == m.nicDescription &&
                    this.nicStrOnly == m.nicStrOnly &&
                    this.physicalDrivesStr == m.physicalDrivesStr;
        }

        public override int GetHashCode()
        {
            // A null field adds 0, so instances Equals treats as equal always hash alike; with
            // every field null the hash is 0.
            return (this.baseboard?.GetHashCode() ?? 0) ^
                    (this.cpuStrOnly?.GetHashCode() ?? 0) ^
                    (this.memoryStrOnly?.GetHashCode() ?? 0) ^
                    (this.gpuStrOnly?.GetHashCode() ?? 0) ^
                    (this.videoHardwareIds?.GetHashCode() ?? 0) ^
                    (this.nicDescription?.GetHashCode() ?? 0) ^
                    (this.nicStrOnly?.GetHashCode() ?? 0) ^
                    (this.physicalDrivesStr?.GetHashCode() ?? 0);
        }
    }
}
