namespace Microsoft.CodeAnalysis
{
    using System;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("TaskGuidMarkerGen", "2.2.25.0")]
    [System.AttributeUsage(AttributeTargets.Module | AttributeTargets.Class | AttributeTargets.Struct |
        AttributeTargets.Enum | AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Property |
        AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Interface | AttributeTargets.Delegate)]
    sealed class EmbeddedAttribute : Attribute
    {
	}
}
