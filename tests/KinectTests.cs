using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Research.Kinect.Nui;
using OpenTK;
using TestOpenTK2;
using Xunit;

namespace Flight.Tests
{
    /// <summary>
    /// Drives the Kinect stand-in as its contract says: KINECT_STANDIN names the sensor's state file,
    /// and the microphone hears standard input.
    /// </summary>
    public class KinectTests
    {
        private readonly string stateFile = Path.GetTempFileName();

        private KinectController Plug()
        {
            // The file is emptied first, so the sensor starts with no skeleton.
            File.WriteAllText(stateFile, "");
            Environment.SetEnvironmentVariable("KINECT_STANDIN", stateFile);
            try
            {
                return new KinectController(null);
            }
            finally
            {
                Environment.SetEnvironmentVariable("KINECT_STANDIN", null);
            }
        }

        private static void Until(Func<bool> done)
        {
            for (int i = 0; i < 300 && !done(); i++)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Assert.True(done());
        }

        [Fact]
        public void NoSensorGivesTheDisconnectedMessageAndOneStatusHandler()
        {
            // Building twice checks that a failed construction leaves no extra StatusChanged
            // handler behind.
            for (int i = 0; i < 2; i++)
            {
                KinectInitException e = Assert.Throws<KinectInitException>(() => new KinectController(null));
                Assert.Equal("Please plug in your Kinect", e.Message);
            }
            Assert.Single(Keys.Field<MulticastDelegate>(Runtime.Kinects, "StatusChanged").GetInvocationList());
        }

        [Fact]
        public void ArmsSteerAndDepthSetsTheThrottle()
        {
            KinectController kinect = Plug();
            string body = "ShoulderCenter 0 0 2\nSpine 0 -0.5 2\n";

            // With the hands level at shoulder height and depth 1500, the test expects the centred
            // joystick and half throttle.
            File.WriteAllText(stateFile, body + "HandLeft -0.5 0 2\nHandRight 0.5 0 2\ndepth 1500\n");
            Until(() => kinect.GetThrottle() == 0.5f);
            Assert.Equal(new Vector2(0.5f, 0.5f), kinect.GetJoystick());

            // Raising both hands by 0.5 is expected to give Y = 0.75, and depth 1000 full
            // throttle.
            File.WriteAllText(stateFile, body + "HandLeft -0.5 0.5 2\nHandRight 0.5 0.5 2\ndepth 1000\n");
            Until(() => kinect.GetThrottle() == 1.0f);
            Assert.Equal(0.5f, kinect.GetJoystick().X, 4);
            Assert.Equal(0.75f, kinect.GetJoystick().Y, 4);

            // Raising only the left hand is expected to move X to 0.693, and depth 2500 gives
            // throttle 0.
            File.WriteAllText(stateFile, body + "HandLeft -0.5 0.5 2\nHandRight 0.5 0 2\ndepth 2500\n");
            Until(() => kinect.GetThrottle() == 0.0f);
            Assert.Equal(0.693f, kinect.GetJoystick().X, 3);

            // An empty file means no skeleton, so the joystick is expected to re-centre with the
            // throttle at 0.
            File.WriteAllText(stateFile, "");
            Until(() => kinect.GetJoystick().X == 0.5f);
            Assert.Equal(new Vector2(0.5f, 0.5f), kinect.GetJoystick());
            Assert.Equal(0.0f, kinect.GetThrottle());
        }

        [DllImport("libc")]
        private static extern int pipe(int[] fds);

        [DllImport("libc")]
        private static extern int dup2(int from, int to);

        [DllImport("libc")]
        private static extern IntPtr write(int fd, byte[] bytes, IntPtr count);

        [Fact]
        public void SpokenCommandsSwitchTheCameraOnceAndToggle()
        {
            // pipe followed by dup2 onto fd 0 turns the pipe's read end into standard input, so
            // the recogniser reads whatever say writes; these libc calls work only on Unix-like
            // systems.
            int[] fds = new int[2];
            Assert.Equal(0, pipe(fds));
            Assert.Equal(0, dup2(fds[0], 0));
            KinectController kinect = Plug();
            // Each command goes out as one line, and words.Length + 1 is its byte count in ASCII.
            Action<string> say = words => write(fds[1], Encoding.ASCII.GetBytes(words + "\n"), (IntPtr)(words.Length + 1));

            say("fog");
            Until(() => kinect.GetFog());

            say("first person");
            Until(() => kinect.GetCameraMode() == CameraMode.FIRST_PERSON);
            // A single Update after the spoken command puts the camera back to NO_KEY, so a spoken
            // camera choice lasts one update.
            kinect.Update();
            Assert.Equal(CameraMode.NO_KEY, kinect.GetCameraMode());

            // "fox" is nearest to "fog", but at a confidence of 2/3.
            say("fox");
            say("toon");
            // One thread reads the pipe line by line, so once toon is seen the fox line has been
            // heard too; fog still being on shows that its 2/3 match was ignored.
            Until(() => kinect.GetToon());
            Assert.True(kinect.GetFog());
        }
    }
}
