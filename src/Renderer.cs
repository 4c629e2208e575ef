/*
 * Draws the choreography with OpenGL 3.3 into a WinForms control. At start-up it makes a context
 * on the control's native window, links three shader programs and builds one revolved egg mesh per
 * kind. All the meshes read their per-instance data from one shared buffer. Each Draw rebuilds the
 * float target if the control was resized, then asks Choreo for poses and a palette. It fills the
 * target with a background triangle, draws the objects instanced, one batch per kind, and builds
 * mipmaps. A post pass then turns the target into the window image and the buffers are swapped.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using OpenTK;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL;
using OpenTK.Platform;

namespace HoppySaver
{
    internal class Mesh
    {
        public uint Vao, Vbo, Ibo;
        public int Verts;
        /// <summary>
        /// Verts is the index count passed to the draw, and Norm is 1 over the mesh's largest
        /// radius.
        /// </summary>
        public float Norm;
    }

    // ---- renderer: background and objects into an HDR target, then bloom and grade to the window ----
    internal class Renderer
    {
        // the kinds' models are missing art: each kind draws the same placeholder egg of revolution
        // in one ObjFS material: fur, milk chocolate, painted egg, wicker, chick, carrot, tulip, lollipop, butterfly, foil
        static readonly float[] MAT = { 0, 12, 11, 9, 15, 18, 20, 23, 25, 14 };
        /// <summary>
        /// Latitude and longitude steps of each egg mesh.
        /// </summary>
        const int RINGS = 32, SEGS = 48;

        readonly Control win;
        readonly Settings st;
        readonly GraphicsContext ctx;
        readonly Choreo choreo;
        readonly int objProg, bgProg, postProg;
        /// <summary>
        /// One mesh per kind, indexed like Choreo.Kind.
        /// </summary>
        readonly Mesh[] meshes = new Mesh[Choreo.KINDS];
        readonly uint emptyVao, instVbo;
        uint fbo, tex, depth;
        int width, height;
        /// <summary>
        /// Scratch space of 20 floats per instance; it only grows, and each kind's batch is packed
        /// from its start.
        /// </summary>
        float[] inst = new float[0];

        public Renderer(Control win, Settings st)
        {
            this.win = win;
            this.st = st;
            IWindowInfo info;
            // On other platforms the X11 display, screen and root window are read from private
            // static fields of the WinForms X11 backend by reflection.
            if (Configuration.RunningOnWindows) info = Utilities.CreateWindowsWindowInfo(win.Handle);
            else
            {
                Type x11 = Type.GetType("System.Windows.Forms.XplatUIX11, System.Windows.Forms");
                Func<string, object> get = name => x11.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                info = Utilities.CreateX11WindowInfo((IntPtr)get("DisplayHandle"), (int)get("ScreenNo"), win.Handle, (IntPtr)get("RootWindow"), IntPtr.Zero);
            }
            // A forward-compatible 3.3 context; LoadAll must run before any GL call that follows.
            ctx = new GraphicsContext(GraphicsMode.Default, info, 3, 3, GraphicsContextFlags.ForwardCompatible);
            ctx.MakeCurrent(info);
            ((IGraphicsContextInternal)ctx).LoadAll();

            objProg = Link(Shaders.ObjVS, Shaders.ObjFS);
            bgProg = Link(Shaders.BgVS, Shaders.BgFS);
            postProg = Link(Shaders.BgVS, Shaders.PostFS);
            GL.GenVertexArrays(1, out emptyVao);
            GL.GenBuffers(1, out instVbo);
            // instVbo must exist before the meshes, because each mesh's vertex array records
            // attributes 4–8 as reading from it.
            for (int k = 0; k < Choreo.KINDS; k++) meshes[k] = EggMesh(MAT[k], instVbo);
            // Aspect starts at 1; the first Draw sees width 0 and calls MakeTarget, which sets the
            // real aspect.
            choreo = new Choreo(1, st);
        }

        static int Link(string vs, string fs)
        {
            int p = GL.CreateProgram();
            GL.AttachShader(p, Compile(ShaderType.VertexShader, vs));
            GL.AttachShader(p, Compile(ShaderType.FragmentShader, fs));
            GL.LinkProgram(p);
            int ok;
            GL.GetProgram(p, GetProgramParameterName.LinkStatus, out ok);
            if (ok == 0) throw new InvalidOperationException(GL.GetProgramInfoLog(p));
            return p;
        }
        static int Compile(ShaderType type, string src)
        {
            int s = GL.CreateShader(type);
            GL.ShaderSource(s, src);
            GL.CompileShader(s);
            int ok;
            GL.GetShader(s, ShaderParameter.CompileStatus, out ok);
            if (ok == 0) throw new InvalidOperationException(GL.GetShaderInfoLog(s));
            return s;
        }

        // a surface of revolution round y whose profile is Choreo.EggR; in_aux = (0, height -1..1, angle round 0..1)
        static Mesh EggMesh(float mat, uint instVbo)
        {
            // Ten floats per vertex: position, normal, aux and material. Each ring has SEGS+1
            // vertices, so the seam is duplicated and the angle runs 0..1 without wrapping.
            float[] v = new float[(RINGS + 1) * (SEGS + 1) * 10];
            float far = 0;
            for (int i = 0, o = 0; i <= RINGS; i++)
            {
                // Latitudes run from the bottom pole to the top. rho is the distance from the y
                // axis and y is the height, so the profile is EggR revolved about y.
                double th = -Math.PI / 2 + Math.PI * i / RINGS, e = 1e-3;
                float r = Choreo.EggR(th), rho = r * (float)Math.Cos(th), y = r * (float)Math.Sin(th);
                // the profile's outward normal, from its tangent
                float dr = Choreo.EggR(th + e) * (float)Math.Cos(th + e) - Choreo.EggR(th - e) * (float)Math.Cos(th - e);
                float dy = Choreo.EggR(th + e) * (float)Math.Sin(th + e) - Choreo.EggR(th - e) * (float)Math.Sin(th - e);
                // The tangent (dr, dy) turned to (dy, -dr) and normalised gives the outward
                // normal, which is then swung round y with the vertex.
                float dl = (float)Math.Sqrt(dr * dr + dy * dy);
                far = Math.Max(far, r);
                for (int j = 0; j <= SEGS; j++, o += 10)
                {
                    float c = (float)Math.Cos(2 * Math.PI * j / SEGS), s = (float)Math.Sin(2 * Math.PI * j / SEGS);
                    float[] vert = { rho * c, y, rho * s, dy / dl * c, -dr / dl, dy / dl * s, 0, y, (float)j / SEGS, mat };
                    Array.Copy(vert, 0, v, o, 10);
                }
            }
            // Two triangles for each quad between ring i and ring i+1.
            int[] idx = new int[RINGS * SEGS * 6];
            for (int i = 0, n = 0; i < RINGS; i++)
                for (int j = 0; j < SEGS; j++)
                {
                    int a = i * (SEGS + 1) + j, b = a + SEGS + 1;
                    int[] quad = { a, b, a + 1, a + 1, b, b + 1 };
                    Array.Copy(quad, 0, idx, n, 6);
                    n += 6;
                }

            // EggR never exceeds 1 and reaches it at the poles, so far is 1 here.
            Mesh m = new Mesh { Verts = idx.Length, Norm = 1 / far };
            GL.GenVertexArrays(1, out m.Vao);
            GL.BindVertexArray(m.Vao);
            GL.GenBuffers(1, out m.Vbo);
            GL.BindBuffer(BufferTarget.ArrayBuffer, m.Vbo);
            GL.BufferData(BufferTarget.ArrayBuffer, v.Length * 4, v, BufferUsageHint.StaticDraw);
            int[] size = { 3, 3, 3, 1 };
            // Offsets 0, 3, 6 and 9 floats within each 40-byte vertex, for attributes 0–3.
            for (int a = 0, off = 0; a < 4; off += size[a], a++)
            {
                GL.EnableVertexAttribArray(a);
                GL.VertexAttribPointer(a, size[a], VertexAttribPointerType.Float, false, 40, off * 4);
            }
            GL.GenBuffers(1, out m.Ibo);
            GL.BindBuffer(BufferTarget.ElementArrayBuffer, m.Ibo);
            GL.BufferData(BufferTarget.ElementArrayBuffer, idx.Length * 4, idx, BufferUsageHint.StaticDraw);
            // per instance: i0..i3 the model matrix's columns, i4 (seed, Glow, A, Tint)
            GL.BindBuffer(BufferTarget.ArrayBuffer, instVbo);
            // Five vec4 attributes, 80 bytes per instance, advancing once per instance. Later
            // BufferData calls on instVbo keep these bindings, because the vertex array refers to
            // the buffer by name.
            for (int a = 4; a < 9; a++)
            {
                GL.EnableVertexAttribArray(a);
                GL.VertexAttribPointer(a, 4, VertexAttribPointerType.Float, false, 80, (a - 4) * 16);
                GL.VertexAttribDivisor(a, 1);
            }
            GL.BindVertexArray(0);
            return m;
        }

        // the RGBA16F target with mipmaps for the bloom, and a depth buffer
        void MakeTarget(int w, int h)
        {
            // Runs on the first frame and on every size change; the old objects are freed first.
            if (fbo != 0)
            {
                GL.DeleteFramebuffers(1, ref fbo);
                GL.DeleteTextures(1, ref tex);
                GL.DeleteRenderbuffers(1, ref depth);
            }
            width = w;
            height = h;
            // The aspect must follow the target, or the scenes would fill the wrong width.
            choreo.Aspect = (float)w / h;
            GL.GenTextures(1, out tex);
            GL.BindTexture(TextureTarget.Texture2D, tex);
            GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba16f, w, h, 0, PixelFormat.Rgba, PixelType.HalfFloat, IntPtr.Zero);
            // Mipmap filtering lets the post pass read the blurred levels for bloom.
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.LinearMipmapLinear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
            GL.GenRenderbuffers(1, out depth);
            GL.BindRenderbuffer(RenderbufferTarget.Renderbuffer, depth);
            GL.RenderbufferStorage(RenderbufferTarget.Renderbuffer, RenderbufferStorage.DepthComponent24, w, h);
            GL.GenFramebuffers(1, out fbo);
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, fbo);
            GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0, TextureTarget.Texture2D, tex, 0);
            GL.FramebufferRenderbuffer(FramebufferTarget.Framebuffer, FramebufferAttachment.DepthAttachment, RenderbufferTarget.Renderbuffer, depth);
        }

        static int Loc(int prog, string name) { return GL.GetUniformLocation(prog, name); }
        static void Colours(int prog, float[] pal)
        {
            for (int i = 0; i < 3; i++) GL.Uniform3(Loc(prog, "c" + i), pal[3 * i], pal[3 * i + 1], pal[3 * i + 2]);
        }

        // one frame at t seconds
        public void Draw(double time)
        {
            // The size is checked every frame because the control can be resized at any time.
            if (win.ClientSize.Width != width || win.ClientSize.Height != height) MakeTarget(win.ClientSize.Width, win.ClientSize.Height);
            float t = (float)time;
            Pose[] poses;
            float swoop;
            int n = choreo.Evaluate(time, out poses, out swoop);
            float[] pal = choreo.Palette(time);

            GL.BindFramebuffer(FramebufferTarget.Framebuffer, fbo);
            GL.Viewport(0, 0, width, height);
            // The background is drawn with depth testing off, then the depth buffer is cleared, so
            // objects are never hidden by it.
            GL.Disable(EnableCap.DepthTest);
            GL.UseProgram(bgProg);
            GL.Uniform2(Loc(bgProg, "res"), (float)width, (float)height);
            GL.Uniform1(Loc(bgProg, "T"), t);
            GL.Uniform2(Loc(bgProg, "off"), 0f, 0f);
            Colours(bgProg, pal);
            GL.BindVertexArray(emptyVao);
            // Three vertices with no attributes bound, through the empty vertex array.
            GL.DrawArrays(PrimitiveType.Triangles, 0, 3);

            GL.Clear(ClearBufferMask.DepthBufferBit);
            GL.Enable(EnableCap.DepthTest);
            GL.UseProgram(objProg);
            // the camera CAM_D back; the view's height at z = 0 spans y -1..1
            Matrix4 view = Matrix4.CreateTranslation(0, 0, -Choreo.CAM_D);
            // Vertical field of view 2·atan(1/CAM_D); with CAM_D 3 that is about 0.64 rad, and at
            // distance 3 it shows half-height 1.
            Matrix4 proj = Matrix4.CreatePerspectiveFieldOfView(2 * (float)Math.Atan(1 / Choreo.CAM_D), choreo.Aspect, 0.1f, 20f);
            GL.UniformMatrix4(Loc(objProg, "view"), false, ref view);
            GL.UniformMatrix4(Loc(objProg, "proj"), false, ref proj);
            GL.Uniform1(Loc(objProg, "camD"), Choreo.CAM_D);
            GL.Uniform1(Loc(objProg, "T"), t);
            GL.Uniform1(Loc(objProg, "kick"), Choreo.Beat(t));
            Colours(objProg, pal);
            // Sized for the whole frame, although each batch fills only its own kind's instances.
            if (inst.Length < n * 20) inst = new float[n * 20];
            for (int k = 0; k < Choreo.KINDS; k++)
            {
                int c = 0;
                for (int i = 0; i < n; i++)
                {
                    if (choreo.Kind[i] != k) continue;
                    Pose p = poses[i];
                    // A column-major model matrix, built by rotating scaled basis vectors,
                    // followed by a seed spread by multiples of 0.618, then Glow, A and Tint.
                    float s = p.S * choreo.KindSize(k);
                    V3 x = Choreo.Rot(p.R, new V3(s, 0, 0)), y = Choreo.Rot(p.R, new V3(0, s, 0)), z = Choreo.Rot(p.R, new V3(0, 0, s));
                    float[] row = { x.X, x.Y, x.Z, 0, y.X, y.Y, y.Z, 0, z.X, z.Y, z.Z, 0, p.P.X, p.P.Y, p.P.Z, 1,
                                    i * 0.618034f % 1f, p.Glow, p.A, p.Tint };
                    Array.Copy(row, 0, inst, 20 * c++, 20);
                }
                // A kind with no objects this frame skips its upload and draw.
                if (c == 0) continue;
                GL.BindBuffer(BufferTarget.ArrayBuffer, instVbo);
                // The buffer is re-specified for each kind before its draw; only the first c
                // instances are uploaded.
                GL.BufferData(BufferTarget.ArrayBuffer, c * 80, inst, BufferUsageHint.StreamDraw);
                GL.Uniform1(Loc(objProg, "kind"), k);
                GL.Uniform1(Loc(objProg, "norm"), meshes[k].Norm);
                GL.BindVertexArray(meshes[k].Vao);
                GL.DrawElementsInstanced(PrimitiveType.Triangles, meshes[k].Verts, DrawElementsType.UnsignedInt, IntPtr.Zero, c);
            }

            // bloom from the target's mipmaps, then SDR, or the HDR10 PQ signal (shown in this window: no HDR10 display here)
            GL.BindTexture(TextureTarget.Texture2D, tex);
            // The mipmaps must be rebuilt after the objects are drawn, because the post pass
            // samples them.
            GL.GenerateMipmap(GenerateMipmapTarget.Texture2D);
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
            GL.Disable(EnableCap.DepthTest);
            GL.UseProgram(postProg);
            // The HDR target, still bound to texture unit 0, is the post pass's input; the sdr
            // flag follows the settings.
            GL.Uniform1(Loc(postProg, "hdr"), 0);
            GL.Uniform2(Loc(postProg, "outRes"), (float)width, (float)height);
            GL.Uniform1(Loc(postProg, "sdr"), st.Hdr ? 0 : 1);
            GL.Uniform1(Loc(postProg, "flipY"), 0);
            GL.Uniform1(Loc(postProg, "peak"), 2000f);
            GL.Uniform1(Loc(postProg, "sat"), 1f);
            GL.Uniform1(Loc(postProg, "bloomAmt"), 0.3f);
            GL.BindVertexArray(emptyVao);
            GL.DrawArrays(PrimitiveType.Triangles, 0, 3);
            ctx.SwapBuffers();
        }
    }
}
