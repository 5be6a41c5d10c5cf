using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using OpenTK;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL;

namespace TestOpenTK2 {
  /// <summary>
  /// A model read from a Wavefront OBJ file, in one fragment per material. It is drawn at pos,
  /// turned so that its +Z points along target and its +Y along up, with its children relative to it.
  /// </summary>
  public class Body {
    #region Members
    public Vector3 pos;
    public Vector3 up = Vector3.UnitY;
    public Vector3 target = Vector3.UnitZ;
    public List<Body> children = new List<Body>();

    // Faces index these lists, which all fragments of the body share.
    public List<Vector3> vertices = new List<Vector3>();
    public List<Vector3> normals = new List<Vector3>();
    public List<Vector2> textureCoordinates = new List<Vector2>();

    public List<BodyFragment> fragments = new List<BodyFragment>();
    #endregion

    #region Constructors and Destructors
    /// <summary>
    /// Reads triangles (f v, v/vt, v/vt/vn or v//vn, indices from 1) and the materials of the
    /// mtllib, found in Game.MEDIA_FOLDER; the positions are multiplied by scaleFactor.
    /// </summary>
    public Body(StreamReader reader, float scaleFactor = 1.0f) {
      Dictionary<string, Material> materials = new Dictionary<string, Material>();
      BodyFragment fragment = null;
      string line;
      while ((line = reader.ReadLine()) != null) {
        string[] words = Words(line);
        if (words.Length == 0) {
          continue;
        }
        switch (words[0]) {
          case "v":
            vertices.Add(scaleFactor * new Vector3(Number(words[1]), Number(words[2]), Number(words[3])));
            break;
          case "vt":
            textureCoordinates.Add(new Vector2(Number(words[1]), Number(words[2])));
            break;
          case "f":
            if (fragment == null) {
              fragment = new BodyFragment(this);
              fragments.Add(fragment);
            }
            Face face = new Face();
            for (int i = 0; i < 3; i++) {
              string[] indices = words[i + 1].Split('/');
              face.vertices[i] = int.Parse(indices[0]) - 1;
              if (indices.Length > 1 && indices[1] != "") {
                face.textureCoords[i] = int.Parse(indices[1]) - 1;
              }
            }
            fragment.faces.Add(face);
            break;
          case "mtllib":
            LoadMaterials(StarterKit.Game.MEDIA_FOLDER + words[1], materials);
            break;
          case "usemtl":
            fragment = new BodyFragment(this) { name = words[1], material = materials[words[1]] };
            fragments.Add(fragment);
            break;
        }
      }
      reader.Close();

      foreach (BodyFragment f in fragments) {
        f.EstimateNormals();
      }
    }
    #endregion

    #region public and private methods
    public void Draw() {
      GL.PushMatrix();
      GL.Translate(pos);
      Matrix4 rotation = Matrix4.CreateFromQuaternion(GetRotation(Vector3.UnitZ, target, up));
      GL.MultMatrix(ref rotation);
      foreach (BodyFragment fragment in fragments) {
        fragment.Draw();
      }
      foreach (Body child in children) {
        child.Draw();
      }
      GL.PopMatrix();
    }

    /// <summary>
    /// The rotation that turns from onto to, with the Y axis turned toward up; from is taken with
    /// the world's Y as its up.
    /// </summary>
    public static Quaternion GetRotation(Vector3 from, Vector3 to, Vector3 up) {
      return Quaternion.FromMatrix(Frame(to, up)) * Quaternion.Invert(Quaternion.FromMatrix(Frame(from, Vector3.UnitY)));
    }

    /// <summary>
    /// The rotation whose columns are the axes that X, Y and Z turn into: Z along forward, Y toward up.
    /// </summary>
    private static Matrix3 Frame(Vector3 forward, Vector3 up) {
      Vector3 z = Vector3.Normalize(forward);
      Vector3 x = Vector3.Normalize(Vector3.Cross(up, z));
      return Matrix3.Transpose(new Matrix3(x, Vector3.Cross(z, x), z));
    }

    private static void LoadMaterials(string path, Dictionary<string, Material> materials) {
      Material material = null;
      foreach (string line in File.ReadAllLines(path)) {
        string[] words = Words(line);
        if (words.Length == 0) {
          continue;
        }
        switch (words[0]) {
          case "newmtl":
            material = new Material();
            materials[words[1]] = material;
            break;
          case "Ka":
            material.Ka = Colour(words);
            break;
          case "Kd":
            material.Kd = Colour(words);
            break;
          case "Ks":
            material.Ks = Colour(words);
            break;
          case "Ns":
            material.Ns = Number(words[1]);
            break;
          case "d":
            material.d = Number(words[1]);
            break;
          case "illum":
            material.illum = Number(words[1]);
            break;
          case "map_Kd":
            using (Bitmap image = new Bitmap(StarterKit.Game.MEDIA_FOLDER + words[1])) {
              material.textureID = StarterKit.MyImageRenderer.LoadTexture(image);
            }
            break;
        }
      }
    }

    private static string[] Words(string line) {
      return line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
    }

    private static float Number(string word) {
      return float.Parse(word, CultureInfo.InvariantCulture);
    }

    private static Color4 Colour(string[] words) {
      return new Color4(Number(words[1]), Number(words[2]), Number(words[3]), 1.0f);
    }
    #endregion
  }
}
