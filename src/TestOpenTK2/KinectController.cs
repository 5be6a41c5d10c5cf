/*
 * Drives the controller from a Kinect sensor: skeleton frames set the joystick from arm angles,
 * depth frames set the throttle from how near the player stands, and a background speech thread
 * sets the camera mode and toggles fog and toon. Sensor and recognizer events arrive on their own
 * threads and write the fields the getters return. A spoken camera mode is held until
 * GetCameraMode has read it and the next Update clears it to NO_KEY. A disconnect or error status
 * shuts the sensor down and switches the game to the keyboard.
 */
using System;
using System.IO;
using Microsoft.Research.Kinect.Nui;
using Microsoft.Research.Kinect.Audio;
using OpenTK;
using Microsoft.Speech.AudioFormat;
using Microsoft.Speech.Recognition;
using System.Linq;
using System.Threading;
using System.Runtime.CompilerServices;

namespace TestOpenTK2 {
    class KinectController : IControllerDevice {
        private Runtime Kinect;
        /// <summary>
        /// Static so that clearing it stops a speech loop started by any instance; the loop checks
        /// it once a second.
        /// </summary>
        private static bool speechRunning = true;
        private static Thread speechThread;
        private StarterKit.Game parent;

        private Vector2 joy = new Vector2(0.5f, 0.5f);
        private float throttle = 0.5f;
        private CameraMode cameraMode = CameraMode.NO_KEY;
        /// <summary>
        /// Set when GetCameraMode is read so the next Update clears the mode; a newly recognized
        /// phrase resets it.
        /// </summary>
        private bool readSpeechState = false;
        private bool isFog = false;
        private bool isToon = false;
        /// <summary>
        /// The status handler is subscribed only once, so it stays bound to the first instance:
        /// that instance's parent and sensor get every later status change.
        /// </summary>
        private static bool firstTimeConstructing = true;

        public KinectController(StarterKit.Game parent) {
            this.parent = parent;
            if (firstTimeConstructing) {
                Runtime.Kinects.StatusChanged += Kinects_StatusChanged;
                firstTimeConstructing = false;
            }
            // Construction throws KinectInitException when no sensor is attached or the first one
            // is not Connected.
            if (Runtime.Kinects.Count == 0) {
                throw new KinectInitException(GetErrorMesage(KinectStatus.Disconnected));
            }
            Kinect = Runtime.Kinects[0];
            if (Kinect.Status != KinectStatus.Connected) {
                throw new KinectInitException(GetErrorMesage(Kinect.Status));
            }

            Kinect.Initialize(RuntimeOptions.UseDepthAndPlayerIndex | RuntimeOptions.UseDepth | RuntimeOptions.UseSkeletalTracking | RuntimeOptions.UseColor);
            Kinect.SkeletonEngine.TransformSmooth = true;
            
            Kinect.DepthStream.Open(ImageStreamType.Depth, 2, ImageResolution.Resolution320x240, ImageType.DepthAndPlayerIndex);

            Kinect.SkeletonFrameReady += kinect_SkeletonFrameReady;
            Kinect.DepthFrameReady += kinect_DepthFrameReady;

            // The last controller's speech thread is stopped and waited for, so it cannot miss the
            // cleared flag and run on beside the new one.
            speechRunning = false;
            if (speechThread != null) {
                speechThread.Join();
            }
            speechRunning = true;
            speechThread = new Thread(new ThreadStart(SpeechEngine)) { IsBackground = true };
            speechThread.Start();
            
        }

        /// <summary>
        /// Connected hands control to the Kinect, the listed failure statuses shut down and fall
        /// back to the keyboard, and every status is then shown, Connected with an empty message.
        /// </summary>
        void Kinects_StatusChanged(object sender, StatusChangedEventArgs e) {
            switch (e.Status) {
                case KinectStatus.Connected:
                    parent.SetControllerKinect();
                    break;
                case KinectStatus.NotPowered:
                case KinectStatus.NotReady:
                case KinectStatus.Disconnected:
                case KinectStatus.Error:
                    ShutdownKinect();
                    parent.SetControllerKeyboard();
                    break;
            }
            parent.DisplayKinectError(GetErrorMesage(e.Status));
        }

