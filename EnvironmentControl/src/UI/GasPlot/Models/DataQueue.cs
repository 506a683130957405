/*
 * Fixed-size rolling buffer of samples guarded by one lock, so Add and GetDataPoints can run on
 * different threads. Once the buffer is full, each Add drops the oldest value.
 */
using System.Collections.Generic;
using OxyPlot;

namespace EnvironmentControl.UI.GasPlot.Models {
  public class DataQueue {
    private Queue<double> data;
    private int capacity;
    private object objectLock = new object();

    public DataQueue(int capacity) {
      this.capacity = capacity;
      this.data = new Queue<double>(capacity);
    }

    public void Add(double value) {
      lock (objectLock) {
        if (data.Count == capacity) {
          data.Dequeue();
        }
        data.Enqueue(value);
      }
    }

    public List<DataPoint> GetDataPoints(int interval) {
      lock (objectLock) {
        var dataPoints = new List<DataPoint>();
        // Puts the newest sample at x = 0. With 3 samples and interval 1, x runs -2, -1, 0 seconds
        // and is then divided by 60 to give minutes.
        double x = -1 * data.Count * interval;
        foreach (var y in data) {
          x += interval;
          dataPoints.Add(new DataPoint(x/60.0, y));
        }
        return dataPoints;
      }
    }
  }
}
