namespace System.Diagnostics.CodeAnalysis 
{ 
    /// <summary>
    /// Marks a member, parameter or return value as never null, so nullable flow analysis can rely
    /// on it; the attribute is internal and stays within this assembly.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.ReturnValue, Inherited = false)]
    internal sealed class NotNullAttribute : Attribute { } // N.B. we don't need the attribute message since it's intended for public use


    /// <summary>
    /// Declares the return value non-null whenever the named parameter is non-null; it may repeat,
    /// once for each such parameter.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter | AttributeTargets.ReturnValue, AllowMultiple = true, Inherited = false)]
    internal sealed class NotNullIfNotNullAttribute : Attribute
    {
        public NotNullIfNotNullAttribute(string parameterName) => ParameterName = parameterName;

        public string ParameterName { get; }
    }
}
