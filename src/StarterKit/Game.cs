/*
 * Runs a flight game window. Loading sets up OpenGL state, the HUD, audio, a controller, the
 * airplane and scenery models, and a toon shader program. Each update advances the plane one fixed
 * step, builds a view matrix from the controller's camera mode and passes positions to the audio
 * server. Each render first draws the plane and scene into a small corner viewport to test for a
 * crash, then draws the visible frame. The haveCrashed flag links the two loops: render sets it
 * and starts the explosion, and update resets the plane, then clears the flag once the explosion
 * sound ends.
 */
using System;
using OpenTK;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL;
using OpenTK.Input;
using System.IO;
using System.Threading;
using TestOpenTK2;

namespace StarterKit
{
    public class Game : GameWindow
    {
        /// <summary>
        /// Relative path two directories above the working directory, so loading media depends on
        /// where the process starts. It ends with a separator, so file names are appended directly.
        /// </summary>
        public static readonly string MEDIA_FOLDER = ".." + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar + "Media" + Path.DirectorySeparatorChar;
        /// <summary>
        /// Serves both as the update rate passed to Run and as the physics step, so each update
        /// advances the plane 1/60 s whatever time actually elapsed.
        /// </summary>
        private const double FRAME_RATE = 60.0; 
        public Game()
            : base(800, 600, OpenTK.Graphics.GraphicsMode.Default, "KinectFlight")
        {
            VSync = VSyncMode.On;
        }

        private Airplane plane;
        private readonly Vector3 PLANE_START_POS = new Vector3(0, 0, -1000);
        private Body scene;
        private MyTextRenderer textRenderer; 
        private CameraMode camera = CameraMode.STANDARD;
        private IControllerDevice device;
        private AudioServer audioServer;
        private bool haveCrashed = false;
        /// <summary>
        /// Camera position for the Doppler view, recomputed by PlaceDopplerCamera and otherwise
        /// held between updates.
        /// </summary>
        private Vector3 placedPosition;
        /// <summary>
        /// View matrix built in OnUpdateFrame and loaded in OnRenderFrame; DetectCollision builds
        /// its own local matrix instead.
        /// </summary>
        private Matrix4 modelview;
        private MyImageRenderer bsodImage;

        private int toonProgram;

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            GL.ClearColor(0.5f, 0.7f, 1.0f, 0.0f);
            GL.Enable(EnableCap.DepthTest);
            GL.Enable(EnableCap.Lighting);
            GL.Light(LightName.Light0, LightParameter.Ambient, new float[] { 0, 0, 0, 100 });
            GL.Light(LightName.Light0, LightParameter.Diffuse, new float[] { 1.0f, 1.0f, 1.0f, 1.0f });
            GL.Enable(EnableCap.Light0);
            GL.ShadeModel(ShadingModel.Smooth);
            GL.Enable(EnableCap.Texture2D);
            // print instructions
            textRenderer = new MyTextRenderer(ClientSize, ClientSize);
            textRenderer.AddLine("Velocity: 0", new System.Drawing.PointF(0.0f, 0.0f), new System.Drawing.SolidBrush(System.Drawing.Color.White));

            audioServer = new AudioServer();
            audioServer.Start();

            textRenderer.AddLine("", new System.Drawing.PointF(0.0f, 20.0f), new System.Drawing.SolidBrush(System.Drawing.Color.Red));

            try
            {
                device = new KinectController(this);
            }
            catch (KinectInitException kie)
            {
                textRenderer.Update(1, kie.Message);
                device = new KeyboardController(Keyboard);
            }     
            
            // The plane is handed the controller chosen above; SetController replaces it later.
            plane = new Airplane(device, new StreamReader(MEDIA_FOLDER +  "cessna_no_props.obj"), 0.4f, MEDIA_FOLDER + "propeller.obj");
            plane.pos = PLANE_START_POS; 
            scene = new Body(new StreamReader(MEDIA_FOLDER + "fs_scene2_tri.obj"), 1000.0f);

            bsodImage = new MyImageRenderer(MEDIA_FOLDER + "bsod.png", ClientSize);

