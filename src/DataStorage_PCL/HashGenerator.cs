using System;

namespace ZENVANIX.DataStorage_PCL
{
    /// <summary>
    /// Picks the shard of an experiment from its id. The result depends only on the id's text
    /// (FNV-1a over the normalized id), so it is the same in every process; the empty Guid is
    /// shard 0.
    /// </summary>
    public class HashGenerator
    {
        private readonly int _numberOfShards;

        public HashGenerator(int numberOfShards)
        {
            _numberOfShards = numberOfShards;
        }

        public int CalculateHash(string experimentId)
        {
            Guid id;
            if (Guid.TryParse(experimentId, out id))
            {
                if (id == Guid.Empty) return 0;
                experimentId = id.ToString();
            }
            uint hash = 2166136261;
            foreach (char c in experimentId)
            {
                hash = (hash ^ c) * 16777619;
            }
            return (int)(hash % (uint)_numberOfShards);
        }
    }
}
