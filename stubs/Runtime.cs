// Stand-in for the CAD host's API (Autodesk.AutoCAD.Runtime): the attributes and types the plug-in
// and the host example use. Written from the callers.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>The plug-in's start and end, called by the host at load and at exit.</summary>
    public interface IExtensionApplication
    {
        void Initialize();

        void Terminate();
    }

    /// <summary>Names the class the host creates at load and calls Initialize on.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ExtensionApplicationAttribute : Attribute
    {
        public ExtensionApplicationAttribute(Type type)
        {
            Type = type;
        }

        public Type Type { get; }
    }

    public enum CommandFlags
    {
        Modal = 0
    }

    /// <summary>Marks a method the host runs when its command name is entered.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName)
        {
            GlobalName = globalName;
        }

        public CommandMethodAttribute(string globalName, CommandFlags flags)
            : this(globalName)
        {
            Flags = flags;
        }

        public string GlobalName { get; }
        public CommandFlags Flags { get; }
    }

    /// <summary>Error codes the stand-in raises. NotApplicable's value is the one the plug-in tests for.</summary>
    public enum ErrorStatus
    {
        OK = 0,
        NullObjectId,
        KeyNotFound,
        DuplicateRecordName,
        NotOpenForWrite,
        InvalidInput,
        NotApplicable = 312
    }

    public class Exception : System.Exception
    {
        public Exception(ErrorStatus errorStatus)
            : base("e" + errorStatus)
        {
            ErrorStatus = errorStatus;
        }

        public ErrorStatus ErrorStatus { get; }
    }

    public class DisposableWrapper : IDisposable
    {
        internal bool IsDisposed { get; private set; }

        public void Dispose()
        {
            IsDisposed = true;
        }
    }
}