            // Load the toon-shader.
            StreamReader toonReader = new StreamReader(MEDIA_FOLDER + "toonVertex.glsl");
            string toonVertex = toonReader.ReadToEnd();
            toonReader.Close();
            toonReader = new StreamReader(MEDIA_FOLDER + "toonFragment.glsl");
            string toonFragment = toonReader.ReadToEnd();
            toonReader.Close();

            int vertexHandle = GL.CreateShader(ShaderType.VertexShader);
            int fragmentHandle = GL.CreateShader(ShaderType.FragmentShader);

            GL.ShaderSource(vertexHandle, toonVertex);
            GL.ShaderSource(fragmentHandle, toonFragment);
            GL.CompileShader(vertexHandle);
            GL.CompileShader(fragmentHandle);

            // OnRenderFrame binds this program handle only while the controller reports toon mode.
            toonProgram = GL.CreateProgram();
            GL.AttachShader(toonProgram, vertexHandle);
            GL.AttachShader(toonProgram, fragmentHandle);
            GL.LinkProgram(toonProgram);
            GL.ValidateProgram(toonProgram);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            GL.Viewport(this.ClientRectangle.X, this.ClientRectangle.Y, this.ClientRectangle.Width, this.ClientRectangle.Height);
            // 45-degree vertical field of view, with near and far planes at 1 and 30000 units; an
            // 800x600 window gives an aspect ratio of about 1.333.
            Matrix4 projection = Matrix4.CreatePerspectiveFieldOfView((float)Math.PI / 4, Width / (float)Height, 1.0f, 30000f);
            GL.MatrixMode(MatrixMode.Projection);
            GL.LoadMatrix(ref projection);
        }


        protected override void OnUpdateFrame(FrameEventArgs e)
        {
            base.OnUpdateFrame(e);
            System.Windows.Forms.Application.DoEvents();
            System.Threading.Thread.Sleep(1);
            System.Windows.Forms.Application.DoEvents();

            // While crashed, no physics, camera input or audio positioning runs; the else branch
            // holds the plane at its start pose instead.
            if (!haveCrashed)
            {
                plane.TimeStep((float)(1 / FRAME_RATE));

                // Move camera with input!
                if (device.GetCameraMode() != CameraMode.NO_KEY)
                {
                    // NO_KEY means no new choice, so the previous mode stays; any other value
                    // replaces it.
                    camera = device.GetCameraMode();

                    // Place doppler camera only once.
                    if (camera == CameraMode.DOPPLER)
                    {
                        // placedPosition is recomputed on every update that reports DOPPLER and
                        // stays put on updates that report NO_KEY.
                        PlaceDopplerCamera();
                    }
                }
                
                //Camera position.
                Vector3 eye;
                switch (camera)
                {
                    case CameraMode.STANDARD:
                        // Eye 50 units back along target, looking just ahead of the plane with
                        // world up, so the horizon stays level when the plane rolls.
                        eye = plane.pos - 50.0f * plane.target;
                        modelview = Matrix4.LookAt(eye, plane.pos + plane.target, Vector3.UnitY);
                        break;
                    case CameraMode.FIXED:
                        eye = plane.pos - 50.0f * plane.target;
                        // Same placement as STANDARD but with the plane's up vector, so the view
                        // rolls with the plane.
                        modelview = Matrix4.LookAt(eye, plane.pos + plane.target, plane.up);
                        break;
                    case CameraMode.WIDE:
                        // Eye 100 units back but at the plane's own height, looking 100 units
                        // ahead.
                        eye = plane.pos - 100.0f * plane.target;
                        eye.Y = plane.pos.Y;
                        modelview = Matrix4.LookAt(eye, plane.pos + 100.0f * plane.target, plane.up);
                        break;
                    case CameraMode.FIRST_PERSON:
                        // Eye sits 4 units ahead of the plane's position and looks 10 units ahead.
                        eye = plane.pos + 4.0f * plane.target;
                        modelview = Matrix4.LookAt(eye, plane.pos + 10.0f * plane.target, plane.up);
                        break;
                    case CameraMode.DOPPLER:
                        // eye is still set here so that the audio listener sits at the placed
                        // camera.
                        eye = placedPosition;
                        modelview = Matrix4.LookAt(placedPosition, plane.pos, Vector3.UnitY);
                        break;
                    default:
                        // Reached only by an undefined enum value, because camera starts as
                        // STANDARD and is never assigned NO_KEY.
                        throw new InvalidOperationException("Bad CameraMode " + camera);
                }
                // Positions and velocities are scaled by 0.01 into audio units; the listener gets
                // the plane's velocity so the engine sound has no Doppler shift, except in the
                // Doppler view, whose camera stays at its placed position.
                audioServer.AdjustPositions(plane.pos * 0.01f, plane.velocity * 0.01f, eye * 0.01f, camera == CameraMode.DOPPLER ? Vector3.Zero : plane.velocity * 0.01f);

                // UPDATE HUD
                textRenderer.Update(0, "Velocity: " + plane.velocity.Length);
            }
            else
            {
                // Reapplied on every update while crashed; once the explosion sound stops, the
                // flag clears and the next update resumes flight from the start pose.
                plane.pos = PLANE_START_POS;
                plane.velocity = new Vector3();
                plane.up = Vector3.UnitY;
                plane.target = Vector3.UnitZ;
                camera = CameraMode.STANDARD;
                if (!audioServer.IsExploding())
                {
                    haveCrashed = false;
                }
            }
            // Exit required!
            if (Keyboard[OpenTK.Input.Key.Escape])
            {
                Exit();
            }
        }

