/*
 * Turns held keyboard keys into the readings the game polls: arrow keys nudge a two-axis joystick,
 * Page Up and Page Down move the throttle, F and T toggle fog and toon, and number keys pick a
 * camera mode. Update must run once per tick, since every step, decay and lockout counts calls,
 * not time; the getters return what it last left.
 */
using OpenTK;
using OpenTK.Graphics;
using OpenTK.Input;

namespace TestOpenTK2 {
    class KeyboardController : IControllerDevice {
        private const float DAMPING_CONSTANT = 0.1f;
        private KeyboardDevice device;
        /// <summary>
        /// Throttle and both joystick axes start at 0.5, the middle of their 0 to 1 range.
        /// </summary>
        private float throttle = 0.5f;
        private float joyX = 0.5f;
        private float joyY = 0.5f;
        private CameraMode cameraMode = CameraMode.STANDARD;

        private bool fog = false;
        private int fogTimer = 0;
        private bool toon = false;
        private int toonTimer = 0;

        public KeyboardController(KeyboardDevice device) {
            this.device = device;
        }

        public Vector2 GetJoystick() {
            return new Vector2(joyX, joyY);
        }

        public void Update() {
            if (device[Key.Up]) {
                // The bound is checked before stepping, so an axis can end up to one step past 0
                // or 1.
                if (joyY < 1.0f) {
                    joyY += 0.05f;
                }
            }
            if (device[Key.Down]) {
                if (joyY > 0.0f) {
                    joyY -= 0.05f;
                }
            }
            if (device[Key.Left]) {
                if (joyX > 0.0f) {
                    joyX -= 0.01f;
                }
            }
            if (device[Key.Right]) {
                if (joyX < 1.0f) {
                    joyX += 0.01f;
                }
            }
            if (device[Key.PageUp]) {
                if (throttle < 1.0f) {
                    throttle +=0.01f;
                }
            }
            if (device[Key.PageDown]) {
                if (throttle > 0.0f) {
                    throttle -=0.01f;
                }
            }
            // With no arrow key held, each axis decays toward 0.5, the fixed point of 0.05 + 0.9x;
            // from 1.0 it goes 0.95, then 0.905.
            if (!device[Key.Right] && !device[Key.Left] && !device[Key.Up] && !device[Key.Down]) {
                joyX = 0.05f + 0.9f * joyX;
                joyY = 0.05f + 0.9f * joyY;
            }
            // A toggle starts a 30-call lockout, so holding F flips fog once and then again every
            // 31 calls.
            if (fogTimer == 0 && device[Key.F]) {
                fog = !fog;
                fogTimer = 30;
            } else if (fogTimer > 0) fogTimer--;
            if (toonTimer == 0 && device[Key.T]) {
                toon = !toon;
                toonTimer = 30;
            } else if(toonTimer > 0) toonTimer--;
            
            // The mode is NO_KEY whenever no number key is held; with several held, the lowest
            // number wins.
            if (device[Key.Number1]) {
                cameraMode = CameraMode.STANDARD;
            } else if (device[Key.Number2]) {
                cameraMode = CameraMode.FIXED;
            } else if (device[Key.Number3]) {
                cameraMode = CameraMode.FIRST_PERSON;
            } else if (device[Key.Number4]) {
                cameraMode = CameraMode.WIDE;
            } else if (device[Key.Number5]) {
                cameraMode = CameraMode.DOPPLER;
            } else {
                cameraMode = CameraMode.NO_KEY;
            }
        }

        public float GetThrottle() {
            return throttle;
        }

        public CameraMode GetCameraMode() {
            return cameraMode;
        }

        public bool GetFog() {
            return fog;
        }

        public bool GetToon() {
            return toon;
        }
    }
}
