using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using OpenTK.Graphics.OpenGL;

namespace StarterKit
{
    /// <summary>
    /// Lines of text drawn with System.Drawing into a bitmap with a clear background and shown over
    /// the 3D view as a texture. A line's index is the order in which it was added.
    /// </summary>
    public class MyTextRenderer
    {
        private readonly Size windowSize;
        private readonly Bitmap bitmap;
        private readonly Font font = new Font(FontFamily.GenericSansSerif, 12.0f);
        private readonly List<string> texts = new List<string>();
        private readonly List<PointF> positions = new List<PointF>();
        private readonly List<Brush> brushes = new List<Brush>();
        private int texture;
        private bool changed = true;

        public MyTextRenderer(Size windowSize, Size textSize)
        {
            this.windowSize = windowSize;
            bitmap = new Bitmap(textSize.Width, textSize.Height);
        }

        public void AddLine(string text, PointF position, Brush brush)
        {
            lock (texts)
            {
                texts.Add(text);
                positions.Add(position);
                brushes.Add(brush);
                changed = true;
            }
        }

        /// <summary>
        /// Only records the text, so any thread may call it; Draw makes the texture on the GL thread.
        /// </summary>
        public void Update(int index, string text)
        {
            lock (texts)
            {
                changed |= texts[index] != text;
                texts[index] = text;
            }
        }

        public void Draw()
        {
            lock (texts)
            {
                if (changed)
                {
                    using (Graphics graphics = Graphics.FromImage(bitmap))
                    {
                        graphics.Clear(Color.Transparent);
                        graphics.TextRenderingHint = TextRenderingHint.AntiAlias;
                        for (int i = 0; i < texts.Count; i++)
                        {
                            graphics.DrawString(texts[i], font, brushes[i], positions[i]);
                        }
                    }
                    GL.PushAttrib(AttribMask.TextureBit);
                    texture = MyImageRenderer.LoadTexture(bitmap, texture);
                    GL.PopAttrib();
                    changed = false;
                }
            }
            MyImageRenderer.DrawTexture(texture, windowSize);
        }
    }
}
