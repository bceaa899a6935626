// Stand-in for Produire's plug-in API: only the types that src/OBS.cs uses. No script engine.
using System;

namespace Produire
{
    /// <summary>
    /// Marks a class that scripts can create.
    /// </summary>
    public interface IProduireClass { }

    /// <summary>
    /// An error that a plug-in reports to the script.
    /// </summary>
    public class ProduireException : Exception
    {
        public ProduireException(string message) : base(message) { }
        public ProduireException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// Wraps a library value for scripts; the host sets the wrapped value.
    /// </summary>
    public class ClassWarpper<T>
    {
        protected T baseObject;

        public void SetBaseObject(T value) { baseObject = value; }
    }

    /// <summary>
    /// Names the library type that the marked class wraps for scripts.
    /// </summary>
    public class 対応型 : Attribute { public 対応型(Type type) { } }

    /// <summary>
    /// How a sentence maps to a member: the particle after the object itself, the verb, a
    /// parameter that may be left out (null), and the particles that mark parameters.
    /// </summary>
    public class 自分 : Attribute { public 自分(string particle) { } }
    public class 動詞 : Attribute { public 動詞(string verb) { } }
    public class 省略 : Attribute { }
    public class へ : Attribute { }
    public class として : Attribute { }
    public class から : Attribute { }
    public class を : Attribute { }
}
