// Stand-in for the Kinect SDK's microphone array (a device, not rebuilt here): it hears standard
// input, so what is typed in the terminal is what the sensor hears.
using System;
using System.IO;

namespace Microsoft.Research.Kinect.Audio {
    public enum SystemMode { OptibeamArrayOnly }

    public class KinectAudioSource : IDisposable {
        public bool FeatureMode { get; set; }
        public bool AutomaticGainControl { get; set; }
        public SystemMode SystemMode { get; set; }

        public Stream Start() {
            return Console.OpenStandardInput();
        }

        public void Dispose() {
        }
    }
}
