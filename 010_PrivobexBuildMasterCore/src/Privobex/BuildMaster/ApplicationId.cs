using System;
using System.Globalization;

namespace Privobex.BuildMaster
{
    /// <summary>
    /// Identifies an application, or the global scope (no application) when <see cref="Id"/> is 0.
    /// </summary>
    public readonly struct ApplicationId : IEquatable<ApplicationId>, IComparable<ApplicationId>, IComparable
    {
        private readonly string name;

        public ApplicationId(int id, string name = null)
        {
            this.Id = id;
            this.name = name;
        }

        /// <summary>Identifies an application by its name, or by its id written as a number; an unknown name is the global scope.</summary>
        public ApplicationId(string nameOrId)
        {
            if (int.TryParse(nameOrId, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int id))
            {
                this.Id = id;
                this.name = null;
            }
            else
            {
                var app = ApplicationCache.GetApplication(nameOrId);
                this.Id = app?.Application_Id ?? 0;
                this.name = app?.Application_Name;
            }
        }

        public static ApplicationId Global => default;

        public int Id { get; }
        public bool IsGlobal => this.Id == 0;
        public bool IsNotGlobal => this.Id != 0;
        /// <summary>The application's name; null for the global scope.</summary>
        public string Name => this.IsGlobal ? null : this.name ?? ApplicationCache.GetApplication(this.Id)?.Application_Name;

        public static implicit operator ApplicationId(int id) => new(id);
        /// <summary>No id (null) is the global scope.</summary>
        public static explicit operator ApplicationId(int? id) => new(id ?? 0);
        /// <summary>The global scope is no id (null).</summary>
        public static implicit operator int?(ApplicationId id) => id.IsGlobal ? null : id.Id;

        public static bool operator ==(ApplicationId a, ApplicationId b) => a.Id == b.Id;
        public static bool operator !=(ApplicationId a, ApplicationId b) => a.Id != b.Id;

        public static ApplicationId Parse(string s) => string.IsNullOrEmpty(s) || s.Equals("global", StringComparison.OrdinalIgnoreCase) ? Global : new(int.Parse(s, CultureInfo.InvariantCulture));

        public bool Equals(ApplicationId other) => this.Id == other.Id;
        public override bool Equals(object obj) => obj is ApplicationId other && this.Equals(other);
        public override int GetHashCode() => this.Id;
        public int CompareTo(ApplicationId other) => this.Id.CompareTo(other.Id);
        int IComparable.CompareTo(object obj) => obj is ApplicationId other ? this.CompareTo(other) : throw new ArgumentException();
        public override string ToString() => this.Id.ToString(CultureInfo.InvariantCulture);
    }
}