        protected override void OnRenderFrame(FrameEventArgs e)
        {
            base.OnRenderFrame(e);

            // The collision test runs before drawing because it reuses the back buffer and changes
            // the viewport, clear color and modelview; the clear and matrix load below overwrite
            // them. Once crashed, short-circuiting skips the test.
            if (!haveCrashed && !DetectCollision())
            {
                Color4 c = Color4.LightGray;

                if (device.GetFog())
                {
                    // The fog color equals the clear color, so geometry between 5 and 5000 units
                    // fades linearly into the background.
                    GL.ClearColor(c);
                    GL.Enable(EnableCap.Fog);
                    GL.Fog(FogParameter.FogColor, new float[] { c.R, c.G, c.B, c.A });
                    GL.Fog(FogParameter.FogStart, 5.0f);
                    GL.Fog(FogParameter.FogEnd, 5000.0f);
                    GL.Fog(FogParameter.FogMode, (int)All.Linear);
                }
                else
                {
                    GL.ClearColor(0.5f, 0.7f, 1.0f, 0.0f);
                    GL.Disable(EnableCap.Fog);
                }

                GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
                GL.MatrixMode(MatrixMode.Modelview);
                GL.LoadMatrix(ref modelview);

                // w = 1 makes this a positional light 150000 units up; it is set after the
                // modelview load so the view transforms it.
                GL.Light(LightName.Light0, LightParameter.Position, new Vector4(0.0f, 150000.0f, 0.0f, 1.0f));
                GL.FrontFace(FrontFaceDirection.Ccw);
                GL.Enable(EnableCap.CullFace);

                if (device.GetToon())
                {
                    GL.UseProgram(toonProgram);
                }

                scene.Draw();
                plane.Draw();

                // Unbinding the program keeps the HUD text on fixed-function drawing.
                GL.UseProgram(0);

                GL.Disable(EnableCap.CullFace);
                textRenderer.Draw(); 
            }
            else
            {
                if (!haveCrashed)
                {
                    // Set once per crash, so Explode starts only once; later frames just show the
                    // crash image until the update clears the flag.
                    haveCrashed = true;
                    audioServer.Explode();
                }
                GL.ClearColor(Color4.Black);
                GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
                bsodImage.Draw();
            }
            SwapBuffers(); 
        }

