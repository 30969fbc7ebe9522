using System;

namespace TabsBannerlord.Core.Serialization
{
    /// <summary>Leaves a public field or property out of saves and content JSON.</summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class NotSavedAttribute : Attribute { }

    /// <summary>
    /// Names a class in the "$type" key when it is stored where a base type is declared.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class SaveTypeAttribute : Attribute
    {
        public string Alias { get; }
        public SaveTypeAttribute(string alias) { Alias = alias; }
    }
}
