using System;

namespace Privobex.Extensibility.Credentials
{
    public enum FieldEditMode
    {
        Password,
        Encrypted
    }

    /// <summary>
    /// How an editor shows the value of the credential property it marks.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public sealed class FieldEditModeAttribute : Attribute
    {
        public FieldEditModeAttribute(FieldEditMode editMode) => this.EditMode = editMode;

        public FieldEditMode EditMode { get; }
    }
}
