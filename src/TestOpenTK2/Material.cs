using OpenTK;
using OpenTK.Graphics;

namespace TestOpenTK2 {
  /// <summary>
  /// Hold material information of a .mtl file to later 
  /// apply to a fragment
  /// </summary>
  public class Material {
    //Material properties
    public float d;
    /// <summary>
    /// Ka, Kd, Ks and Ns are passed straight to the fixed-function material state when a fragment
    /// is drawn.
    /// </summary>
    public float illum;
    public float Ns;
    public Color4 Kd;
    public Color4 Ks;
    public Color4 Ka;
    //OpenGL texture where we can bind this material
    public int textureID = 0;

    public Material() {
    }
  }
}
