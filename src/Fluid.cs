using System;

using Microsoft.Xna.Framework;

namespace Fluids
{
    /// <summary>
    /// A grid fluid: velocity (mp_xv0, mp_yv0), a pressure field carried by the flow, and coloured
    /// ink (mp_ink0). Cell (x, y) sits at index x + y * m_w. Each term of Update is scaled by its
    /// public field, and a term whose value is 0 does nothing. The edges are walls.
    /// </summary>
    public class Fluid
    {
        public int m_w;

        public float[] mp_xv0, mp_yv0;

        public Vector4[] mp_ink0;

        public bool update = true;

        public int m_diffusion_iterations;

        public float m_velocity_diffusion, m_pressure_diffusion, m_ink_diffusion;

        public float m_vorticity, m_pressure_acc;

        public float m_ink_advection, m_velocity_advection, m_pressure_advection;

        private int m_h;

        private float[] mp_xv1, mp_yv1, mp_p0, mp_p1, mp_curl;

        private Vector4[] mp_ink1;

        // Reset comes from the game's thread while the worker steps. A step swaps its buffers, so
        // a clear made during one can come back: the worker clears once more before its next step.
        private volatile bool m_reset;

        public Fluid(Game game)
        {
        }

        public void Init(int w, int h)
        {
            m_w = w;
            m_h = h;
            mp_xv0 = new float[w * h];
            mp_yv0 = new float[w * h];
            mp_xv1 = new float[w * h];
            mp_yv1 = new float[w * h];
            mp_p0 = new float[w * h];
            mp_p1 = new float[w * h];
            mp_curl = new float[w * h];
            mp_ink0 = new Vector4[w * h];
            mp_ink1 = new Vector4[w * h];
            Clear();
        }

        /// <summary>
        /// Still fluid, even pressure, no ink.
        /// </summary>
        public void Reset()
        {
            Clear();
            m_reset = true;
        }

        private void Clear()
        {
            Array.Clear(mp_xv0, 0, mp_xv0.Length);
            Array.Clear(mp_yv0, 0, mp_yv0.Length);
            Array.Clear(mp_ink0, 0, mp_ink0.Length);
            for (int i = 0; i < mp_p0.Length; i++)
            {
                mp_p0[i] = 1f;
            }
        }

        public void Update(float dt)
        {
            if (m_reset)
            {
                m_reset = false;
                Clear();
            }

            if (!update)
            {
                return;
            }

            for (int n = 0; n < m_diffusion_iterations; n++)
            {
                Diffuse(ref mp_xv0, ref mp_xv1, m_velocity_diffusion * dt);
                Diffuse(ref mp_yv0, ref mp_yv1, m_velocity_diffusion * dt);
                Diffuse(ref mp_p0, ref mp_p1, m_pressure_diffusion * dt);
                DiffuseInk(m_ink_diffusion * dt);
            }

            CarryPressure(dt * m_pressure_advection);
            PressureAcceleration(dt * m_pressure_acc);
            VorticityConfinement(dt * m_vorticity);

            // Both velocity components are traced back along the same, old velocity.
            float scale = dt * m_velocity_advection;
            for (int y = 0; y < m_h; y++)
            {
                for (int x = 0; x < m_w; x++)
                {
                    int i = x + y * m_w;
                    int i00, i10, i01, i11;
                    float fx, fy;
                    Corners(x - mp_xv0[i] * scale, y - mp_yv0[i] * scale, out i00, out i10, out i01, out i11, out fx, out fy);
                    mp_xv1[i] = Bilinear(mp_xv0, i00, i10, i01, i11, fx, fy);
                    mp_yv1[i] = Bilinear(mp_yv0, i00, i10, i01, i11, fx, fy);
                }
            }
            Swap(ref mp_xv0, ref mp_xv1);
            Swap(ref mp_yv0, ref mp_yv1);

            AdvectInk(dt * m_ink_advection);
            Walls();
        }

        /// <summary>
        /// Adds v at the fractional cell (x, y), split bilinearly over the four cells around it.
        /// What falls off the grid is dropped.
        /// </summary>
        public void AddValue(float[] field, float x, float y, float v)
        {
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            AddAt(field, x0, y0, (1 - fx) * (1 - fy) * v);
            AddAt(field, x0 + 1, y0, fx * (1 - fy) * v);
            AddAt(field, x0, y0 + 1, (1 - fx) * fy * v);
            AddAt(field, x0 + 1, y0 + 1, fx * fy * v);
        }

