using System;

namespace EvreDor.Attributes
{
    /// <summary>
    /// Specifies that variable capturing should be disabled in the specified scope
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Constructor | AttributeTargets.Method, AllowMultiple = false)]
    public sealed class DoNotCaptureVariablesAttribute : Attribute
    {
    }

    /// <summary>
    /// Specifies that the type/field should not have metadata preserved
    /// </summary>
    /// <remarks>If placed on a field, only fields (including properties) of the type will be prevented from having metadata preserved</remarks>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Field, AllowMultiple = false, Inherited = true), DoNotPrune, DoNotObfuscate]
    public sealed class DoNotCaptureAttribute : Attribute
    {
    }

    /// <summary>
    /// Specifies that the type/member should not be removed when unused code is pruned
    /// </summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = false)]
    public sealed class DoNotPruneAttribute : Attribute
    {
    }

    /// <summary>
    /// Specifies that the type/member should not be obfuscated
    /// </summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = false)]
    public sealed class DoNotObfuscateAttribute : Attribute
    {
    }

    /// <summary>
    /// Specifies that a type should not be sealed if possible
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public sealed class DoNotSealTypeAttribute : Attribute
    {
    }

    /// <summary>
    /// Indicates that any exception thrown inside a method tagged with this should be reported as a custom error
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class ReportExceptionAttribute : Attribute
    {
    }

    /// <summary>
    /// Indicates that an attempt to use this method or constructor should be tracked, with an optional name
    /// </summary>
    [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method, AllowMultiple = false)]
    public class ReportUsageAttribute : Attribute
    {
        /// <summary>
        /// Marks a method or constructor for usage reporting without a feature name. The attribute
        /// carries no state, so anything that reads it works only from its presence.
        /// </summary>
        public ReportUsageAttribute()
        {
        }

        /// <summary>
        /// featureName is not stored in any field or property. It is kept only as a constructor
        /// argument in the attribute metadata, so any tool needing the name must read it from
        /// there.
        /// </summary>
        public ReportUsageAttribute(String featureName)
        {
        }
    }

    /// <summary>
    /// Specifies that control flow obfuscation should be enabled in the specified scope
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Constructor | AttributeTargets.Method, AllowMultiple = false)]
    public sealed class ObfuscateControlFlowAttribute : Attribute
    {
    }

    /// <summary>
    /// Specifies that control flow obfuscation should not be performed in the specified scope
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Constructor | AttributeTargets.Method, AllowMultiple = false)]
    public sealed class DoNotObfuscateControlFlowAttribute : Attribute
    {
    }

    /// <summary>
    /// Specifies that string encoding calls should be added in the specified scope
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Constructor | AttributeTargets.Method, AllowMultiple = false)]
    public sealed class EncodeStringsAttribute : Attribute
    {
    }
}
