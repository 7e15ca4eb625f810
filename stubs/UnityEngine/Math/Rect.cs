// Stand-in for UnityEngine's Rect, RectOffset, Bounds and Matrix4x4 (not Unity's code): plain geometry values.
using System;
using System.Globalization;

namespace UnityEngine
{
    public struct Rect : IEquatable<Rect>
    {
        float _x;
        float _y;
        float _w;
        float _h;

        public Rect(float x, float y, float width, float height)
        {
            _x = x;
            _y = y;
            _w = width;
            _h = height;
        }

        public Rect(Vector2 position, Vector2 size)
        {
            _x = position.x;
            _y = position.y;
            _w = size.x;
            _h = size.y;
        }

        public Rect(Rect source)
        {
            this = source;
        }

        public static Rect zero => new Rect(0f, 0f, 0f, 0f);

        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax)
        {
            return new Rect(xmin, ymin, xmax - xmin, ymax - ymin);
        }

        public float x { get { return _x; } set { _x = value; } }
        public float y { get { return _y; } set { _y = value; } }
        public float width { get { return _w; } set { _w = value; } }
        public float height { get { return _h; } set { _h = value; } }

        public Vector2 position
        {
            get { return new Vector2(_x, _y); }
            set { _x = value.x; _y = value.y; }
        }

        public Vector2 size
        {
            get { return new Vector2(_w, _h); }
            set { _w = value.x; _h = value.y; }
        }

        public Vector2 center
        {
            get { return new Vector2(_x + _w / 2f, _y + _h / 2f); }
            set { _x = value.x - _w / 2f; _y = value.y - _h / 2f; }
        }

        public Vector2 min
        {
            get { return new Vector2(xMin, yMin); }
            set { xMin = value.x; yMin = value.y; }
        }

        public Vector2 max
        {
            get { return new Vector2(xMax, yMax); }
            set { xMax = value.x; yMax = value.y; }
        }

        // Setting a min edge keeps the opposite edge where it is.
        public float xMin
        {
            get { return Math.Min(_x, _x + _w); }
            set { float old = xMax; _x = value; _w = old - _x; }
        }

        public float yMin
        {
            get { return Math.Min(_y, _y + _h); }
            set { float old = yMax; _y = value; _h = old - _y; }
        }

        public float xMax
        {
            get { return Math.Max(_x, _x + _w); }
            set { _w = value - _x; }
        }

        public float yMax
        {
            get { return Math.Max(_y, _y + _h); }
            set { _h = value - _y; }
        }

        public bool Contains(Vector2 p)
        {
            return p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax;
        }

        public bool Contains(Vector3 p) => Contains(new Vector2(p.x, p.y));

        public bool Overlaps(Rect o)
        {
            return o.xMax > xMin && o.xMin < xMax && o.yMax > yMin && o.yMin < yMax;
        }

        public void Set(float x, float y, float width, float height)
        {
            _x = x;
            _y = y;
            _w = width;
            _h = height;
        }

        public static bool operator ==(Rect a, Rect b) => a.Equals(b);
        public static bool operator !=(Rect a, Rect b) => !a.Equals(b);
        public bool Equals(Rect o) => _x == o._x && _y == o._y && _w == o._w && _h == o._h;
        public override bool Equals(object o) => o is Rect r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(_x, _y, _w, _h);