        public void AddValue(Vector4[] field, float x, float y, Vector4 v)
        {
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            AddAt(field, x0, y0, (1 - fx) * (1 - fy) * v);
            AddAt(field, x0 + 1, y0, fx * (1 - fy) * v);
            AddAt(field, x0, y0 + 1, (1 - fx) * fy * v);
            AddAt(field, x0 + 1, y0 + 1, fx * fy * v);
        }

        /// <summary>
        /// Subtracts v with the same split as AddValue; no channel goes below zero.
        /// </summary>
        public void RemoveValue(Vector4[] field, float x, float y, Vector4 v)
        {
            AddValue(field, x, y, -v);
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            for (int cy = Math.Max(y0, 0); cy <= y0 + 1 && cy < m_h; cy++)
            {
                for (int cx = Math.Max(x0, 0); cx <= x0 + 1 && cx < m_w; cx++)
                {
                    field[cx + cy * m_w] = Vector4.Max(field[cx + cy * m_w], Vector4.Zero);
                }
            }
        }

        private void AddAt(float[] field, int x, int y, float v)
        {
            if (x >= 0 && x < m_w && y >= 0 && y < m_h)
            {
                field[x + y * m_w] += v;
            }
        }

        private void AddAt(Vector4[] field, int x, int y, Vector4 v)
        {
            if (x >= 0 && x < m_w && y >= 0 && y < m_h)
            {
                field[x + y * m_w] += v;
            }
        }

        private static void Swap<T>(ref T[] a, ref T[] b)
        {
            T[] t = a;
            a = b;
            b = t;
        }

        // The four cells around (x, y), kept inside the grid, and the weights between them.
        private void Corners(float x, float y, out int i00, out int i10, out int i01, out int i11, out float fx, out float fy)
        {
            x = MathHelper.Clamp(x, 0, m_w - 1);
            y = MathHelper.Clamp(y, 0, m_h - 1);
            int x0 = Math.Min((int)x, Math.Max(m_w - 2, 0));
            int y0 = Math.Min((int)y, Math.Max(m_h - 2, 0));
            fx = x - x0;
            fy = y - y0;
            i00 = x0 + y0 * m_w;
            i10 = Math.Min(x0 + 1, m_w - 1) + y0 * m_w;
            i01 = x0 + Math.Min(y0 + 1, m_h - 1) * m_w;
            i11 = i10 - i00 + i01;
        }

        private static float Bilinear(float[] field, int i00, int i10, int i01, int i11, float fx, float fy)
        {
            return MathHelper.Lerp(MathHelper.Lerp(field[i00], field[i10], fx), MathHelper.Lerp(field[i01], field[i11], fx), fy);
        }

        // The index of a neighbour; at a wall, the cell itself.
        private int Neighbour(int x, int y, int dx, int dy)
        {
            return MathHelper.Clamp(x + dx, 0, m_w - 1) + MathHelper.Clamp(y + dy, 0, m_h - 1) * m_w;
        }

        // One implicit relaxation pass: each cell moves towards its four neighbours at rate a.
        private void Diffuse(ref float[] field, ref float[] scratch, float a)
        {
            if (a == 0)
            {
                return;
            }
            for (int y = 0; y < m_h; y++)
            {
                for (int x = 0; x < m_w; x++)
                {
                    float sum = field[Neighbour(x, y, -1, 0)] + field[Neighbour(x, y, 1, 0)] + field[Neighbour(x, y, 0, -1)] + field[Neighbour(x, y, 0, 1)];
                    scratch[x + y * m_w] = (field[x + y * m_w] + a * sum) / (1 + 4 * a);
                }
            }
            Swap(ref field, ref scratch);
        }

        private void DiffuseInk(float a)
        {
            if (a == 0)
            {
                return;
            }
            for (int y = 0; y < m_h; y++)
            {
                for (int x = 0; x < m_w; x++)
                {
                    Vector4 sum = mp_ink0[Neighbour(x, y, -1, 0)] + mp_ink0[Neighbour(x, y, 1, 0)] + mp_ink0[Neighbour(x, y, 0, -1)] + mp_ink0[Neighbour(x, y, 0, 1)];
                    mp_ink1[x + y * m_w] = (mp_ink0[x + y * m_w] + a * sum) / (1 + 4 * a);
                }
            }
            Swap(ref mp_ink0, ref mp_ink1);
        }

