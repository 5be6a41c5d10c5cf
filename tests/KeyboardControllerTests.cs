/*
 * Drives a KeyboardController on a device from Keys.NewDevice, holding a set of keys for some
 * number of Update calls and then reading the joystick, throttle, camera and toggles. xUnit builds
 * a new instance for each test, so each test starts with a fresh device and controller.
 */
using OpenTK;
using OpenTK.Input;
using TestOpenTK2;
using Xunit;

namespace Flight.Tests
{
    public class KeyboardControllerTests
    {
        private readonly KeyboardDevice keys = Keys.NewDevice();
        private readonly KeyboardController controller;

        public KeyboardControllerTests()
        {
            controller = new KeyboardController(keys);
        }

        /// <summary>
        /// Hold replaces the held set, so calling Update with no keys releases them all.
        /// </summary>
        private void Update(int times, params Key[] held)
        {
            Keys.Hold(keys, held);
            for (int i = 0; i < times; i++)
            {
                controller.Update();
            }
        }

        [Fact]
        public void ArrowsMoveTheJoystickThenItDriftsBackAndPageKeysSetTheThrottle()
        {
            // Starting from the centre (0.5, 0.5), four updates with Up and Right give X = 0.54
            // and Y = 0.7.
            Update(4, Key.Up, Key.Right);
            Assert.Equal(0.54f, controller.GetJoystick().X, 4);
            Assert.Equal(0.7f, controller.GetJoystick().Y, 4);

            // After release the joystick moves back toward 0.5, from 0.54 to 0.536 in one update,
            // and Y is back at 0.5 after 100 more.
            Update(1);
            Assert.Equal(0.536f, controller.GetJoystick().X, 4);
            Update(100);
            Assert.Equal(0.5f, controller.GetJoystick().Y, 4);

            // From half throttle, ten updates up give 0.6 and twenty down give 0.4, which fits
            // 0.01 per update.
            Update(10, Key.PageUp);
            Assert.Equal(0.6f, controller.GetThrottle(), 4);
            Update(20, Key.PageDown);
            Assert.Equal(0.4f, controller.GetThrottle(), 4);
        }

        [Fact]
        public void NumberKeysPickTheCameraOnlyWhileHeld()
        {
            Update(1, Key.Number3);
            Assert.Equal(CameraMode.FIRST_PERSON, controller.GetCameraMode());
            // With 5 and 2 both held, FIXED is the expected result.
            Update(1, Key.Number5, Key.Number2);
            Assert.Equal(CameraMode.FIXED, controller.GetCameraMode());
            Update(1);
            Assert.Equal(CameraMode.NO_KEY, controller.GetCameraMode());
        }

        [Fact]
        public void HeldFogAndToonKeysToggleOncePerThirtyUpdates()
        {
            // F toggles fog on at the first update, not again during the next thirty, and off at
            // the one after them; T, pressed on the second update, toggles toon once within that
            // span.
            Update(1, Key.F);
            Assert.True(controller.GetFog());
            Update(30, Key.F, Key.T);
            Assert.True(controller.GetFog());
            Assert.True(controller.GetToon());
            Update(1, Key.F);
            Assert.False(controller.GetFog());
        }
    }
}
