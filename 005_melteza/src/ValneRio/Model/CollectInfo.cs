/*
 * Data shapes for one collected event and for the buffered batch of events that Collect posts,
 * where the batch decides when it is full.
 */
using ValneRio.Utils;
using System.Collections.Generic;

namespace ValneRio.Model
{
    public class CollectInfo
    {
        public string pid = "";

        public string guid = "";

        public SoftInfo soft_info = null;

        public UserInfo user_info = null;

        public OperatorInfo operator_info = null;
    }

    /// <summary>
    /// Buffer of entries with a size threshold; it does no locking of its own.
    /// </summary>
    public class CollectBatchInfo
    {
        private int bucket = 5;

        public List<CollectInfo> collect_infos = new List<CollectInfo>();

        public bool IsFill()
        {
            // Full at bucket entries or more; with the default of 5, the fifth added entry makes
            // it full.
            return collect_infos.Count >= bucket;
        }

        /// <summary>
        /// Copies the threshold and the entry references into a new list, so clearing the original
        /// leaves the copy intact; the entries themselves are shared.
        /// </summary>
        public CollectBatchInfo Clone()
        {
            CollectBatchInfo info = new CollectBatchInfo();
            info.bucket = bucket;
            info.collect_infos.AddRange(collect_infos);
            return info;
        }

        public void SetBucket(int bucket)
        {
            this.bucket = bucket;
        }
    }
}
