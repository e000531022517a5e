namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.ReturnValue, Inherited = false)]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("TaskGuidMarkerGen", "2.2.25.0")]
    sealed class IsReadOnlyAttribute : System.Attribute
    {
        public IsReadOnlyAttribute() {  }
    }
}
