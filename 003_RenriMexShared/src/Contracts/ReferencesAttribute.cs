using System;

namespace RenriMex.Shared.Contracts
{
    /// <summary>
    /// Marks a definition field that names another definition: the value must be the name of an entry in one of
    /// <see cref="Categories"/> (bundle list names). Read by BundleReferences.Validate.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ReferencesAttribute : Attribute
    {
        public ReferencesAttribute(string[] categories) => Categories = categories ?? Array.Empty<string>();

        public string[] Categories { get; }
    }
}
