using System;

namespace System.Runtime.CompilerServices;

/// <summary>
/// Matched by name; lets this assembly reach non-public members of the named assembly.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
internal sealed class IgnoresAccessChecksToAttribute : Attribute
{
    public IgnoresAccessChecksToAttribute(string assemblyName)
    {
    }
}
