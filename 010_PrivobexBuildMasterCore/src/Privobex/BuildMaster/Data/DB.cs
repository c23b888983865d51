using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Data;

namespace Privobex.BuildMaster.Data;

/// <summary>
/// The database's routines, one method per routine and named like it (without Async). Each group
/// of routines lives in its own file as a part of this class and of <see cref="Context"/>: the
/// static method calls <c>Context.Default</c>, the instance method calls the routine through one of
/// the helpers below (Call for procedures, Rows/Scalar/Sets for functions).
/// </summary>
public static partial class DB
{
    /// <summary>
    /// Types that hold the several result sets of one routine.
    /// </summary>
    public static partial class Outputs
    {
    }

    /// <summary>
    /// A unit of work: <c>using var db = new DB.Context();</c> keeps one connection and can run a
    /// transaction; <see cref="Default"/> takes a pooled connection for each call.
    /// </summary>
    public sealed partial class Context : BuildMasterDatabaseContext
    {
        public Context() : base(true)
        {
        }

        private Context(bool keepConnectionOpen) : base(keepConnectionOpen)
        {
        }

        public static Context Default { get; } = new(false);

        internal void Call(string name, params object[] args) => this.Execute(name, Parameters(args), DatabaseCommandReturnType.NonQuery);
        internal Task CallAsync(string name, params object[] args) => this.ExecuteAsync(name, Parameters(args), DatabaseCommandReturnType.NonQuery);

        internal List<T> Rows<T>(string name, params object[] args) => this.Execute(name, Parameters(args), DatabaseCommandReturnType.DataReader).Read<T>().ToList();
        internal async Task<List<T>> RowsAsync<T>(string name, params object[] args) => (await this.ExecuteAsync(name, Parameters(args), DatabaseCommandReturnType.DataReader)).Read<T>().ToList();

        internal T Scalar<T>(string name, params object[] args) => (T)StrongDataReader.ConvertTo(this.Execute(name, Parameters(args), DatabaseCommandReturnType.Scalar).ScalarValue, typeof(T));
        internal async Task<T> ScalarAsync<T>(string name, params object[] args) => (T)StrongDataReader.ConvertTo((await this.ExecuteAsync(name, Parameters(args), DatabaseCommandReturnType.Scalar)).ScalarValue, typeof(T));

        /// <summary>Several result sets: read them in order with <see cref="StrongDataReader.Read{T}()"/>.</summary>
        internal StrongDataReader Sets(string name, params object[] args) => this.Execute(name, Parameters(args), DatabaseCommandReturnType.ReaderSet);
        internal Task<StrongDataReader> SetsAsync(string name, params object[] args) => this.ExecuteAsync(name, Parameters(args), DatabaseCommandReturnType.ReaderSet);

        private static GenericDbParameter[] Parameters(object[] args) => [.. args.Select((a, i) => new GenericDbParameter("$" + (i + 1), a))];
    }
}
