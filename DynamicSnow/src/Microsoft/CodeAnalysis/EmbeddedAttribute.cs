/*
 * Declares an empty, non-inherited marker attribute, allowed once per class, struct, enum,
 * interface or delegate.
 */
using System;

namespace Microsoft.CodeAnalysis;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Interface | AttributeTargets.Delegate, AllowMultiple = false, Inherited = false)]
internal sealed class EmbeddedAttribute : Attribute
{
}
