namespace ArasES_Models
{
    public class FileProcessor
    {
        public string Id { get; set; }
        public string Url { get; set; }
        public int MaxInstancePower { get; set; }
        public int CurrentAgentInstancePower { get; set; }
        public int CurrentFPInstancePower { get; set; }

        // Milliseconds since 1970-01-01 UTC.
        public long LastUpdated { get; set; }

        // The share of MaxInstancePower that is in use.
        public double Rate
        {
            get { return (double)CurrentAgentInstancePower / MaxInstancePower; }
        }
    }
}