        private void AdvectInk(float scale)
        {
            if (scale == 0)
            {
                return;
            }
            for (int y = 0; y < m_h; y++)
            {
                for (int x = 0; x < m_w; x++)
                {
                    int i = x + y * m_w;
                    int i00, i10, i01, i11;
                    float fx, fy;
                    Corners(x - mp_xv0[i] * scale, y - mp_yv0[i] * scale, out i00, out i10, out i01, out i11, out fx, out fy);
                    mp_ink1[i] = Vector4.Lerp(Vector4.Lerp(mp_ink0[i00], mp_ink0[i10], fx), Vector4.Lerp(mp_ink0[i01], mp_ink0[i11], fx), fy);
                }
            }
            Swap(ref mp_ink0, ref mp_ink1);
        }

        /// <summary>
        /// Each cell hands its pressure forward along its velocity, split bilinearly, so pressure
        /// builds up where the flow converges and drops where it spreads out. None leaves the grid.
        /// </summary>
        private void CarryPressure(float scale)
        {
            if (scale == 0)
            {
                return;
            }
            Array.Clear(mp_p1, 0, mp_p1.Length);
            for (int y = 0; y < m_h; y++)
            {
                for (int x = 0; x < m_w; x++)
                {
                    int i = x + y * m_w;
                    int i00, i10, i01, i11;
                    float fx, fy;
                    Corners(x + mp_xv0[i] * scale, y + mp_yv0[i] * scale, out i00, out i10, out i01, out i11, out fx, out fy);
                    mp_p1[i00] += (1 - fx) * (1 - fy) * mp_p0[i];
                    mp_p1[i10] += fx * (1 - fy) * mp_p0[i];
                    mp_p1[i01] += (1 - fx) * fy * mp_p0[i];
                    mp_p1[i11] += fx * fy * mp_p0[i];
                }
            }
            Swap(ref mp_p0, ref mp_p1);
        }

        // The slope of the pressure pushes the velocity from high to low.
        private void PressureAcceleration(float a)
        {
            if (a == 0)
            {
                return;
            }
            for (int y = 0; y < m_h; y++)
            {
                for (int x = 0; x < m_w; x++)
                {
                    int i = x + y * m_w;
                    mp_xv0[i] -= a * (mp_p0[Neighbour(x, y, 1, 0)] - mp_p0[Neighbour(x, y, -1, 0)]) * 0.5f;
                    mp_yv0[i] -= a * (mp_p0[Neighbour(x, y, 0, 1)] - mp_p0[Neighbour(x, y, 0, -1)]) * 0.5f;
                }
            }
        }

        // Pushes each cell across the slope of the swirl strength, so the swirls keep turning.
        private void VorticityConfinement(float a)
        {
            if (a == 0)
            {
                return;
            }
            for (int y = 0; y < m_h; y++)
            {
                for (int x = 0; x < m_w; x++)
                {
                    mp_curl[x + y * m_w] = (mp_yv0[Neighbour(x, y, 1, 0)] - mp_yv0[Neighbour(x, y, -1, 0)] - mp_xv0[Neighbour(x, y, 0, 1)] + mp_xv0[Neighbour(x, y, 0, -1)]) * 0.5f;
                }
            }
            for (int y = 0; y < m_h; y++)
            {
                for (int x = 0; x < m_w; x++)
                {
                    int i = x + y * m_w;
                    float nx = (Math.Abs(mp_curl[Neighbour(x, y, 1, 0)]) - Math.Abs(mp_curl[Neighbour(x, y, -1, 0)])) * 0.5f;
                    float ny = (Math.Abs(mp_curl[Neighbour(x, y, 0, 1)]) - Math.Abs(mp_curl[Neighbour(x, y, 0, -1)])) * 0.5f;
                    float length = (float)Math.Sqrt(nx * nx + ny * ny);
                    if (length > 1e-6f)
                    {
                        mp_xv0[i] += a * ny / length * mp_curl[i];
                        mp_yv0[i] -= a * nx / length * mp_curl[i];
                    }
                }
            }
        }

        // No flow through the edges.
        private void Walls()
        {
            for (int y = 0; y < m_h; y++)
            {
                mp_xv0[y * m_w] = 0;
                mp_xv0[m_w - 1 + y * m_w] = 0;
            }
            for (int x = 0; x < m_w; x++)
            {
                mp_yv0[x] = 0;
                mp_yv0[x + (m_h - 1) * m_w] = 0;
            }
        }
    }
}
