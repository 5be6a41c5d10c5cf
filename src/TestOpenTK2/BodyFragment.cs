using System;
using System.Collections.Generic;
using OpenTK;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL;

namespace TestOpenTK2 {
  /// <summary>
  /// A Fragment together with material / texture
  /// Using this class we can apply materials to different parts and
  /// size enough to prevent performance nightmare
  /// </summary>
  public class BodyFragment {
    //Access to containing body properties
    private Body parent;
    //A friendly name :D
    public string name;
    //Material for this faces 
    public Material material = new Material();
    //Faces of this fragment
    public List<Face> faces = new List<Face>();
    //VBO ID for this fragment
    int VBOid = 0;

    /// <summary>
    /// Create a fragment associated to a body
    /// </summary>
    /// <param name="parent"></param>
    public BodyFragment(Body parent) {
      this.parent = parent;
    }

    /// <summary>
    /// Draw this fragment
    /// </summary>
    public void Draw() {
      // Binding texture 0 when no texture was loaded leaves texturing without an image, so only
      // the material colours below apply.
      GL.BindTexture(TextureTarget.Texture2D, material.textureID);
      GL.TexEnv(TextureEnvTarget.TextureEnv, TextureEnvParameter.TextureEnvMode, (int)All.Modulate);

      //Material properties of this fragment
      GL.Material(MaterialFace.FrontAndBack, MaterialParameter.Ambient, material.Ka);
      GL.Material(MaterialFace.FrontAndBack, MaterialParameter.Diffuse, material.Kd);
      GL.Material(MaterialFace.FrontAndBack, MaterialParameter.Specular, material.Ks);
      GL.Material(MaterialFace.FrontAndBack, MaterialParameter.Shininess, material.Ns);

      //Enable rendering modes and bind VBO's
      GL.EnableClientState(ArrayCap.TextureCoordArray);
      GL.EnableClientState(ArrayCap.NormalArray);
      GL.EnableClientState(ArrayCap.VertexArray);

      GL.BindBuffer(BufferTarget.ArrayBuffer, VBOid);
      // Offsets follow the Vertex field order: position at 0, normal after one Vector3, texture
      // coords after two Vector3s.
      GL.VertexPointer(3, VertexPointerType.Float, Vertex.Stride, new IntPtr(0));
      GL.NormalPointer(NormalPointerType.Float, Vertex.Stride, new IntPtr(Vector3.SizeInBytes));
      GL.TexCoordPointer(2, TexCoordPointerType.Float, Vertex.Stride, new IntPtr(Vector3.SizeInBytes * 2));
      // Every face adds exactly three vertices to the VBO, so the count is faces.Count * 3; a
      // fragment with no faces draws nothing.
      GL.DrawArrays(BeginMode.Triangles, 0, faces.Count * 3);
    }

    /// <summary>
    /// Estimate normals
    /// </summary>
    public void EstimateNormals() {

      #region discover which face belong to each vertex
      //Structure that should map vertex index (in the fragment) to a set of faces
      IDictionary<int, ISet<Face>> verticesToFaces = new Dictionary<int, ISet<Face>>();
      //Structure that map face to a normal
      IDictionary<Face, Vector3> faceToNormal = new Dictionary<Face, Vector3>();

      foreach (Face face in faces) {
        //Find set of faces for each vertice and store
        //compute partial sums that later would be 
        //used to get normals to each vertice
        foreach (int v in face.vertices) {
          // Faces are collected per vertex index so the normals of every face sharing a vertex can
          // be averaged.
          if (!verticesToFaces.ContainsKey(v)) {
            verticesToFaces.Add(v, new HashSet<Face>());
          }
          verticesToFaces[v].Add(face);
        }

        //Compute normal to this triangle
        Vector3 p1 = parent.vertices[face.vertices[1]] - parent.vertices[face.vertices[0]];
        Vector3 p2 = parent.vertices[face.vertices[2]] - parent.vertices[face.vertices[0]];
        // The winding order of the face decides which way the cross product points; a degenerate
        // triangle gives a zero vector here.
        Vector3 normal = Vector3.Cross(p1, p2);
        normal.Normalize();
        faceToNormal.Add(face, normal);
      }
      #endregion

      //Now we get the normal to each vertice, getting a mean of normal vectors
      Dictionary<int, int> globalMapping = new Dictionary<int, int>();
      foreach (Face face in faces) {
        for (int i = 0; i < 3; i++) {
          int vertex = face.vertices[i];
          // A vertex shared by several faces gets one normal entry only, so its faces reuse the
          // index stored the first time.
          if (globalMapping.ContainsKey(vertex)) {
            face.normals[i] = globalMapping[vertex];
            continue;
          }
          ISet<Face> set = verticesToFaces[vertex];
          Vector3 sum = new Vector3();
          foreach (Face f in set) {
            // Each face normal has unit length, so every adjacent face counts the same whatever
            // its area.
            sum += faceToNormal[f];
          }
          sum.Normalize();
          // Normals are appended to the parent body, so indices stay valid across all fragments of
          // the same body.
          parent.normals.Add(sum);
          face.normals[i] = parent.normals.Count - 1;
          globalMapping.Add(vertex, parent.normals.Count - 1);
          //We need not consider texture coords 'cause only one triangle occupies one vertice of the texture
          //If we use planar mapping
        }
      }

      //Create the VBO
      CreateVBO();
    }

    /// <summary>
    /// Create VBO
    /// </summary>
    private void CreateVBO() {
      // Vertices are not shared in the buffer: each face writes its own three, e.g. 100 faces give
      // 300 entries.
      Vertex[] data = new Vertex[faces.Count * 3];

      //For every facet create a vertex
      int index = 0;
      foreach (Face face in faces) {
        for (int i = 0; i < 3; i++) {
          //Create a vertex
          Vertex vertex = new Vertex();
          vertex.Position = this.parent.vertices[face.vertices[i]];
          vertex.Normal = this.parent.normals[face.normals[i]];
          // Texture indices are read only when a texture exists, so untextured faces may carry
          // unset texture indices.
          if (material.textureID != 0) {
            vertex.TexCoord = this.parent.textureCoordinates[face.textureCoords[i]];
          } else {
            vertex.TexCoord = default(Vector2);
          }

          data[index++] = vertex;
        }
      }

      //Fill VBO
      GL.GenBuffers(1, out VBOid);
      // GenBuffers leaves the id at 0 when no buffer is made, and Draw would then draw from no
      // buffer.
      if (VBOid == 0) {
        throw new Exception("Couldn't create VBO");
      }

      GL.BindBuffer(BufferTarget.ArrayBuffer, VBOid);

      // The byte size must match Vertex.Stride times the vertex count or the GPU reads past the
      // data.
      GL.BufferData<Vertex>(BufferTarget.ArrayBuffer, new IntPtr(data.Length * Vertex.Stride), data, BufferUsageHint.StaticDraw);
    }
  }
}
