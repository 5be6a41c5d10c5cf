/*
 * Tests the OpenGL text overlay: it sets a perspective projection with lighting and depth testing
 * on, draws text lines through MyTextRenderer, and samples the window's top-left corner for the
 * expected colours. It then checks that drawing left the projection matrix and enable flags
 * unchanged.
 */
using System.Drawing;
using System.Linq;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using StarterKit;
using Xunit;

namespace Flight.Tests
{
    public class MyTextRendererTests
    {
        /// <summary>
        /// Counts the pixels of the top left 200x40 of the window whose colour the test accepts.
        /// </summary>
        private static int Pixels(GameWindow window, System.Func<byte, byte, byte, bool> accept)
        {
            byte[] rgb = new byte[200 * 40 * 3];
            // OpenGL counts rows from the bottom, so starting at Height - 40 reads the top 40 rows
            // of the window.
            GL.ReadPixels(0, window.ClientSize.Height - 40, 200, 40, OpenTK.Graphics.OpenGL.PixelFormat.Rgb, PixelType.UnsignedByte, rgb);
            // Each pixel is three consecutive bytes (red, green, blue), so pixel i starts at byte
            // 3 * i.
            return Enumerable.Range(0, 200 * 40).Count(i => accept(rgb[3 * i], rgb[3 * i + 1], rgb[3 * i + 2]));
        }

        [Fact]
        public void DrawsItsLinesOverTheViewAndLeavesTheStateAsItWas()
        {
            using (GameWindow window = new GameWindow(800, 600))
            {
                Matrix4 projection = Matrix4.CreatePerspectiveFieldOfView(1.0f, 4 / 3.0f, 1.0f, 100.0f);
                GL.MatrixMode(MatrixMode.Projection);
                GL.LoadMatrix(ref projection);
                GL.MatrixMode(MatrixMode.Modelview);
                GL.Enable(EnableCap.Lighting);
                GL.Enable(EnableCap.DepthTest);

                MyTextRenderer text = new MyTextRenderer(window.ClientSize, window.ClientSize);
                text.AddLine("Velocity: 0", new PointF(0.0f, 0.0f), Brushes.White);
                // The second line starts empty, so no red pixels should appear until Update fills
                // it.
                text.AddLine("", new PointF(0.0f, 20.0f), Brushes.Red);
                GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
                text.Draw();
                Assert.True(Pixels(window, (r, g, b) => r > 200 && g > 200 && b > 200) > 20);
                Assert.Equal(0, Pixels(window, (r, g, b) => r > 150 && g < 80 && b < 80));

                // Index 1 is the second line added, the red one at y 20.
                text.Update(1, "Please plug in your Kinect");
                GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
                text.Draw();
                Assert.True(Pixels(window, (r, g, b) => r > 150 && g < 80 && b < 80) > 20);

                // Draw must restore the caller's projection matrix, lighting and depth test, and
                // leave blending off.
                Matrix4 after;
                GL.GetFloat(GetPName.ProjectionMatrix, out after);
                Assert.Equal(projection, after);
                Assert.True(GL.IsEnabled(EnableCap.Lighting) && GL.IsEnabled(EnableCap.DepthTest));
                Assert.False(GL.IsEnabled(EnableCap.Blend));
            }
        }
    }
}
