/*
 * Declares the attribute internally so methods can be marked as module initializers.
 */
namespace System.Runtime.CompilerServices {
	[AttributeUsage(AttributeTargets.Method, Inherited = false)]
	internal sealed class ModuleInitializerAttribute : Attribute {
	}
}
