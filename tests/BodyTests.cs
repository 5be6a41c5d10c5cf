/*
 * Checks that Body turns OBJ text into scaled vertices, texture coordinates and one fragment per
 * material, that GetRotation turns Z and Y as asked, and that an Airplane steered through a
 * KeyboardController on a Keys device speeds up to a drag-bounded speed, pitches and rolls. Each
 * test that loads a model opens a GameWindow first, because loading a material texture calls GL
 * through MyImageRenderer.LoadTexture and needs a GL context.
 */
using System.IO;
using System.Linq;
using System.Text;
using OpenTK;
using OpenTK.Graphics;
using OpenTK.Input;
using StarterKit;
using TestOpenTK2;
using Xunit;

namespace Flight.Tests
{
    public class BodyTests
    {
        [Fact]
        public void LoadsTrianglesScaledInAFragmentPerMaterial()
        {
            // The three faces use the v/vt/vn, v//vn and bare v forms, so every index form is
            // parsed; the vn line is skipped, because Body's reader has no vn case and gets its
            // normals from EstimateNormals.
            string obj = "mtllib fs_scene2_tri.mtl\n" +
                "v 0 0 0\nv 1 0 0\nv 1 0 1\nv 0 0 1\nvt 0 0\nvt 1 0\nvt 1 1\nvn 0 1 0\n" +
                "usemtl ground\nf 1/1/1 3/3/1 2/2/1\n" +
                "usemtl tower\nf 1//1 4//1 3//1\nf 1 3 2\n";
            using (new GameWindow())
            {
                Body body = new Body(new StreamReader(new MemoryStream(Encoding.ASCII.GetBytes(obj))), 2.0f);

                Assert.Equal(4, body.vertices.Count);
                // The third v line is (1, 0, 1), and the scale factor 2.0 gives (2, 0, 2).
                Assert.Equal(new Vector3(2, 0, 2), body.vertices[2]);
                Assert.Equal(3, body.textureCoordinates.Count);
                // The mtllib line opens no fragment, so ground holds the one face after it and
                // tower holds the next two.
                Assert.Equal(new[] { 1, 2 }, body.fragments.Select(f => f.faces.Count));
                // The OBJ indices 1 3 2 count from 1 and are stored from 0, giving 0, 2, 1.
                Assert.Equal(new[] { 0, 2, 1 }, body.fragments[0].faces[0].vertices);
                Assert.Equal(new[] { 0, 2, 1 }, body.fragments[0].faces[0].textureCoords);
                Assert.Equal(new Color4(0.3f, 0.7f, 0.3f, 1.0f), body.fragments[0].material.Kd);
                // The test expects ground in fs_scene2_tri.mtl to name a map_Kd image, which gets
                // a GL texture id, and tower to name none, so its id stays 0.
                Assert.NotEqual(0, body.fragments[0].material.textureID);
                Assert.Equal(new Color4(0.7f, 0.5f, 0.3f, 1.0f), body.fragments[1].material.Kd);
                Assert.Equal(0, body.fragments[1].material.textureID);
                // All four vertices lie in the plane y = 0, so every estimated normal should be
                // unit Y.
                Assert.All(body.normals, n => Assert.True((n - Vector3.UnitY).Length < 1e-5f));
            }
        }

        [Fact]
        public void GetRotationTurnsFromOntoToWithYTowardUp()
        {
            Vector3 to = Vector3.Normalize(new Vector3(1, 1, 0));
            Quaternion rotation = Body.GetRotation(Vector3.UnitZ, to, Vector3.UnitY);

            Assert.True((Vector3.Transform(Vector3.UnitZ, rotation) - to).Length < 1e-5f);
            Assert.True((Vector3.Transform(Vector3.UnitY, rotation) - Vector3.Normalize(new Vector3(-1, 1, 0))).Length < 1e-5f);
            // With to = Z and up = X, x = X × Z = (0, -1, 0) and y = Z × x = X, so the result is a
            // pure roll that carries Y onto X.
            Assert.True((Vector3.Transform(Vector3.UnitY, Body.GetRotation(Vector3.UnitZ, Vector3.UnitZ, Vector3.UnitX)) - Vector3.UnitX).Length < 1e-5f);
        }

        private static Airplane NewPlane(KeyboardDevice keys)
        {
            return new Airplane(new KeyboardController(keys), new StreamReader(Game.MEDIA_FOLDER + "cessna_no_props.obj"), 0.4f, Game.MEDIA_FOLDER + "propeller.obj");
        }

        private static void Fly(Airplane plane, int steps)
        {
            for (int i = 0; i < steps; i++)
            {
                // Steps of 1/60 s, so 60 steps are one simulated second.
                plane.TimeStep(1 / 60.0f);
            }
        }

        [Fact]
        public void ThrustSpeedsItUpLevelUntilDragBoundsTheSpeed()
        {
            using (new GameWindow())
            {
                Airplane plane = NewPlane(Keys.NewDevice());
                Fly(plane, 60);
                float speedAfterASecond = plane.velocity.Z;
                Assert.True(speedAfterASecond > 10);
                Assert.Equal(0, plane.velocity.X, 3);

                Fly(plane, 60 * 60);
                // Half throttle: 40 N of thrust against 0.001 v^2 of drag.
                Assert.InRange(plane.velocity.Length, 190, 200.01);
                Assert.InRange(plane.pos.Y, -0.5, 0.5);

                // Without propellers it flies the same.
                plane = new Airplane(new KeyboardController(Keys.NewDevice()), new StreamReader(Game.MEDIA_FOLDER + "cessna_no_props.obj"), 0.4f);
                Fly(plane, 60);
                Assert.Equal(speedAfterASecond, plane.velocity.Z);
            }
        }

        [Fact]
        public void TheJoystickPitchesAndRollsIt()
        {
            using (new GameWindow())
            {
                KeyboardDevice keys = Keys.NewDevice();
                Airplane plane = NewPlane(keys);
                // Holding Up is expected to drop the nose, and the turn must keep up perpendicular
                // to target.
                Keys.Hold(keys, Key.Up);
                Fly(plane, 30);
                Assert.True(plane.target.Y < -0.05f);
                Assert.True(Vector3.Dot(plane.up, plane.target) < 1e-4f);

                keys = Keys.NewDevice();
                plane = NewPlane(keys);
                // Holding Right is expected to roll up toward -X while target stays on +Z.
                Keys.Hold(keys, Key.Right);
                Fly(plane, 30);
                Assert.True(plane.up.X < -0.05f);
                Assert.True((plane.target - Vector3.UnitZ).Length < 1e-5f);
            }
        }
    }
}
