// Stand-in for the parts of Java.Lang and Java.Util that the scanner code calls: throwables, boxed
// values with the conversions of Java.Lang.Object, comparator collections and a semaphore.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Java.Lang
{
    public partial class Throwable : System.Exception
    {
        public Throwable()
        {
        }

        public Throwable(string message) : base(message)
        {
        }

        public Throwable(string message, Throwable cause) : base(message, cause)
        {
        }

        public void PrintStackTrace() => Console.Error.WriteLine(ToString());
    }

    public partial class Error : Throwable
    {
    }

    public partial class NoClassDefFoundError : Error
    {
    }

    public partial class ClassNotFoundException : Exception
    {
    }

    public partial class InterruptedException : Exception
    {
    }

    public partial class RuntimeException : Exception
    {
        public RuntimeException()
        {
        }

        public RuntimeException(string message) : base(message)
        {
        }

        public RuntimeException(string message, Throwable cause) : base(message, cause)
        {
        }
    }

    public partial class IllegalStateException : RuntimeException
    {
        public IllegalStateException(string message) : base(message)
        {
        }
    }

    public partial class IllegalArgumentException : RuntimeException
    {
        public IllegalArgumentException(string message) : base(message)
        {
        }
    }

    public partial class NullPointerException : RuntimeException
    {
    }

    public partial class Exception
    {
        public Exception(string message, Throwable cause) : base(message, cause)
        {
        }
    }

    public partial class Object
    {
        public static implicit operator Object(bool value) => Boolean.ValueOf(value);
        public static explicit operator bool(Object value) => ((Boolean)value).BooleanValue();
        public static explicit operator float[](Object value) => (float[])((ArrayObject)value).Array;
    }

    /// <summary>A Java array seen as a Java.Lang.Object.</summary>
    partial class ArrayObject : Object
    {
        public ArrayObject(Array array)
        {
            Array = array;
        }

        public Array Array { get; }
    }

    public sealed partial class Integer : Object
    {
        static readonly Integer[] cache = Enumerable.Range(-128, 256).Select(i => new Integer(i)).ToArray();
        readonly int value;

        public Integer(int value)
        {
            this.value = value;
        }

        public static Integer ValueOf(int i) => i >= -128 && i < 128 ? cache[i + 128] : new Integer(i);
        public int IntValue() => value;
        public override bool Equals(object obj) => obj is Integer i && i.value == value;
        public override int GetHashCode() => value;
        public override string ToString() => value.ToString();
    }

    public sealed partial class Boolean : Object
    {
        public static readonly Boolean True = new Boolean(true);
        public static readonly Boolean False = new Boolean(false);
        readonly bool value;

        public Boolean(bool value)
        {
            this.value = value;
        }

        /// <summary>
        /// Equals is not overridden here, so two Boolean objects made with new compare by
        /// reference, unlike Java, where equals compares the values; ValueOf always hands out the
        /// shared True or False.
        /// </summary>
        public static Boolean ValueOf(bool b) => b ? True : False;
        public bool BooleanValue() => value;
        public override string ToString() => value ? "true" : "false";
    }

    public static partial class Math
    {
        public static float Max(float a, float b) => System.Math.Max(a, b);
        public static double Sqrt(double a) => System.Math.Sqrt(a);
    }

    public sealed partial class Class : Object
    {
        Class(Type type)
        {
            Type = type;
        }

        public Type Type { get; }
        public static Class FromType(Type type) => new Class(type);
    }

    public sealed partial class StringBuilder : Object
    {
        readonly System.Text.StringBuilder sb = new System.Text.StringBuilder();

        public StringBuilder Append(string s)
        {
            sb.Append(s);
            return this;
        }

        public override string ToString() => sb.ToString();
    }
}

namespace Java.Util
{
    public interface IComparator
    {
        int Compare(Java.Lang.Object lhs, Java.Lang.Object rhs);
    }

    public static partial class Collections
    {
        /// <summary>The first greatest element by the comparator, as Java's max.</summary>
        public static Java.Lang.Object Max(IEnumerable coll, IComparator comp) => coll.Cast<Java.Lang.Object>().Aggregate((best, next) => comp.Compare(next, best) > 0 ? next : best);

        /// <summary>
        /// On an empty collection this and Max throw InvalidOperationException from Aggregate,
        /// where Java's Collections.min and max throw NoSuchElementException.
        /// </summary>
        public static Java.Lang.Object Min(IEnumerable coll, IComparator comp) => coll.Cast<Java.Lang.Object>().Aggregate((best, next) => comp.Compare(next, best) < 0 ? next : best);
    }

    public static partial class Arrays
    {
        /// <summary>
        /// The list is a copy that can grow and shrink and does not write through to the array,
        /// unlike Java's Arrays.asList, which gives a fixed-size view backed by the array.
        /// </summary>
        public static IList<Java.Lang.Object> AsList(params Java.Lang.Object[] a) => a.ToList();
    }
}

namespace Java.Util.Concurrent
{
    public enum TimeUnit
    {
        Milliseconds,
        Seconds
    }

    public interface IExecutor
    {
        void Execute(Java.Lang.IRunnable command);
    }

    public partial class Semaphore : Java.Lang.Object
    {
        readonly System.Threading.SemaphoreSlim permits;

        public Semaphore(int permits)
        {
            this.permits = new System.Threading.SemaphoreSlim(permits);
        }

        public void Acquire() => permits.Wait();

        public bool TryAcquire(long timeout, TimeUnit unit) => permits.Wait(TimeSpan.FromMilliseconds(unit == TimeUnit.Seconds ? timeout * 1000 : timeout));

        public void Release() => permits.Release();
    }
}
