// Stand-in for CorelDRAW (see VGCore.cs). Corel.Interop.VGCore.Automation.cs marks its enums and
// interfaces [TypeIdentifier] (embedded interop types); the C# compiler hides such types of a
// referenced assembly, so Start could not name cdrShapeType, cdrFilter, IVGShapeRange, ... This
// assembly-local attribute takes the calls of that file in place of the framework's one; its
// constructors have other signatures, so the compiler no longer takes the types for embedded ones.
namespace System.Runtime.InteropServices
{
    [AttributeUsage(AttributeTargets.Interface | AttributeTargets.Enum | AttributeTargets.Struct, Inherited = false)]
    internal sealed class TypeIdentifierAttribute : Attribute
    {
        public TypeIdentifierAttribute(int unused = 0) { }
        public TypeIdentifierAttribute(object scope, object identifier) { }
    }
}
