using OpenTK;
using OpenTK.Graphics;
using System.Runtime.InteropServices;

namespace TestOpenTK2 {
  #region Vertex structure definition
  /// <summary>
  /// A vertex that hold position, normal, and texture coords
  /// </summary>
  internal struct Vertex {
    public Vector3 Position;
    public Vector3 Normal;
    public Vector2 TexCoord;
    /// <summary>
    /// Stride is the marshalled size of the whole struct and is used as the interleaved VBO stride
    /// by the pointer calls.
    /// </summary>
    public static readonly int Stride = Marshal.SizeOf(default(Vertex));

  }
  #endregion
}
