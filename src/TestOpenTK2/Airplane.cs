using System;
using System.IO;
using OpenTK;

namespace TestOpenTK2 {
  class Airplane : PhysBody {
    #region Constants
    public const float MAX_THRUST = 80;  // this is in newtons, but of course we just invent values
    public const float MAX_BANK_SPEED = 3; // this is in degrees
    public const float DRAG_COEF = .001f;
    #endregion

    #region Members
    private IControllerDevice controller;
    private float MAX_PITCH_SPEED = 1; // this is in degrees

    private Body propeller1;
    private Body propeller2;
    #endregion

    #region Constructors and Destructors
    public Airplane(IControllerDevice controller, StreamReader reader, float scaleFactor = 1.0f, string propeller_file = null)
      : base(reader, scaleFactor) {

      this.controller = controller;


      // Both propellers load the same file, each through a new reader, since one reader is
      // consumed by one body.
      if (propeller_file != null) {
        StreamReader sr = new StreamReader(propeller_file);
        propeller1 = new Body(sr, scaleFactor);
        // The two propellers differ only in their x offset, one each side of the body.
        propeller1.pos = new Vector3(-3.0f, -1.6f, 5f);
        children.Add(propeller1);

        sr = new StreamReader(propeller_file);
        propeller2 = new Body(sr, scaleFactor);
        propeller2.pos = new Vector3(3.0f, -1.6f, 5f);
        children.Add(propeller2);
      }
    }


    #endregion

    #region Game Loop Methods
    protected override void HandleForces() {
      // make sure we call the base class implementation first
      base.HandleForces();
      //Rotate propellers
      if (propeller1 != null) {
        propeller1.up = Vector3.Transform(propeller1.up, Quaternion.FromAxisAngle(Vector3.UnitZ, 1.6f));
        // Each turns its own up vector by the same step, so the two propellers stay at the same angle.
        propeller2.up = Vector3.Transform(propeller2.up, Quaternion.FromAxisAngle(Vector3.UnitZ, 1.6f));
      }

      // Update first, for each frame we can only read once
      controller.Update();


      // there are three types of forces: 
      // thrust (which we control with the "throttle", i.e. the target vector), 
      float throttle = controller.GetThrottle();
      float thrustMagnitude = throttle * MAX_THRUST;
      netForce += thrustMagnitude * target;

      // drag (based on the airplane's speed and direction of motion), and 
      Vector3 dragDirection = new Vector3(velocity);
      // Normalizing a near-zero vector would divide by about zero, so drag is left as the zero
      // vector when the plane is at rest.
      if (Math.Abs(dragDirection.Length) > 1.4E-44f) {
        dragDirection.Normalize();
        // Drag is v squared along v: at speed 10 the drag is 100 * 0.001 = 0.1 against the motion.
        dragDirection *= velocity.LengthSquared;
      }
      Vector3 drag = dragDirection * DRAG_COEF;
      netForce += -drag;

      // aerodynamic force, which is actually proportional to gravity.
      // to do this, we need to find the angle of attack (the angle 
      // between the plane's direction and the up vector in a plane 
      // vertical to the ground, i.e. the motion of the plane not side 
      // to side, but up and down in altitude).
      Quaternion orient = Body.GetRotation(Vector3.UnitZ, target, Vector3.UnitY);
      Vector3 planeUp = Vector3.Transform(Vector3.UnitY, orient);
      // Dot of two unit vectors: 1 when the plane's up matches the level up, falling to 0 at a
      // right angle.
      float angleOfAttack = Vector3.Dot(up, planeUp);
      // Lift equals weight when angleOfAttack is 1, letting level flight hold altitude.
      netForce += mass * GRAVITY.Length * angleOfAttack * up;

    }

    /// <summary>
    /// Override the base class implementation
    /// </summary>
    protected override void DoRotations() {
      // make sure we call the base class implementation first
      base.DoRotations();
      // a roll (or bank) means rotating around the z-axis.
      // this orients your left or right wing up.
      // we use the joystick's x-axis to control roll.
      float absX = controller.GetJoystick().X;
      // A joystick X in 0..1 maps to -1.5..1.5 degrees per frame, so 0.5 means no roll.
      float bankingSpeed = (absX * MAX_BANK_SPEED - MAX_BANK_SPEED / 2);
      if (bankingSpeed != 0)
        Console.Write("");
      Quaternion bank = Quaternion.FromAxisAngle(target, MathHelper.DegreesToRadians(bankingSpeed));
      up = Vector3.Transform(up, bank);

      // a pitch means rotating around the y-axis.
      // this makes your plane's nose dip up and down.
      // we use the joystick's y-axis to apply a pitch adjustment.
      float pitchingSpeed = controller.GetJoystick().Y * MAX_PITCH_SPEED - MAX_PITCH_SPEED / 2;
      // The pitch axis lies across the wings, perpendicular to both up and the direction of
      // travel.
      Vector3 rotationAxis = Vector3.Cross(up, target);
      Quaternion pitch = Quaternion.FromAxisAngle(rotationAxis, MathHelper.DegreesToRadians(pitchingSpeed));

      // now increment the up and direction as per the rotations we've just done
      up = Vector3.Transform(up, pitch);
      // Up and target are turned by the same rotation so they stay perpendicular.
      target = Vector3.Transform(target, pitch);
    }
    #endregion

    #region public and private methods
    /// <summary>
    /// Replace the controller device
    /// </summary>
    /// <param name="device"></param>
    public void SetController(IControllerDevice device) {
      this.controller = device;
    }
    #endregion
  }
}
