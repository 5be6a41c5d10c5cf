// Stand-in for the Kinect sensor SDK (a device, not rebuilt here): the sensor is a text file named by
// the environment variable KINECT_STANDIN, read again about 30 times a second. Each line is
// "status NAME", "JOINT x y z" or "depth MM". Without the variable no sensor is plugged in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace Microsoft.Research.Kinect.Nui {
    public enum KinectStatus { Connected, Disconnected, NotPowered, NotReady, Error }

    [Flags]
    public enum RuntimeOptions { UseDepthAndPlayerIndex = 1, UseColor = 2, UseSkeletalTracking = 8, UseDepth = 32 }

    public enum ImageStreamType { Depth }

    public enum ImageResolution { Resolution320x240 }

    public enum ImageType { DepthAndPlayerIndex }

    public enum SkeletonTrackingState { NotTracked, Tracked }

    public enum JointID { Spine, ShoulderCenter, HandLeft, HandRight }

    public struct Vector {
        public float X, Y, Z;
    }

    public struct Joint {
        public JointID ID;
        public Vector Position;
    }

    public class JointsCollection {
        private readonly Dictionary<JointID, Joint> joints;

        internal JointsCollection(Dictionary<JointID, Joint> joints) {
            this.joints = joints;
        }

        /// <summary>
        /// A joint the file does not give stands at the origin.
        /// </summary>
        public Joint this[JointID id] {
            get {
                Joint joint;
                joints.TryGetValue(id, out joint);
                return joint;
            }
        }
    }

    public class SkeletonData {
        public SkeletonTrackingState TrackingState { get; internal set; }
        public JointsCollection Joints { get; internal set; }
    }

    public class SkeletonFrame {
        public SkeletonData[] Skeletons { get; internal set; }
    }

    public class SkeletonFrameReadyEventArgs : EventArgs {
        public SkeletonFrame SkeletonFrame { get; internal set; }
    }

    public class PlanarImage {
        public byte[] Bits;
    }

    public class ImageFrame {
        public PlanarImage Image;
    }

    public class ImageFrameReadyEventArgs : EventArgs {
        public ImageFrame ImageFrame { get; internal set; }
    }

    public class StatusChangedEventArgs : EventArgs {
        public Runtime KinectRuntime { get; internal set; }
        public KinectStatus Status { get; internal set; }
    }

    public class SkeletonEngine {
        public bool TransformSmooth { get; set; }
    }

    public class ImageStream {
        /// <summary>
        /// The stand-in always streams 320x240 depth with player indexes.
        /// </summary>
        public void Open(ImageStreamType streamType, int poolSize, ImageResolution resolution, ImageType image) {
        }
    }

    public class KinectSensorCollection {
        private Runtime sensor;
        private Timer timer;

        /// <summary>
        /// Raised on the thread that found the sensor, while it pumps Windows Forms messages. Another
        /// file is another sensor.
        /// </summary>
        public event EventHandler<StatusChangedEventArgs> StatusChanged;

        public int Count {
            get { return Sensor() == null ? 0 : 1; }
        }

        public Runtime this[int index] {
            get { return Sensor(); }
        }

        private Runtime Sensor() {
            string path = Environment.GetEnvironmentVariable("KINECT_STANDIN");
            if (path == null) {
                return null;
            }
            if (sensor == null || sensor.path != path) {
                if (timer != null) {
                    timer.Dispose();
                }
                sensor = new Runtime(path);
                timer = new Timer { Interval = 33 };
                timer.Tick += delegate { Poll(); };
                timer.Start();
            }
            return sensor;
        }

        private void Poll() {
            KinectStatus before = sensor.Status;
            sensor.Read();
            if (sensor.Status != before && StatusChanged != null) {
                StatusChanged(this, new StatusChangedEventArgs { KinectRuntime = sensor, Status = sensor.Status });
            }
        }
    }

    public class Runtime {
        public static readonly KinectSensorCollection Kinects = new KinectSensorCollection();

        private const int DEPTH_WIDTH = 320, DEPTH_HEIGHT = 240;
        internal readonly string path;
        private bool initialized;

        public KinectStatus Status { get; private set; }
        public SkeletonEngine SkeletonEngine { get; private set; }
        public ImageStream DepthStream { get; private set; }

        public event EventHandler<SkeletonFrameReadyEventArgs> SkeletonFrameReady;
        public event EventHandler<ImageFrameReadyEventArgs> DepthFrameReady;

        internal Runtime(string path) {
            this.path = path;
            SkeletonEngine = new SkeletonEngine();
            DepthStream = new ImageStream();
            Read();
        }

        /// <summary>
        /// The options are ignored in this stub, so skeleton and depth frames are both raised
        /// whatever flags are passed, whereas the Kinect SDK delivers only the streams the options
        /// ask for.
        /// </summary>
        public void Initialize(RuntimeOptions options) {
            initialized = true;
        }

        public void Uninitialize() {
            initialized = false;
        }

        /// <summary>
        /// Reads the file's state; while initialised, raises one skeleton frame and one depth frame
        /// from it.
        /// </summary>
        internal void Read() {
            KinectStatus status = KinectStatus.Connected;
            Dictionary<JointID, Joint> joints = new Dictionary<JointID, Joint>();
            int depth = 0;
            foreach (string line in File.ReadAllLines(path)) {
                string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) {
                    continue;
                }
                if (words[0] == "status") {
                    status = (KinectStatus)Enum.Parse(typeof(KinectStatus), words[1]);
                } else if (words[0] == "depth") {
                    depth = int.Parse(words[1], CultureInfo.InvariantCulture);
                } else {
                    JointID id = (JointID)Enum.Parse(typeof(JointID), words[0]);
                    joints[id] = new Joint { ID = id, Position = new Vector { X = ParseFloat(words[1]), Y = ParseFloat(words[2]), Z = ParseFloat(words[3]) } };
                }
            }
            Status = status;
            if (!initialized) {
                return;
            }

            // This stub gives an empty array when the file names no joint, and otherwise a single
            // tracked skeleton, unlike the Kinect SDK, which always fills a fixed set of skeleton
            // slots and marks the unused ones NotTracked.
            SkeletonData[] skeletons = joints.Count == 0 ? new SkeletonData[0] :
                new[] { new SkeletonData { TrackingState = SkeletonTrackingState.Tracked, Joints = new JointsCollection(joints) } };
            if (SkeletonFrameReady != null) {
                SkeletonFrameReady(this, new SkeletonFrameReadyEventArgs { SkeletonFrame = new SkeletonFrame { Skeletons = skeletons } });
            }

            // Each pixel is 16 bits, low byte first: the depth in millimetres above a 3-bit player
            // index, here player 1 in every pixel, or no player at all.
            byte[] bits = new byte[DEPTH_WIDTH * DEPTH_HEIGHT * 2];
            if (depth > 0) {
                int pixel = depth << 3 | 1;
                for (int i = 0; i < bits.Length; i += 2) {
                    bits[i] = (byte)pixel;
                    bits[i + 1] = (byte)(pixel >> 8);
                }
            }
            if (DepthFrameReady != null) {
                DepthFrameReady(this, new ImageFrameReadyEventArgs { ImageFrame = new ImageFrame { Image = new PlanarImage { Bits = bits } } });
            }
        }

        private static float ParseFloat(string text) {
            return float.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
