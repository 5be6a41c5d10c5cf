namespace TestOpenTK2
{
    /// <summary>
    /// The ways the world can be viewed from.
    /// </summary>
    enum CameraMode
    {
        /// <summary>
        /// The values are used as mode indexes; NO_KEY must stay distinct because it means keep the
        /// current view.
        /// </summary>
        STANDARD = 0,
        FIXED = 1,
        FIRST_PERSON = 2,
        WIDE = 3,
        DOPPLER = 4,
        NO_KEY = 5,
    }
}
