using System.Collections.Generic;
using System.Linq;

namespace ImageIO.Models
{
    /// <summary>
    /// The dataset positions an image provider holds. Providers keep adding to one instance while
    /// it is handed out, so every member is thread-safe.
    /// </summary>
    public class DatasetSize
    {
        private readonly HashSet<DatasetPosition> _datasetPositions = new HashSet<DatasetPosition>();
        private readonly object _objectLock = new object();

        /// <summary>
        /// The 1-based views of all held positions, in ascending order.
        /// </summary>
        public IReadOnlyList<int> Views
        {
            get
            {
                lock (_objectLock)
                    return _datasetPositions.Select(p => p.View).Distinct().OrderBy(v => v).ToList();
            }
        }

        public void Clear()
        {
            lock (_objectLock)
                _datasetPositions.Clear();
        }

        public void AddDatasetPosition(DatasetPosition datasetPosition)
        {
            lock (_objectLock)
                _datasetPositions.Add(datasetPosition);
        }
    }
}
