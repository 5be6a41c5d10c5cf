using System.Drawing;
using System.Drawing.Imaging;
using OpenTK.Graphics.OpenGL;

namespace StarterKit
{
    /// <summary>
    /// Shows an image over the whole window, leaving the GL state as it found it.
    /// </summary>
    public class MyImageRenderer
    {
        private readonly int texture;
        private readonly Size size;

        public MyImageRenderer(string path, Size size)
        {
            this.size = size;
            using (Bitmap image = new Bitmap(path))
            {
                texture = LoadTexture(image);
            }
        }

        public void Draw()
        {
            DrawTexture(texture, size);
        }

        /// <summary>
        /// Loads the image into the GL texture id, or into a new one when id is 0; it stays bound.
        /// </summary>
        internal static int LoadTexture(Bitmap image, int id = 0)
        {
            if (id == 0)
            {
                id = GL.GenTexture();
            }
            GL.BindTexture(TextureTarget.Texture2D, id);
            BitmapData data = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba, image.Width, image.Height, 0, OpenTK.Graphics.OpenGL.PixelFormat.Bgra, PixelType.UnsignedByte, data.Scan0);
            image.UnlockBits(data);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
            return id;
        }

        /// <summary>
        /// Draws the texture over a window of the given size, its top row at the top, blended by its
        /// alpha; the attributes and both matrices are saved before and restored after.
        /// </summary>
        internal static void DrawTexture(int texture, Size size)
        {
            GL.PushAttrib(AttribMask.AllAttribBits);
            GL.MatrixMode(MatrixMode.Projection);
            GL.PushMatrix();
            GL.LoadIdentity();
            GL.Ortho(0, size.Width, size.Height, 0, -1, 1);
            GL.MatrixMode(MatrixMode.Modelview);
            GL.PushMatrix();
            GL.LoadIdentity();

            GL.Disable(EnableCap.Lighting);
            GL.Disable(EnableCap.DepthTest);
            GL.Disable(EnableCap.Fog);
            GL.Disable(EnableCap.CullFace);
            GL.Enable(EnableCap.Texture2D);
            GL.Enable(EnableCap.Blend);
            GL.BlendFunc(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha);
            GL.BindTexture(TextureTarget.Texture2D, texture);
            GL.TexEnv(TextureEnvTarget.TextureEnv, TextureEnvParameter.TextureEnvMode, (int)All.Replace);

            GL.Begin(PrimitiveType.Quads);
            GL.TexCoord2(0, 0);
            GL.Vertex2(0, 0);
            GL.TexCoord2(1, 0);
            GL.Vertex2(size.Width, 0);
            GL.TexCoord2(1, 1);
            GL.Vertex2(size.Width, size.Height);
            GL.TexCoord2(0, 1);
            GL.Vertex2(0, size.Height);
            GL.End();

            GL.PopMatrix();
            GL.MatrixMode(MatrixMode.Projection);
            GL.PopMatrix();
            GL.PopAttrib();
        }
    }
}
