using System.IO;
using OpenTK;

namespace TestOpenTK2 {
  /// <summary>
  /// A body moved by the forces on it: each time step sums them, turns the body and moves it.
  /// </summary>
  public class PhysBody : Body {
    #region Members
    public static readonly Vector3 GRAVITY = new Vector3(0, -9.81f, 0);
    public Vector3 velocity;
    public float mass = 1.0f;
    protected Vector3 netForce;
    #endregion

    #region Constructors and Destructors
    public PhysBody(StreamReader reader, float scaleFactor = 1.0f)
      : base(reader, scaleFactor) {
    }
    #endregion

    #region Game Loop Methods
    public void TimeStep(float dt) {
      netForce = Vector3.Zero;
      HandleForces();
      DoRotations();
      velocity += netForce / mass * dt;
      pos += velocity * dt;
    }

    protected virtual void HandleForces() {
      netForce += mass * GRAVITY;
    }

    protected virtual void DoRotations() {
    }
    #endregion
  }
}
