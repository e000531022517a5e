/// <summary>
/// Holds two internal string constants naming the Fody and Costura versions.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Fody", "6.8.0")]
internal class ProcessedByFody
{
    internal const string FodyVersion = "6.0.0.0";
    internal const string Costura = "4.1.0.0";
}