        private string GetErrorMesage(KinectStatus status) {
            switch (status) {
                case KinectStatus.NotPowered:
                    return "Please plug Kinect into wall outlet";
                case KinectStatus.Disconnected:
                    return "Please plug in your Kinect";
                case KinectStatus.NotReady:
                    return "Kinect not ready";
                case KinectStatus.Connected:
                    return "";
                case KinectStatus.Error:
                    return "Kinect error!";
                default:
                    return "Unknown status " + status;
            }
        }

        /// <summary>
        /// Clearing speechRunning lets the speech thread leave its sleep loop within about a
        /// second; the frame handlers are detached before the sensor is uninitialized.
        /// </summary>
        void ShutdownKinect() {
            speechRunning = false;
            if (Kinect != null) {
                Kinect.SkeletonFrameReady -= kinect_SkeletonFrameReady;
                Kinect.DepthFrameReady -= kinect_DepthFrameReady;
                Kinect.Uninitialize();
            }
        }

        #region Speech
        /// <summary>
        /// If no Kinect recognizer is installed this returns at once and speech control stays off
        /// for this thread.
        /// </summary>
        private void SpeechEngine() {
            using (var source = new KinectAudioSource {
                FeatureMode = true,
                AutomaticGainControl = false,
                SystemMode = SystemMode.OptibeamArrayOnly
            }) {

                RecognizerInfo ri = GetKinectRecognizer();
                if (ri == null) {
                    Console.WriteLine("Could not find Kinect speech recognizer. Please refer to the sample requirements.");
                    return;
                }
                Console.WriteLine("Using: {0}", ri.Name);

                using (var sre = new SpeechRecognitionEngine(ri.Id)) {
                    var commands = new Choices();
                    commands.Add("standard");
                    commands.Add("fixed");
                    commands.Add("first person");
                    commands.Add("wide");
                    commands.Add("doppler");
                    commands.Add("fog");
                    commands.Add("toon");

                    var gb = new GrammarBuilder { Culture = ri.Culture };
                    gb.Append(commands);
                    var g = new Grammar(gb);
                    sre.LoadGrammar(g);
                    sre.SpeechRecognized += SreSpeechRecognized;
                    sre.SpeechHypothesized += SreSpeechHypothesized;
                    sre.SpeechRecognitionRejected += SreSpeechRecognitionRejected;
                    
                    using (Stream s = source.Start()) {
                        sre.SetInputToAudioStream(s, new SpeechAudioFormatInfo(EncodingFormat.Pcm, 16000, 16, 1, 32000, 2, null));
                        Console.WriteLine("Recognizing...");
                        sre.RecognizeAsync(RecognizeMode.Multiple);
                        // Recognition runs asynchronously; this loop only keeps the audio source
                        // and engine alive until speechRunning is cleared.
                        while (speechRunning) {
                            Thread.Sleep(1000);
                        }
                        Console.WriteLine("Stopping recognizer...");
                        sre.RecognizeAsyncStop();
                    }
                }
            }
        }

        private static RecognizerInfo GetKinectRecognizer() {
            // Accepts a recognizer whose AdditionalInfo marks it as a Kinect one and whose culture
            // is en-US; a missing key leaves value null, which fails the match, and with no match
            // the method returns null.
            Func<RecognizerInfo, bool> matchingFunc = r => {
                string value;
                r.AdditionalInfo.TryGetValue("Kinect", out value);
                return "True".Equals(value, StringComparison.InvariantCultureIgnoreCase) && "en-US".Equals(r.Culture.Name, StringComparison.InvariantCultureIgnoreCase);
            };
            return SpeechRecognitionEngine.InstalledRecognizers().Where(matchingFunc).FirstOrDefault();
        }

        private void SreSpeechRecognitionRejected(object sender, SpeechRecognitionRejectedEventArgs e) {
            Console.WriteLine("\nSpeech Rejected");
        }

