// Stand-in for PurrNet's Packer<T> (not PurrNet's code): writes and reads values of any
// serialisable type to a BitPacker: primitives, strings, enums, arrays, lists, dictionaries,
// nullables, and other structs and classes field by field.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace PurrNet.Packing
{
    public static class Packer<T>
    {
        public static void Write(BitPacker packer, T value)
        {
            Packer.Write(packer, typeof(T), value);
        }

        public static void Read(BitPacker packer, ref T value)
        {
            value = (T)Packer.Read(packer, typeof(T));
        }
    }

    public static class Packer
    {
        private static readonly Dictionary<Type, FieldInfo[]> FieldCache = new Dictionary<Type, FieldInfo[]>();

        public static void Write(BitPacker p, Type type, object value)
        {
            if (type.IsByRef) type = type.GetElementType();
            if (type.IsEnum)
            {
                WritePrimitive(p, Enum.GetUnderlyingType(type), Convert.ChangeType(value, Enum.GetUnderlyingType(type)));
                return;
            }
            if (type.IsPrimitive)
            {
                WritePrimitive(p, type, value);
                return;
            }
            Type inner = Nullable.GetUnderlyingType(type);
            if (inner != null)
            {
                p.WriteBits(value != null ? 1UL : 0UL, 1);
                if (value != null) Write(p, inner, value);
                return;
            }
            if (!type.IsValueType)
            {
                p.WriteBits(value != null ? 1UL : 0UL, 1);
                if (value == null) return;
            }
            if (type == typeof(string))
            {
                byte[] b = Encoding.UTF8.GetBytes((string)value);
                p.WriteBits((uint)b.Length, 32);
                p.WriteBytes(b);
                return;
            }
            if (type == typeof(byte[]))
            {
                byte[] b = (byte[])value;
                p.WriteBits((uint)b.Length, 32);
                p.WriteBytes(b);
                return;
            }
            if (type == typeof(decimal))
            {
                foreach (int part in decimal.GetBits((decimal)value)) p.WriteBits((uint)part, 32);
                return;
            }
            if (type.IsArray)
            {
                var a = (Array)value;
                p.WriteBits((uint)a.Length, 32);
                foreach (object item in a) Write(p, type.GetElementType(), item);
                return;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var l = (IList)value;
                p.WriteBits((uint)l.Count, 32);
                foreach (object item in l) Write(p, type.GetGenericArguments()[0], item);
                return;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                var d = (IDictionary)value;
                Type[] args = type.GetGenericArguments();
                p.WriteBits((uint)d.Count, 32);
                foreach (DictionaryEntry e in d)
                {
                    Write(p, args[0], e.Key);
                    Write(p, args[1], e.Value);
                }
                return;
            }
            CheckComposite(type);
            foreach (FieldInfo f in Fields(type)) Write(p, f.FieldType, f.GetValue(value));
        }

        public static object Read(BitPacker p, Type type)
        {
            if (type.IsByRef) type = type.GetElementType();
            if (type.IsEnum) return Enum.ToObject(type, ReadPrimitive(p, Enum.GetUnderlyingType(type)));
            if (type.IsPrimitive) return ReadPrimitive(p, type);
            Type inner = Nullable.GetUnderlyingType(type);
            if (inner != null) return p.ReadBits(1) != 0 ? Read(p, inner) : null;
            if (!type.IsValueType && p.ReadBits(1) == 0) return null;
            if (type == typeof(string)) return Encoding.UTF8.GetString(p.ReadBytes((int)p.ReadBits(32)));
            if (type == typeof(byte[])) return p.ReadBytes((int)p.ReadBits(32));
            if (type == typeof(decimal))
            {
                var bits = new int[4];
                for (int i = 0; i < 4; i++) bits[i] = (int)(uint)p.ReadBits(32);
                return new decimal(bits);
            }
            if (type.IsArray)
            {
                int n = (int)p.ReadBits(32);
                Array a = Array.CreateInstance(type.GetElementType(), n);
                for (int i = 0; i < n; i++) a.SetValue(Read(p, type.GetElementType()), i);
                return a;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                int n = (int)p.ReadBits(32);
                var l = (IList)Activator.CreateInstance(type);
                for (int i = 0; i < n; i++) l.Add(Read(p, type.GetGenericArguments()[0]));
                return l;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                int n = (int)p.ReadBits(32);
                Type[] args = type.GetGenericArguments();
                var d = (IDictionary)Activator.CreateInstance(type);
                for (int i = 0; i < n; i++)
                {
                    object k = Read(p, args[0]);
                    d[k] = Read(p, args[1]);
                }
                return d;
            }
            CheckComposite(type);
            object o = type.IsValueType ? Activator.CreateInstance(type) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
            foreach (FieldInfo f in Fields(type)) f.SetValue(o, Read(p, f.FieldType));
            return o;
        }

        private static void CheckComposite(Type type)
        {
            if (typeof(UnityEngine.Object).IsAssignableFrom(type) || typeof(Delegate).IsAssignableFrom(type) || type.IsPointer || type == typeof(IntPtr))
                throw new NotSupportedException("Packer cannot send a " + type.Name + ".");
        }

        // Instance fields in declaration order, base class first.
        private static FieldInfo[] Fields(Type type)
        {
            lock (FieldCache)
            {
                FieldInfo[] f;
                if (FieldCache.TryGetValue(type, out f)) return f;
                var list = new List<FieldInfo>();
                for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                {
                    var own = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(x => !x.IsNotSerialized)
                        .OrderBy(x => x.MetadataToken);
                    list.InsertRange(0, own);
                }
                FieldCache[type] = f = list.ToArray();
                return f;
            }
        }

        private static void WritePrimitive(BitPacker p, Type t, object v)
        {
            if (t == typeof(bool)) p.WriteBits((bool)v ? 1UL : 0UL, 1);
            else if (t == typeof(byte)) p.WriteBits((byte)v, 8);
            else if (t == typeof(sbyte)) p.WriteBits((byte)(sbyte)v, 8);
            else if (t == typeof(short)) p.WriteBits((ushort)(short)v, 16);
            else if (t == typeof(ushort)) p.WriteBits((ushort)v, 16);
            else if (t == typeof(char)) p.WriteBits((char)v, 16);
            else if (t == typeof(int)) p.WriteBits((uint)(int)v, 32);
            else if (t == typeof(uint)) p.WriteBits((uint)v, 32);
            else if (t == typeof(long)) p.WriteBits((ulong)(long)v, 64);
            else if (t == typeof(ulong)) p.WriteBits((ulong)v, 64);
            else if (t == typeof(float)) p.WriteBits((uint)BitConverter.SingleToInt32Bits((float)v), 32);
            else if (t == typeof(double)) p.WriteBits((ulong)BitConverter.DoubleToInt64Bits((double)v), 64);
            else throw new NotSupportedException("Packer cannot send a " + t.Name + ".");
        }

        private static object ReadPrimitive(BitPacker p, Type t)
        {
            if (t == typeof(bool)) return p.ReadBits(1) != 0;
            if (t == typeof(byte)) return (byte)p.ReadBits(8);
            if (t == typeof(sbyte)) return (sbyte)(byte)p.ReadBits(8);
            if (t == typeof(short)) return (short)(ushort)p.ReadBits(16);
            if (t == typeof(ushort)) return (ushort)p.ReadBits(16);
            if (t == typeof(char)) return (char)p.ReadBits(16);
            if (t == typeof(int)) return (int)(uint)p.ReadBits(32);
            if (t == typeof(uint)) return (uint)p.ReadBits(32);
            if (t == typeof(long)) return (long)p.ReadBits(64);
            if (t == typeof(ulong)) return p.ReadBits(64);
            if (t == typeof(float)) return BitConverter.Int32BitsToSingle((int)(uint)p.ReadBits(32));
            if (t == typeof(double)) return BitConverter.Int64BitsToDouble((long)p.ReadBits(64));
            throw new NotSupportedException("Packer cannot read a " + t.Name + ".");
        }
    }
}
