namespace Privobex
{
    /// <summary>
    /// A yes/no answer that carries the reason when the answer is no; it converts to and from <see cref="bool"/>.
    /// </summary>
    public readonly struct AnnotatedBool
    {
        public AnnotatedBool(bool success, string failureReason = null)
        {
            this.Success = success;
            this.FailureReason = success ? null : failureReason;
        }

        public bool Success { get; }
        public string FailureReason { get; }

        public static implicit operator bool(AnnotatedBool value) => value.Success;
        public static implicit operator AnnotatedBool(bool value) => new(value);
    }
}