        private void SreSpeechHypothesized(object sender, SpeechHypothesizedEventArgs e) {
            Console.Write("\rSpeech Hypothesized: \t{0}", e.Result.Text);
        }

        /// <summary>
        /// Synchronized with Update, so a new result and the clearing of the camera mode cannot
        /// interleave.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void SreSpeechRecognized(object sender, SpeechRecognizedEventArgs e) {
            Console.WriteLine("Confidence: " + e.Result.Confidence);
            if (e.Result.Confidence < 0.7) {
                return;
            }
            // Clearing the flag stops a pending Update from wiping the new mode before
            // GetCameraMode has returned it.
            readSpeechState = false;
            switch (e.Result.Text) {
                case "standard":
                    cameraMode = CameraMode.STANDARD;
                    break;
                case "fixed":
                    cameraMode = CameraMode.FIXED;
                    break;
                case "first person":
                    cameraMode = CameraMode.FIRST_PERSON;
                    break;
                case "wide":
                    cameraMode = CameraMode.WIDE;
                    break;
                case "doppler":
                    cameraMode = CameraMode.DOPPLER;
                    break;
                case "fog":
                    isFog = !isFog;
                    break;
                case "toon":
                    isToon = !isToon;
                    break;
            }
            Console.WriteLine("\nSpeech Recognized: \t{0}", e.Result.Text);
        }
        #endregion Speech

        /// <summary>
        /// Each pixel is two bytes: the low three bits of the first are the player index, 0 meaning
        /// no player, and the other thirteen bits are the depth, rebuilt as high byte &lt;&lt; 5 |
        /// low byte &gt;&gt; 3.
        /// </summary>
        void kinect_DepthFrameReady(object sender, ImageFrameReadyEventArgs ifrea) {
            byte[] bits = ifrea.ImageFrame.Image.Bits;
            int totalBits = 0;

            long totalDepth = 0;
            for (int i = 0; i < bits.Length; i += 2) {
                int playerIndex = bits[i] & 0x7;
                int depth = 0;

                if (playerIndex != 0) {
                    depth = bits[i + 1] << 5 | bits[i] >> 3;
                    totalDepth += depth;
                    totalBits++;
                }
            }
        
            // With no player pixels this is 0/0, which is NaN and forces the throttle to 0 below.
            float meanDepth = (float)totalDepth/totalBits;
            if (float.IsNaN(meanDepth)) {
                throttle = 15000.0f;
            }
            else {
                // Maps a mean depth of 1000 to 2000 onto 0 to 1, then clamps and inverts it, so
                // nearer means more throttle: 1500 gives 0.5, 1000 or less gives 1, 2000 or more
                // gives 0.
                throttle = (meanDepth - 1000.0f) / 1000.0f;
            }

            if (throttle > 1.0f) {
                throttle = 1.0f;
            }
            else if (throttle < 0.0f) {
                throttle = 0.0f;
            }
            //normalize from 0-1
            throttle = 1.0f - throttle;
        }

        void kinect_SkeletonFrameReady(object sender, SkeletonFrameReadyEventArgs e) {
            SkeletonFrame allSkeletons = e.SkeletonFrame;
            if (allSkeletons == null) return;

            // Only the first tracked skeleton steers; with none, all values reset to 0.5, though
            // the next depth frame sets the throttle again.
            SkeletonData skeleton = allSkeletons.Skeletons.Where(s => s.TrackingState == SkeletonTrackingState.Tracked)
                .FirstOrDefault();
            if (skeleton == null) {
                joy.X = 0.5f; //reset joystick if player can no longer be seen
                joy.Y = 0.5f;
                throttle = 0.5f;
            }else{
                UpdateX(skeleton.Joints);
                UpdateY(skeleton.Joints);
            }
        }

