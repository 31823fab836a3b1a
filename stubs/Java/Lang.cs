// Stand-in for Mono.Android's Java.Lang and Java.Util bindings: plain C# objects, with the
// boxing of C# values (Long, Double, Boolean, String) through conversions, as Xamarin's do.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        /// <summary>
        /// Dispose releases nothing in this stub; in Mono.Android it frees the reference to the
        /// object's Java peer.
        /// </summary>
        public void Dispose() { Dispose(true); }
        protected virtual void Dispose(bool disposing) { }

        public static implicit operator Object(string value) => value == null ? null : new String(value);
        public static implicit operator Object(bool value) => value ? Boolean.True : Boolean.False;
        /// <summary>
        /// An int boxes as Long here, whereas Mono.Android boxes it as Java.Lang.Integer.
        /// </summary>
        public static implicit operator Object(int value) => new Long(value);
        public static implicit operator Object(long value) => new Long(value);
        public static implicit operator Object(double value) => new Double(value);
    }

    /// <summary>A boxed Java value that C# code converts through IConvertible.</summary>
    public abstract class Boxed : Object, IConvertible
    {
        protected abstract object BoxedValue { get; }
        public override string ToString() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
        IConvertible V => (IConvertible)BoxedValue;
        public TypeCode GetTypeCode() => V.GetTypeCode();
        public bool ToBoolean(IFormatProvider p) => V.ToBoolean(p);
        public byte ToByte(IFormatProvider p) => V.ToByte(p);
        public char ToChar(IFormatProvider p) => V.ToChar(p);
        public DateTime ToDateTime(IFormatProvider p) => V.ToDateTime(p);
        public decimal ToDecimal(IFormatProvider p) => V.ToDecimal(p);
        public double ToDouble(IFormatProvider p) => V.ToDouble(p);
        public short ToInt16(IFormatProvider p) => V.ToInt16(p);
        public int ToInt32(IFormatProvider p) => V.ToInt32(p);
        public long ToInt64(IFormatProvider p) => V.ToInt64(p);
        public sbyte ToSByte(IFormatProvider p) => V.ToSByte(p);
        public float ToSingle(IFormatProvider p) => V.ToSingle(p);
        public string ToString(IFormatProvider p) => V.ToString(p);
        public object ToType(Type t, IFormatProvider p) => V.ToType(t, p);
        public ushort ToUInt16(IFormatProvider p) => V.ToUInt16(p);
        public uint ToUInt32(IFormatProvider p) => V.ToUInt32(p);
        public ulong ToUInt64(IFormatProvider p) => V.ToUInt64(p);
        public override bool Equals(object obj) => obj is Boxed b && Equals(BoxedValue, b.BoxedValue);
        public override int GetHashCode() => BoxedValue.GetHashCode();
    }

    public sealed class Long : Boxed
    {
        readonly long value;
        public Long(long value) { this.value = value; }
        protected override object BoxedValue => value;
        public static explicit operator long(Long value) => value.value;
    }

    public sealed class Double : Boxed
    {
        readonly double value;
        public Double(double value) { this.value = value; }
        protected override object BoxedValue => value;
        public static explicit operator double(Double value) => value.value;
    }

    public sealed class Boolean : Boxed
    {
        public static readonly Boolean True = new Boolean(true);
        public static readonly Boolean False = new Boolean(false);
        readonly bool value;
        Boolean(bool value) { this.value = value; }
        protected override object BoxedValue => value;
        public static explicit operator bool(Boolean value) => value.value;
    }

    public sealed class String : Boxed
    {
        readonly string value;
        public String(string value) { this.value = value; }
        protected override object BoxedValue => value;
        public static explicit operator string(String value) => value?.value;
    }

    public class Throwable : System.Exception
    {
        public Throwable(string message) : base(message) { }
        public Throwable(string message, System.Exception inner) : base(message, inner) { }

        public static Throwable FromException(System.Exception e) => e as Throwable ?? new Throwable(e.Message, e);
    }

    public class Exception : Throwable
    {
        public Exception(string message) : base(message) { }
    }

    public sealed class Class : Object
    {
        public Type Type { get; }
        Class(Type type) { Type = type; }
        public static Class FromType(Type type) => new Class(type);
    }

    public interface IIterable
    {
        Java.Util.IIterator Iterator();
    }
}

namespace Java.Util
{
    public interface IIterator
    {
        bool HasNext { get; }
        Java.Lang.Object Next();
    }

    /// <summary>Walks a list the way java.util.Iterator does.</summary>
    public sealed class ListIterator : Java.Lang.Object, IIterator, Java.Lang.IIterable
    {
        readonly IList<Java.Lang.Object> items;
        int next;
        public ListIterator(IList<Java.Lang.Object> items) { this.items = items; }
        public bool HasNext => next < items.Count;
        public Java.Lang.Object Next()
        {
            // Running past the end throws InvalidOperationException here, where java.util.Iterator
            // throws NoSuchElementException.
            if (!HasNext) throw new InvalidOperationException("NoSuchElementException");
            return items[next++];
        }
        public IIterator Iterator() => new ListIterator(items);
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path) { Path = path; }
        public string Path { get; }
        /// <summary>
        /// GetFullPath also resolves . and .. segments, which java.io.File.getAbsolutePath leaves
        /// in place.
        /// </summary>
        public string AbsolutePath => System.IO.Path.GetFullPath(Path);
        public string Name => System.IO.Path.GetFileName(Path);
        public bool Exists() => System.IO.File.Exists(Path) || System.IO.Directory.Exists(Path);
        public bool Readable { get; private set; } = true;
        /// <summary>
        /// Only an in-memory flag changes here and the result is whether the path exists;
        /// java.io.File.setReadable changes the file's permission on disk.
        /// </summary>
        public bool SetReadable(bool readable) { Readable = readable; return Exists(); }
        public override string ToString() => Path;
    }
}
