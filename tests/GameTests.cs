/*
 * Runs the whole Game at 60 updates a second and drives it from its own UpdateFrame handler,
 * holding keys through Keys.Hold and reading private fields by reflection through Keys.Field. One
 * test picks the camera with key 5, checks the audio velocities and the window, then quits with
 * Escape. The other crashes the plane and times how long the crash lasts before the restart.
 */
using System;
using System.Diagnostics;
using OpenTK;
using OpenTK.Input;
using StarterKit;
using TestOpenTK2;
using Xunit;

namespace Flight.Tests
{
    public class GameTests
    {
        [Fact]
        public void StartsFliesAndEscapeExits()
        {
            using (Game game = new Game())
            {
                int frames = 0;
                game.UpdateFrame += (sender, e) =>
                {
                    if (++frames == 10)
                    {
                        // Hold replaces the whole key state, so 5 stays down until the next Hold.
                        Keys.Hold(game.Keyboard, Key.Number5);
                    }
                    if (frames == 30)
                    {
                        // The Doppler view's listener stays still while the engine flies past.
                        AudioServer audio = Keys.Field<AudioServer>(game, "audioServer");
                        Assert.Equal(Vector3.Zero, Keys.Field<Vector3>(audio, "listenerVel"));
                        Assert.True(Keys.Field<Vector3>(audio, "sourceVel").Z > 0);

                        Assert.Equal("KinectFlight", game.Title);
                        Assert.Equal(new System.Drawing.Size(800, 600), game.ClientSize);
                        Keys.Hold(game.Keyboard, Key.Escape);
                    }
                };
                game.Run(60.0);

                // Escape goes down on frame 30, and the loop may run a frame or two more before it
                // closes.
                Assert.InRange(frames, 30, 32);
                Assert.True(Keys.Field<Airplane>(game, "plane").velocity.Z > 0);
                Assert.IsType<KeyboardController>(Keys.Field<IControllerDevice>(game, "device"));
            }
        }

        [Fact]
        public void CrashIntoTheGroundLastsTheExplosionThenRestarts()
        {
            using (Game game = new Game())
            {
                int frames = 0;
                Stopwatch crash = null;
                TimeSpan crashLasted = TimeSpan.Zero;
                Vector3 restartPos = Vector3.Zero;
                CameraMode restartCamera = CameraMode.NO_KEY;
                game.UpdateFrame += (sender, e) =>
                {
                    Airplane plane = Keys.Field<Airplane>(game, "plane");
                    if (++frames == 5)
                    {
                        Keys.Hold(game.Keyboard, Key.Number2);
                    }
                    if (frames == 10)
                    {
                        // Holding no keys releases every key, so key 2 is let go before the crash.
                        Keys.Hold(game.Keyboard);
                        // The test expects this height to make haveCrashed turn true within the
                        // next frames.
                        plane.pos = new Vector3(0, -99.5f, 0);
                    }
                    // The stopwatch starts on the first frame that reports a crash; the first
                    // frame after that without a crash measures the length, records where and how
                    // the game restarted, and exits. crashLasted stays zero until then, so this
                    // happens once.
                    if (Keys.Field<bool>(game, "haveCrashed"))
                    {
                        crash = crash ?? Stopwatch.StartNew();
                    }
                    else if (crash != null && crashLasted == TimeSpan.Zero)
                    {
                        crashLasted = crash.Elapsed;
                        restartPos = plane.pos;
                        restartCamera = Keys.Field<CameraMode>(game, "camera");
                        game.Exit();
                    }
                    // Ten seconds at 60 Hz bounds the run if the crash never ends.
                    if (frames == 600)
                    {
                        game.Exit();
                    }
                };
                game.Run(60.0);

                Assert.NotNull(crash);
                Assert.InRange(crashLasted.TotalSeconds, 1.5, 4.0);
                Assert.Equal(new Vector3(0, 0, -1000), restartPos);
                Assert.Equal(CameraMode.STANDARD, restartCamera);
            }
        }
    }
}