        /// <summary>
        /// Sets joy.X from the angle each arm makes with the spine-to-shoulder direction: log of
        /// right over left, squashed by atan into (-1, 1) and shifted to (0, 1). Equal angles give
        /// 0.5; a right angle twice the left gives log 2 = 0.693, atan 0.606, divided by 1.571 is
        /// 0.386, so X = 0.693. A zero left angle gives 1, while 0/0 or zero-length arms give NaN,
        /// reset to 0.5.
        /// </summary>
        void UpdateX(JointsCollection joints) {
            Vector3 handLeft = NuiToTKVec(joints[JointID.HandLeft]);
            Vector3 handRight = NuiToTKVec(joints[JointID.HandRight]);
            Vector3 shoulderCenter = NuiToTKVec(joints[JointID.ShoulderCenter]);
            Vector3 spine = NuiToTKVec(joints[JointID.Spine]);

            Vector3 leftArm = handLeft - shoulderCenter;
            Vector3 shoulderToSpine = shoulderCenter - spine;
            Vector3 rightArm = handRight - shoulderCenter;
            //normalize all
            leftArm.Normalize();
            shoulderToSpine.Normalize();
            rightArm.Normalize();

            float ratio = (float)(Math.Acos(Vector3.Dot(rightArm, shoulderToSpine)) / Math.Acos(Vector3.Dot(leftArm, shoulderToSpine)));
            float log = (float)(Math.Atan(Math.Log(ratio)) / (Math.PI / 2.0));
            joy.X = (log + 1) / 2.0f;
            if (float.IsNaN(joy.X)) {
                joy.X = 0.5f;
            }
        }

        /// <summary>
        /// Y falls as the clockwise angle from left arm to right arm grows: arms straight out give
        /// pi and Y = 0.5, hands raised in a 45-degree V give pi/2 and Y = 0.75, hands lowered the
        /// same way give 3pi/2 and Y = 0.25.
        /// </summary>
        void UpdateY(JointsCollection joints) {
            Vector3 handLeft = NuiToTKVec(joints[JointID.HandLeft]);
            Vector3 handRight = NuiToTKVec(joints[JointID.HandRight]);
            Vector3 shoulderCenter = NuiToTKVec(joints[JointID.ShoulderCenter]);

            Vector3 leftArm = handLeft - shoulderCenter;
            Vector3 rightArm = handRight - shoulderCenter;

            leftArm.Normalize();
            rightArm.Normalize();

            joy.Y = 1 - (GetClockwiseAngle(leftArm, rightArm) / (2.0f * (float)Math.PI));
            if (float.IsNaN(joy.Y)) {
                joy.Y = 0.5f;
            }
        }

        /// <summary>
        /// Acos gives 0 to pi for unit vectors; a positive cross Z means B lies counterclockwise of
        /// A, so the angle is taken the long way round, giving a clockwise angle in 0 to 2pi.
        /// </summary>
        float GetClockwiseAngle(Vector3 vecA, Vector3 vecB) {
            Vector3 cross = Vector3.Cross(vecA, vecB);
            float angle = (float)Math.Acos(Vector3.Dot(vecA, vecB));
            if (cross.Z > 0) {
                angle = 2.0f * (float)Math.PI - angle;
            }
            return angle;
        }

        /// <summary>
        /// Dropping depth keeps the arm angles in the sensor's x-y plane, so the cross product in
        /// GetClockwiseAngle has only a Z component.
        /// </summary>
        private Vector3 NuiToTKVec(Joint joint) {
            return new Vector3(joint.Position.X, joint.Position.Y, 0);
        }

        public Vector2 GetJoystick() {
            return joy;
        }

        public float GetThrottle() {
            return throttle;
        }

        /// <summary>
        /// After GetCameraMode has reported a mode, this clears it to NO_KEY, so each spoken mode
        /// is seen once, like a key press.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Update() {
            if (readSpeechState) {
                readSpeechState = false;
                cameraMode = CameraMode.NO_KEY;
            }
        }

        /// <summary>
        /// Reading the mode arms the clear in the next Update.
        /// </summary>
        public CameraMode GetCameraMode() {
            readSpeechState = true;
            return cameraMode;
        }

        public bool GetFog() {
            return isFog;
        }

        public bool GetToon() {
            return isToon;
        }
    }
}
