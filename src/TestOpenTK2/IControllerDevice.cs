namespace TestOpenTK2
{
    using OpenTK;

    /// <summary>
    /// All control device objects must be able to be updated and return their current state.
    /// </summary>
    interface IControllerDevice
    {
        /// <summary>
        /// Refreshes the state of the controller.
        /// </summary>
        void Update();

        /// <summary>
        /// Gets the direction of the joystick.
        /// </summary>
        /// <returns>direction of joystick</returns>
        Vector2 GetJoystick();

        /// <summary>
        /// Gets the current throttle.
        /// </summary>
        /// <returns>throttle</returns>
        float GetThrottle();

        /// <summary>
        /// Gets the type of camera that should be used to display the world.
        /// </summary>
        /// <returns>CameraMode</returns>
        CameraMode GetCameraMode();

        /// <summary>
        /// True while fog should be drawn; it is checked every render frame.
        /// </summary>
        bool GetFog();
        /// <summary>
        /// True while the toon shader program should replace fixed-function shading.
        /// </summary>
        bool GetToon();
    }
}
