// Stand-in for Mono.Android's Java.Lang and Java.IO bindings: the Java base object (with the implicit
// conversions Xamarin offers), System.currentTimeMillis on the device clock, and java.io.File.
using System;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        /// <summary>
        /// Does nothing in this stub. In Mono.Android, Dispose releases the object's handle to its
        /// Java peer.
        /// </summary>
        public virtual void Dispose() { }

        public static implicit operator Object(int value) => new Boxed(value);
        public static implicit operator Object(string value) => value == null ? null : new Boxed(value);
    }

    /// <summary>A .NET value wrapped as a Java object (java.lang.Integer, String, ...).</summary>
    internal sealed class Boxed : Object, IConvertible
    {
        internal readonly object Value;
        internal Boxed(object value) { Value = value; }
        public override string ToString() => Convert.ToString(Value, System.Globalization.CultureInfo.InvariantCulture);
        public override bool Equals(object obj) => obj is Boxed b && Equals(Value, b.Value);
        public override int GetHashCode() => Value.GetHashCode();
        IConvertible C => (IConvertible)Value;
        public TypeCode GetTypeCode() => C.GetTypeCode();
        public bool ToBoolean(IFormatProvider p) => C.ToBoolean(p);
        public byte ToByte(IFormatProvider p) => C.ToByte(p);
        public char ToChar(IFormatProvider p) => C.ToChar(p);
        public DateTime ToDateTime(IFormatProvider p) => C.ToDateTime(p);
        public decimal ToDecimal(IFormatProvider p) => C.ToDecimal(p);
        public double ToDouble(IFormatProvider p) => C.ToDouble(p);
        public short ToInt16(IFormatProvider p) => C.ToInt16(p);
        public int ToInt32(IFormatProvider p) => C.ToInt32(p);
        public long ToInt64(IFormatProvider p) => C.ToInt64(p);
        public sbyte ToSByte(IFormatProvider p) => C.ToSByte(p);
        public float ToSingle(IFormatProvider p) => C.ToSingle(p);
        public string ToString(IFormatProvider p) => C.ToString(p);
        public object ToType(Type t, IFormatProvider p) => C.ToType(t, p);
        public ushort ToUInt16(IFormatProvider p) => C.ToUInt16(p);
        public uint ToUInt32(IFormatProvider p) => C.ToUInt32(p);
        public ulong ToUInt64(IFormatProvider p) => C.ToUInt64(p);
    }

    public static class JavaSystem
    {
        /// <summary>Milliseconds since 1970 on the device clock (AndroidHost.Device.Now).</summary>
        public static long CurrentTimeMillis() => AndroidHost.Device.NowMillis;
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        readonly string m_sPath;
        public File(string path) { m_sPath = path; }
        public override string ToString() => m_sPath;
    }
}
