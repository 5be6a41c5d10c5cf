namespace TestOpenTK2 {
  /// <summary>
  /// A face defined by 3 indexes that refer to vertex, normal, and texture coordinates.
  /// </summary>
  public class Face {
    /// <summary>
    /// Each array holds three indices, one per triangle corner, into the parent body's vertex,
    /// texture and normal lists.
    /// </summary>
    public int[] vertices = new int[3];
    public int[] textureCoords = new int[3];
    public int[] normals = new int[3];

    public Face() { }
  }
}