        private const int COLLISION_WINDOW_SIZE = 20;
        /// <summary>
        /// Renders from 10 units behind the plane into a 20x20 corner viewport: first the plane in
        /// red on black, then the scene in black into the same depth buffer. A pixel whose red
        /// value changes means scene geometry was nearer than the plane there, which counts as a
        /// collision; a wing pixel that reads 255 and then 0 returns true.
        /// </summary>
        private bool DetectCollision()
        {
            bool result = false;

            // Lighting and textures would alter the flat colors, so they are off for the test; fog
            // is also off.
            GL.Disable(EnableCap.Lighting);
            GL.Disable(EnableCap.Fog);
            GL.Disable(EnableCap.Texture2D);

            // The viewport starts at the window's corner, so reading from (0,0) covers exactly
            // this region.
            GL.Viewport(this.ClientRectangle.X, this.ClientRectangle.Y, COLLISION_WINDOW_SIZE, COLLISION_WINDOW_SIZE);

            Vector3 eye = plane.pos - 10.0f * plane.target;
            GL.MatrixMode(MatrixMode.Modelview);
            Matrix4 modelview = Matrix4.LookAt(eye, plane.pos + plane.target, Vector3.UnitY);
            GL.LoadMatrix(ref modelview);

            GL.ClearColor(Color4.Black);
            GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
            GL.FrontFace(FrontFaceDirection.Ccw);

            // Render the plane red. 
            GL.Color4(Color4.Red);
            plane.Draw();

            // One byte per pixel, because only the red channel is read.
            byte[] planePixels = new byte[COLLISION_WINDOW_SIZE * COLLISION_WINDOW_SIZE];
            GL.ReadPixels<byte>(0, 0, COLLISION_WINDOW_SIZE, COLLISION_WINDOW_SIZE, PixelFormat.Red, PixelType.UnsignedByte, planePixels);

            GL.Color4(Color4.Black);
            scene.Draw();
            GL.Disable(EnableCap.CullFace);

            byte[] scenePixels = new byte[COLLISION_WINDOW_SIZE * COLLISION_WINDOW_SIZE];
            GL.ReadPixels<byte>(0, 0, COLLISION_WINDOW_SIZE, COLLISION_WINDOW_SIZE, PixelFormat.Red, PixelType.UnsignedByte, scenePixels);

            // Scanning goes on after a difference is found; result only records whether any pixel
            // differed.
            for (int i = 0; i < planePixels.Length; i++)
            {
                if (planePixels[i] != scenePixels[i])
                {
                    result = true;
                }
            }

            // Fog stays off here; OnRenderFrame turns it back on each frame when the controller
            // asks for it.
            GL.Enable(EnableCap.Lighting);
            GL.Enable(EnableCap.Texture2D);

            // Restores the full-window viewport for the visible frame.
            GL.Viewport(this.ClientRectangle.X, this.ClientRectangle.Y, this.ClientRectangle.Width, this.ClientRectangle.Height);

            return result;
        }

        private void PlaceDopplerCamera()
        {
            // Places the camera 250 units ahead along target, lowered by 125 times the target's
            // vertical component, plus a random offset of 0–20 units in X and Z. For a plane at
            // (0,0,-1000) with target (0,0,1), the result lies between (0,0,-750) and (20,0,-730).
            Random rand = new Random();
            placedPosition = plane.pos + (250.0f * plane.target) - (125.0f * plane.target.Y * Vector3.UnitY) +
                (20.0f * new Vector3((float) rand.NextDouble(), 0, (float) rand.NextDouble()));
        }

        [STAThread]
        static void Main()
        {
        
            using (Game game = new Game())
            {
                // Runs update at 60 per second and disposes the window when the loop exits.
                game.Run(FRAME_RATE);
            }
        }

        public void SetControllerKinect()
        {
            // If this constructor throws, device is not reassigned and the plane keeps its old
            // controller.
            this.device = new KinectController(this);
            plane.SetController(device);
        }

        public void SetControllerKeyboard()
        {
            this.device = new KeyboardController(Keyboard);
            plane.SetController(device);
        }

        public void DisplayKinectError(string errMsg)
        {
            textRenderer.Update(1, errMsg);
        }
    }


}
