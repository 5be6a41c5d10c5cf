using System;
using Microsoft.Research.Kinect.Nui;
using Microsoft.Speech.Recognition;
using StarterKit;

namespace TestOpenTK2
{
  /// <summary>
  /// Simple exception to handle user specific Kinect error in this exercise.
  /// </summary>
  class KinectInitException : Exception
  {
    /// <summary>
    /// Initializes a new instance of the KinectInitException class with the given message.
    /// </summary>
    /// <param name="message">The message describing the error</param>
    public KinectInitException(string message)
      : base(message)
    {

    }
  }//end class

}//end namespace