        public override string ToString()
        {
            return "(x:" + Num.Fmt(_x, "F2") + ", y:" + Num.Fmt(_y, "F2") + ", width:" + Num.Fmt(_w, "F2") + ", height:" + Num.Fmt(_h, "F2") + ")";
        }
    }

    [Serializable]
    public class RectOffset
    {
        public int left;
        public int right;
        public int top;
        public int bottom;

        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int horizontal => left + right;
        public int vertical => top + bottom;

        public Rect Add(Rect r) => new Rect(r.x - left, r.y - top, r.width + horizontal, r.height + vertical);
        public Rect Remove(Rect r) => new Rect(r.x + left, r.y + top, r.width - horizontal, r.height - vertical);

        public override string ToString() => "RectOffset (l:" + left + " r:" + right + " t:" + top + " b:" + bottom + ")";
    }

    public struct Bounds
    {
        public Vector3 center;
        Vector3 _extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            _extents = size * 0.5f;
        }

        public Vector3 extents
        {
            get { return _extents; }
            set { _extents = value; }
        }

        public Vector3 size
        {
            get { return _extents * 2f; }
            set { _extents = value * 0.5f; }
        }

        public Vector3 min
        {
            get { return center - _extents; }
            set { SetMinMax(value, max); }
        }

        public Vector3 max
        {
            get { return center + _extents; }
            set { SetMinMax(min, value); }
        }

        public void SetMinMax(Vector3 mn, Vector3 mx)
        {
            _extents = (mx - mn) * 0.5f;
            center = mn + _extents;
        }

        public void Encapsulate(Vector3 p)
        {
            SetMinMax(Vector3.Min(min, p), Vector3.Max(max, p));
        }

        public void Encapsulate(Bounds b)
        {
            Encapsulate(b.min);
            Encapsulate(b.max);
        }

        public void Expand(float amount)
        {
            _extents += new Vector3(amount, amount, amount) * 0.5f;
        }

        public bool Contains(Vector3 p)
        {
            Vector3 mn = min;
            Vector3 mx = max;
            return p.x >= mn.x && p.x <= mx.x && p.y >= mn.y && p.y <= mx.y && p.z >= mn.z && p.z <= mx.z;
        }

        public override string ToString() => "Center: " + center + ", Extents: " + _extents;
    }

    // Row-major 4x4 matrix; m<row><col>.
    public struct Matrix4x4
    {
        public float m00, m01, m02, m03;
        public float m10, m11, m12, m13;
        public float m20, m21, m22, m23;
        public float m30, m31, m32, m33;

        public static Matrix4x4 identity
        {
            get
            {
                Matrix4x4 m = new Matrix4x4();
                m.m00 = m.m11 = m.m22 = m.m33 = 1f;
                return m;
            }
        }

        public float this[int row, int col]
        {
            get
            {
                switch (row * 4 + col)
                {
                    case 0: return m00; case 1: return m01; case 2: return m02; case 3: return m03;
                    case 4: return m10; case 5: return m11; case 6: return m12; case 7: return m13;
                    case 8: return m20; case 9: return m21; case 10: return m22; case 11: return m23;
                    case 12: return m30; case 13: return m31; case 14: return m32; default: return m33;
                }
            }
            set
            {
                switch (row * 4 + col)
                {
                    case 0: m00 = value; break; case 1: m01 = value; break; case 2: m02 = value; break; case 3: m03 = value; break;
                    case 4: m10 = value; break; case 5: m11 = value; break; case 6: m12 = value; break; case 7: m13 = value; break;
                    case 8: m20 = value; break; case 9: m21 = value; break; case 10: m22 = value; break; case 11: m23 = value; break;
                    case 12: m30 = value; break; case 13: m31 = value; break; case 14: m32 = value; break; default: m33 = value; break;
                }
            }
        }

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            Vector3 cx = q * new Vector3(s.x, 0f, 0f);
            Vector3 cy = q * new Vector3(0f, s.y, 0f);
            Vector3 cz = q * new Vector3(0f, 0f, s.z);
            Matrix4x4 m = identity;
            m.m00 = cx.x; m.m10 = cx.y; m.m20 = cx.z;
            m.m01 = cy.x; m.m11 = cy.y; m.m21 = cy.z;
            m.m02 = cz.x; m.m12 = cz.y; m.m22 = cz.z;
            m.m03 = pos.x; m.m13 = pos.y; m.m23 = pos.z;
            return m;
        }

        public Vector3 MultiplyPoint3x4(Vector3 p)
        {
            return new Vector3(
                m00 * p.x + m01 * p.y + m02 * p.z + m03,
                m10 * p.x + m11 * p.y + m12 * p.z + m13,
                m20 * p.x + m21 * p.y + m22 * p.z + m23);
        }

        public Vector3 MultiplyPoint(Vector3 p)
        {
            Vector3 r = MultiplyPoint3x4(p);
            float w = m30 * p.x + m31 * p.y + m32 * p.z + m33;
            return w != 0f && w != 1f ? r / w : r;
        }

        public Vector3 MultiplyVector(Vector3 v)
        {
            return new Vector3(
                m00 * v.x + m01 * v.y + m02 * v.z,
                m10 * v.x + m11 * v.y + m12 * v.z,
                m20 * v.x + m21 * v.y + m22 * v.z);
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            Matrix4x4 r = new Matrix4x4();
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    float s = 0f;
                    for (int k = 0; k < 4; k++)
                    {
                        s += a[i, k] * b[k, j];
                    }
                    r[i, j] = s;
                }
            }
            return r;
        }

        // General inverse by Gauss-Jordan elimination.
        public Matrix4x4 inverse
        {
            get
            {
                float[,] a = new float[4, 8];
                for (int i = 0; i < 4; i++)
                {
                    for (int j = 0; j < 4; j++)
                    {
                        a[i, j] = this[i, j];
                    }
                    a[i, i + 4] = 1f;
                }
                for (int c = 0; c < 4; c++)
                {
                    int p = c;
                    for (int r = c + 1; r < 4; r++)
                    {
                        if (Math.Abs(a[r, c]) > Math.Abs(a[p, c]))
                        {
                            p = r;
                        }
                    }
                    if (Math.Abs(a[p, c]) < 1e-12f)
                    {
                        return new Matrix4x4();
                    }
                    for (int j = 0; j < 8; j++)
                    {
                        float t = a[c, j];
                        a[c, j] = a[p, j];
                        a[p, j] = t;
                    }
                    float d = a[c, c];
                    for (int j = 0; j < 8; j++)
                    {
                        a[c, j] /= d;
                    }
                    for (int r = 0; r < 4; r++)
                    {
                        if (r != c)
                        {
                            float f = a[r, c];
                            for (int j = 0; j < 8; j++)
                            {
                                a[r, j] -= f * a[c, j];
                            }
                        }
                    }
                }
                Matrix4x4 m = new Matrix4x4();
                for (int i = 0; i < 4; i++)
                {
                    for (int j = 0; j < 4; j++)
                    {
                        m[i, j] = a[i, j + 4];
                    }
                }
                return m;
            }
        }
    }
}
