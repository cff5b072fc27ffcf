using System;
using Microsoft.Devices.Sensors;

namespace My_MovieDB
{
    /// <summary>
    /// Raises ShakeEvent when the phone is shaken: several sharp changes of acceleration within a
    /// second. The event comes on the sensor's thread, not the UI thread.
    /// </summary>
    public class ShakeDetector
    {
        // A change of at least this many g between two readings counts as a jolt.
        const double JoltThreshold = 1.5;
        const int JoltsPerShake = 3;
        static readonly TimeSpan ShakeWindow = TimeSpan.FromSeconds(1);

        Accelerometer accelerometer;
        AccelerometerReadingEventArgs lastReading;
        DateTimeOffset firstJolt;
        int jolts;

        public event EventHandler ShakeEvent;

        public ShakeDetector()
        {
            accelerometer = new Accelerometer();
            accelerometer.ReadingChanged += Accelerometer_ReadingChanged;
        }

        public void Start()
        {
            lastReading = null;
            jolts = 0;
            accelerometer.Start();
        }

        public void Stop()
        {
            accelerometer.Stop();
        }

        private void Accelerometer_ReadingChanged(object sender, AccelerometerReadingEventArgs e)
        {
            if (lastReading != null)
            {
                double dx = e.X - lastReading.X;
                double dy = e.Y - lastReading.Y;
                double dz = e.Z - lastReading.Z;
                if (Math.Sqrt(dx * dx + dy * dy + dz * dz) >= JoltThreshold)
                {
                    // Jolts further apart than the window start a new count.
                    if (jolts == 0 || e.Timestamp - firstJolt > ShakeWindow)
                    {
                        jolts = 0;
                        firstJolt = e.Timestamp;
                    }

                    jolts++;
                    if (jolts == JoltsPerShake)
                    {
                        jolts = 0;
                        if (ShakeEvent != null)
                            ShakeEvent(this, EventArgs.Empty);
                    }
                }
            }
            lastReading = e;
        }
    }
}
